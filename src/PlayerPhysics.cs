/*
 * Owns the player's rigidbody and kite flight model. Init adds a heavy, interpolated rigidbody
 * without gravity that the networkView synchronises, and only the owner gets a ConstantForce.
 * SetStatus sets drag, centre of mass and downforce for car or kite. Update records speed and
 * horizontal velocity, which the camera and other components read, and in kite mode sets lift from
 * pitch. FixedUpdate on the owner turns the velocity with steering, applies per-axis drag and
 * rotates the airborne body toward its horizontal travel.
 */
using UnityEngine;

[System.Serializable]
public class PlayerPhysics : PlayerBehaviour {

	private float pitch;
	private float roll;

	public float _speed;

	private float maxPitch = 20f;

	private float maxRoll = 45f;

	private Vector3 dragMultiplier = Vector3.one;

	private Quaternion targetRotation = Quaternion.identity;
	
	public Vector3 planeVelocity;

	private float startBoost;
	
	public override void Init(Player _inPlayer) {
		base.Init(_inPlayer);
		
		_speed = 0;
		
		// setup rigidbody
		gameObject.AddComponent<Rigidbody>();
		rigidbody.mass = 2500f;
		rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
		rigidbody.useGravity = false;
		rigidbody.isKinematic = true;
		networkView.observed = rigidbody;
		
		if(networkView.isMine) {
			gameObject.AddComponent<ConstantForce>();
		}
	}
	
	public override void SetStatus(PlayerStatus newStatus) {
		switch(newStatus) {
			case PlayerStatus.Car:
				rigidbody.drag = 0.3f;
				rigidbody.angularDrag = 0.3f;
				rigidbody.centerOfMass = new Vector3(0, -1, -1);
				if(constantForce) {
					// Gravity is off, so this downward force of 30 per unit mass is the car's only
					// weight.
					constantForce.force = new Vector3(0, -30, 0)*rigidbody.mass;
				}
				break;
			case PlayerStatus.Kyte:
				rigidbody.angularDrag = 1000f;
				rigidbody.drag = 0;
				rigidbody.centerOfMass = new Vector3(0, 0, -1);
				// Adds up to 10 extra lift, decaying to zero over one second in UpdateKite.
				startBoost = 1;
				break;
		}
	}

	void Update() {
		
		Debug.DrawLine(rigidbody.worldCenterOfMass, rigidbody.worldCenterOfMass + transform.up * 100, Color.red);
		
		_speed = rigidbody.velocity.magnitude;
		
		planeVelocity = new Vector3(rigidbody.velocity.x, 0, rigidbody.velocity.z);
		switch(_player._status) {
			case PlayerStatus.Kyte:
				UpdateKite();
				break;
			case PlayerStatus.Car:
				break;
		}
	}
	private void UpdateKite() {
		if (Game.logic._raceStarted) {
			pitch = Mathf.Lerp(pitch, Game.input._direction.y * maxPitch, Time.deltaTime*10);
			roll = Mathf.Lerp(roll, -Game.input._direction.x * maxRoll, Time.deltaTime*10);
		} else {
			pitch = 0;
			roll = 0;
		}
		

		// The lift multiplier runs from 0.3 at level flight up to 1 at full negative pitch and
		// down to -1 at full positive pitch; a targetAngle of 0.5 gives 0.3 - 0.65 = -0.35.
		float c = 0.3f;
		float targetAngle = pitch/maxPitch;
		float multiplier = c;
		if(targetAngle <= 0) {
			multiplier += Mathf.Abs(targetAngle)*(1-c);
		} else {
			multiplier -= Mathf.Abs(targetAngle)*(1+c);
		}

		// Speed is capped at 120. At speed 80 with multiplier 1, acceleration is 8, below the
		// gravity of 10, so the kite sinks unless the boost covers the difference.
		float acceleration = Mathf.Min (_speed, 120) / 10 * multiplier;

		float gravity = 10;
		
		if (constantForce) {
			constantForce.force = Vector3.up * (acceleration - gravity + startBoost*10) * rigidbody.mass;
		}

		startBoost -= Time.deltaTime;
		startBoost = Mathf.Max (startBoost, 0);

		// Horizontal drag grows with the size of the multiplier (at most 1/400), while vertical
		// drag stays fixed at 1/1000.
		float drag = 0 + Mathf.Abs(multiplier)/400;
		float smoothness = 1f/1000f;
		SetDrag(drag, smoothness, drag);
	}
	
	void FixedUpdate() {
		if(!networkView.isMine) return;
		
		if(_player._status == PlayerStatus.Kyte) {
			FixedUpdateKite();
		}
		
		if (planeVelocity.magnitude > 0.01f && !_player._wheels.grounded) {
			targetRotation = Quaternion.LookRotation(planeVelocity);
			if(_player._status == PlayerStatus.Kyte) {
				targetRotation *= Quaternion.AngleAxis(pitch, Vector3.right);
				targetRotation *= Quaternion.AngleAxis(roll, Vector3.forward);
			}
			
			// Moves 5% of the way to the target rotation each physics step, and only while
			// airborne.
			rigidbody.MoveRotation(Quaternion.Slerp(rigidbody.rotation, targetRotation, 0.05f));
		}
	}
	
	private void FixedUpdateKite() {
		if (planeVelocity.magnitude > 0.01f && !_player._wheels.grounded) {
			float amount = Game.input._direction.x *0.8f;
			// Turns the velocity about the vertical axis by input.x × 0.8 degrees each physics
			// step.
			Matrix4x4 rotationMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, amount, 0), Vector3.one);
			rigidbody.velocity = rotationMatrix.MultiplyPoint(rigidbody.velocity);
		}
				
		Vector3 currentVelocity = rigidbody.velocity;
		currentVelocity.Scale(dragMultiplier);
		rigidbody.velocity = currentVelocity;
	}
	
	/// <summary>
	/// Each factor is 1/(1+d): d = 0.0025 scales that velocity axis by about 0.9975 per physics
	/// step.
	/// </summary>
	private void SetDrag(float x, float y, float z) {
		dragMultiplier.x = 1f/(1+x);
		dragMultiplier.y = 1f/(1+y);
		dragMultiplier.z = 1f/(1+z);
	}
}
