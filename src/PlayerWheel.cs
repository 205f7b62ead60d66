/*
 * Runs one wheel of the player; the two enums are signed multipliers for steering and motor
 * torque. Init spawns the wheel prefab, finds its visual parts and adds a WheelCollider with fixed
 * spring and friction, so it must run before the other methods. Each frame Update spins and places
 * the visual at the ground contact, records slip, reads any GameLevelElement under the wheel to
 * set boost and grip, and drives dust. PlayerWheels pushes torque, brake, steering and grip in
 * through the Set methods.
 */
using UnityEngine;

public enum WheelSteerDirection
{
	None = 0,
	Normal = 1,
	Inverse = -1,
}

public enum WheelPosition
{
	None = 0,
	Left = 1,
	Right = -1,
}

public class PlayerWheel : PlayerBehaviour
{
    // Components
	[HideInInspector]
	public WheelCollider wheelCollider;
	[HideInInspector]
	public Transform container;
	[HideInInspector]
	public Transform mesh;
	[HideInInspector]
	public ParticleEmitter dust;
	
	// Properties
	public WheelPosition side;
	public WheelSteerDirection steerDirection;
	
	// State
	public bool grounded;
	public bool motorOn;
	public bool dustOn;
	public float forwardSlip;
	public float sidewaysSlip;
	
	// Private Variables
    private float carForwardStiffness = 0.4f;
    private float carSidewaysStiffness = 0.082f;
    private float kiteForwardStiffness = 0.0001f;
    private float kiteSidewaysStiffness = 0.0001f;
	
	// Methods
	public void Init(Player inPlayer, GameObject wheelPrefab)
	{
		base.Init(inPlayer);
		
		// The prefab needs WheelVisual, WheelVisual/WheelMesh, WheelVisual/Dust and WheelCollider
		// children, or the lookups below fail.
		GameObject wheelObject = (GameObject)Instantiate(wheelPrefab, transform.position, transform.rotation);
		Transform wheelObjectTransform = wheelObject.transform;
		wheelObjectTransform.parent = transform;
		container = wheelObjectTransform.Find("WheelVisual");
		mesh = wheelObjectTransform.Find("WheelVisual/WheelMesh");
		dust = wheelObjectTransform.Find("WheelVisual/Dust").GetComponent<ParticleEmitter>();
		wheelCollider = wheelObjectTransform.Find("WheelCollider").gameObject.AddComponent<WheelCollider>();

        // Spring
        JointSpring spring = new JointSpring();
        WheelFrictionCurve forwardFriction = new WheelFrictionCurve();
        WheelFrictionCurve sideFriction = new WheelFrictionCurve();
		
        spring.spring = 12000;
        spring.damper = 0;
			
        // Forward friction
        forwardFriction.extremumSlip = 0.3f;
        forwardFriction.extremumValue = 20000;
        forwardFriction.asymptoteSlip = 2.0f;
        forwardFriction.asymptoteValue = 10000;
        forwardFriction.stiffness = carForwardStiffness;

        // Side friction
        sideFriction.extremumSlip = 2.0f;
        sideFriction.extremumValue = 20000;
        sideFriction.asymptoteSlip = 6;
        sideFriction.asymptoteValue = 10000;
        sideFriction.stiffness = carSidewaysStiffness;

        // Wheel collider components
        wheelCollider.suspensionDistance = 0.4f;
        wheelCollider.mass = 200;
        wheelCollider.radius = 1;
        wheelCollider.suspensionSpring = spring;
        wheelCollider.forwardFriction = forwardFriction;
        wheelCollider.sidewaysFriction = sideFriction;
	}
	
	public void SetForwardFriction(bool on)
	{
		// WheelFrictionCurve is a struct, so the copy is edited and assigning it back is what
		// applies the new stiffness.
		WheelFrictionCurve curve = wheelCollider.forwardFriction;
		
		if (on)
		{
			curve.stiffness = carForwardStiffness;
		}
		else
		{
			curve.stiffness = kiteForwardStiffness;	
		}
		
		wheelCollider.forwardFriction = curve;
	}

	public void SetSidewaysFriction(bool on)
	{
		WheelFrictionCurve curve = wheelCollider.sidewaysFriction;
		
		if (on)
		{
			curve.stiffness = carSidewaysStiffness;
		}
		else
		{
			curve.stiffness = kiteSidewaysStiffness;	
		}
		
		wheelCollider.sidewaysFriction = curve;
	}

	void Update()
	{
		// rpm times 6 converts revolutions per minute to degrees per second (360 / 60).
		mesh.transform.Rotate(Time.deltaTime * wheelCollider.rpm * 6, 0, 0, Space.Self);
		
		Vector3 localPos = container.localPosition;
		WheelHit collisionInfo;
		if (wheelCollider.GetGroundHit(out collisionInfo))
		{
			forwardSlip = collisionInfo.forwardSlip;
			sidewaysSlip = collisionInfo.sidewaysSlip;

			// Lowers the visual by its gap to the contact point along this wheel's up axis, less
			// the radius, so the tyre rests on the hit point.
			localPos.y -= Vector3.Dot(container.position - collisionInfo.point, transform.up) -
				wheelCollider.radius;
			grounded = true;

			// level elements
			GameLevelElement levelElement = collisionInfo.collider.gameObject.GetComponent<GameLevelElement>();
			if (levelElement)
			{
				_player._controller.currentLevelElement = levelElement;
				// A Boost element sets boost 10 and grip 1 and 0.3; any other element resets boost
				// to 1 and grip to 0.1 and 0.03.
				if(levelElement.type == LevelElementType.Boost)
				{
					_player._wheels.SetBoost(10);
					carForwardStiffness = 1;
					carSidewaysStiffness = 0.3f;
				}
				else
				{
					_player._wheels.SetBoost(1);
					carForwardStiffness = 0.1f;
					carSidewaysStiffness = 0.03f;
				}
				// In Kyte mode the new stiffness is only stored and takes effect when SetStatus
				// switches back to Car.
				if (_player._status == PlayerStatus.Car)
				{
					SetForwardFriction(true);
					SetSidewaysFriction(true);
				}
			}
		}
		else
		{
			forwardSlip = 0;
			sidewaysSlip = 0;
			// In the air the visual drops to full suspension extension, -0.4.
			localPos.y = -wheelCollider.suspensionDistance;
			grounded = false;
		}

		// Eases toward the target, set 0.15 lower, covering about deltaTime × 10 of the gap each
		// frame.
		container.localPosition = Vector3.Lerp(container.localPosition, localPos + (Vector3.up * -0.15f), Time.deltaTime * 10);
		
		// Dust
		if (dustOn)
		{
			dust.worldVelocity = (_player.rigidbody.velocity * 0.8f);
		
			float dustMult = 0.1f;
			if(_player._status == PlayerStatus.Kyte)
			{
				dustMult = 3.0f;
			}
			
			// For example, a forward slip of 0.2, a sideways slip of 0.5 and a force of 3000 give
			// |0.6 + 5 + 10| × 0.1 = 1.56, or 46.8 in Kyte mode.
			dust.maxEmission = dust.minEmission = 
				(Mathf.Abs((collisionInfo.forwardSlip * 3) +
				(collisionInfo.sidewaysSlip * 10) +
				(collisionInfo.force / 300)) * dustMult);
		
			dust.emit = (grounded && _player._physics._speed > 30);
		}
		else
		{
			dust.emit = false;
		}
	}
	
	public void SetMotorTorque(float torque)
	{
		// Right wheels (-1) get negated torque and left wheels (1) keep it; side None gives zero.
		torque *= (int)side;
		
		if (motorOn)
		{
			wheelCollider.motorTorque = torque;
		}
		else
		{
			wheelCollider.motorTorque = 0;
		}
	}
	
	public void SetBrakeTorque(float torque)
	{
		wheelCollider.brakeTorque = torque;
	}
	
	public void SetSteerAngle(float steerAngle)
	{
		float angleMult = 1.0f;
		// Slow speeds widen steering: below 50 the angle is scaled ×4, from 50 to 100 ×2, and ×1
		// otherwise; Inverse wheels steer the opposite way.
		if(_player._physics._speed < 100)
		{
			angleMult = 2.0f;
		}
		if(_player._physics._speed < 50)
		{
			angleMult = 4.0f;
		}
		
		wheelCollider.steerAngle =
			Mathf.Lerp(wheelCollider.steerAngle, steerAngle * (int)steerDirection * angleMult,
			Time.deltaTime * 20);
		container.localRotation = Quaternion.AngleAxis(wheelCollider.steerAngle, Vector3.up);
	}
}
