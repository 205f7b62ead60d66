/*
 * Runs the four wheels and a simple engine model. Init sets up each wheel before building the
 * stabilizer bars, which take the colliders those wheels create. On the owning network instance,
 * Update turns input and status into motor, brake and steering for each wheel, then averages wheel
 * rpm and slip into engine RPM, load, grounded state and highSlip, and ShiftGears uses that RPM to
 * change gear. Every instance eases the wheel layout between car and Kyte sizes, and FixedUpdate
 * applies both bars each physics step.
 */
using UnityEngine;

public class PlayerWheels : PlayerBehaviour
{
	private Transform leftSide;
	private Transform rightSide;
	
	private Transform leftRearWheel;
	private Transform leftFrontWheel;
	private Transform rightRearWheel;
	private Transform rightFrontWheel;

	// State
	public bool grounded;
	public float groundedTime;
	
	// Analitycs
	private float lastEngineRPM;
	public float engineLoad;
	public float engineRPM;
	public float wheelsRPM;
	public bool highSlip;
	public int currentGear;
	private float forwardSlip;
	private float sidewaysSlip;

	// Internal
	private float steeringAngle;
	
	private float wheelsWidth;
	private float wheelsLength;
	private float wheelsPosition;
	
	private bool _backward;

	// Stabilizer bars
	private StabilizerBar frontBar;
    private StabilizerBar rearBar;
	
	// Eletronics
    private float[] gearRatios = new float[] { 3.0f, 2.2f, 1.75f, 1.50f, 1.30f };
    private float[] upShiftPoints = new float[] { 1800.0f, 1850.0f, 1850.0f, 1850.0f, 99999.0f };
    private float[] downShiftPoints = new float[] { -1.0f, 1200.0f, 1300.0f, 1400.0f, 1400.0f };
    private float maxSteeringAngle = 4;
    private float idealRPM = 1600;
    private float engineTorque = 3500;
    private float brakeTorque = 20000;
	
	private float _boost = 1;
	
	public override void Init(Player _inPlayer)
	{
		base.Init(_inPlayer);
		
		leftSide = transform.Find("Wheels/Left");
		rightSide = transform.Find("Wheels/Right");
		
		leftRearWheel = transform.Find("Wheels/Left/Rear");
		leftFrontWheel = transform.Find("Wheels/Left/Front");
		rightRearWheel = transform.Find("Wheels/Right/Rear");
		rightFrontWheel = transform.Find("Wheels/Right/Front");
		
		foreach (PlayerWheel wheel in _player.wheels)
		{
			wheel.Init(_player, _player.wheelPrefab);
		}

        frontBar = new StabilizerBar(
			leftFrontWheel.GetComponent<PlayerWheel>().wheelCollider,
			rightFrontWheel.GetComponent<PlayerWheel>().wheelCollider,
			_player.rigidbody);
        rearBar = new StabilizerBar(
			leftRearWheel.GetComponent<PlayerWheel>().wheelCollider,
			rightRearWheel.GetComponent<PlayerWheel>().wheelCollider,
			_player.rigidbody);
	}
	
	public void SetBoost(float _inBoost)
	{
		_boost = _inBoost;
	}
	
	public float GetNormalizedRPM()
	{
		// 1600 RPM maps to 0.5, and 3200 or more maps to 1.
		return (Mathf.Clamp01(engineRPM / idealRPM / 2));
	}

	public override void SetStatus(PlayerStatus newStatus)
	{
		switch(newStatus)
		{
			case PlayerStatus.Car:
				foreach (PlayerWheel wheel in _player.wheels)
				{
					wheel.SetForwardFriction(true);
					wheel.SetSidewaysFriction(true);
				}
				break;
			case PlayerStatus.Kyte:
				foreach (PlayerWheel wheel in _player.wheels)
				{
					wheel.SetForwardFriction(false);
					wheel.SetSidewaysFriction(false);	
				}
				break;
		}
	}
	
	void Update()
	{
		// Only the owner reads input and shifts gears; the layout updates on every copy so remote
		// players follow status changes.
		if (networkView.isMine)
		{
			UpdateWheels();
			ShiftGears();
		}
		
		SetWheelPositions();
	}
	
	void FixedUpdate()
	{
		rearBar.AddForces();
		frontBar.AddForces();
	}
	
	/// <summary>
	/// Torque peaks at idealRPM and falls linearly on either side, with RPM floored at 1000: 1600
	/// gives 3500, 800 counts as 1000 and gives 2187.5, 3200 gives 0, and anything higher is
	/// negative.
	/// </summary>
	private float GetEngineTorque()
	{
		return (engineTorque - (Mathf.Abs(Mathf.Max(engineRPM, 1000) - idealRPM) / idealRPM) * engineTorque);
	}

	private void UpdateWheels()
	{
		bool buttonA = false;
		bool buttonX = false;
		float steeringDirection = 0;

		// Before the race starts every input stays zero, so no motor torque is applied.
		if (Game.logic._raceStarted)
		{
			buttonA = Game.input._buttonA;
			buttonX = Game.input._buttonX;
			steeringDirection = Game.input._direction.x * maxSteeringAngle;
		}
		
		float motorTorque = 0;
		float brakeTorque = 0;

		switch (_player._status)
		{
			case PlayerStatus.Car:
				if (buttonA)
				{
					_backward = false;
					motorTorque = GetEngineTorque() * gearRatios[currentGear] * _boost;
				}
				
				// X brakes with 20000 while world z velocity is above 1 and reverses otherwise; it
				// is checked after A, so it wins when both are held, and _backward stays set until
				// A or braking clears it.
				if (buttonX)
				{
					if (rigidbody.velocity.z > 1)
					{
						_backward = false;
						brakeTorque = this.brakeTorque;
					}
					else
					{
						_backward = true;
						motorTorque = GetEngineTorque() * gearRatios[currentGear] * _boost;
					}
				}
				break;
			// Kyte mode holds a constant brake of 10000 and no motor torque.
			case PlayerStatus.Kyte:
                motorTorque = 0;
                brakeTorque = 10000;
				break;
		}

		grounded = false;
		wheelsRPM = 0;
		forwardSlip = 0;
		sidewaysSlip = 0;
		foreach (PlayerWheel wheel in _player.wheels)
		{
			if(_backward)
			{
				wheel.SetMotorTorque(-motorTorque);
			}
			else
			{
				wheel.SetMotorTorque(motorTorque);
			}
			wheel.SetBrakeTorque(brakeTorque);
			wheel.SetSteerAngle(steeringDirection);

            grounded |= wheel.grounded;
            wheelsRPM += Mathf.Abs(wheel.wheelCollider.rpm);
			forwardSlip += Mathf.Abs(wheel.forwardSlip);
			sidewaysSlip += Mathf.Abs(wheel.sidewaysSlip);
		}
		wheelsRPM /= (_player.wheels.Length);
		
        // Engine RPM is the mean absolute wheel rpm times the gear ratio, and engineLoad is its
        // change per second.
        engineRPM = wheelsRPM * gearRatios[currentGear];
        engineLoad = (engineRPM - lastEngineRPM) / Time.deltaTime;
        lastEngineRPM = engineRPM;
		
		forwardSlip /= (_player.wheels.Length);
		sidewaysSlip /= (_player.wheels.Length);

		if(grounded)
		{
			groundedTime += Time.deltaTime;
		}
		else
		{
			groundedTime = 0;
		}
		
		Game.sound.music.grounded = grounded;

        highSlip = ((forwardSlip > 1) || (sidewaysSlip > 15));
	}
	
	private void ShiftGears()
	{
		if(_player._status != PlayerStatus.Kyte)
		{
	        // No shift happens in Kyte mode, and at most one per frame. For example, a mean of 600
	        // rpm in gear 0 gives 1800 and shifts up; the next frame 600 × 2.2 = 1320, which stays
	        // above that gear's 1200 downshift point.
	        if (engineRPM >= upShiftPoints[currentGear])
	        {
	            if (gearRatios.Length > (currentGear + 1))
	            {
	                ++currentGear;
	            }
	        }
	        else if (engineRPM <= downShiftPoints[currentGear])
	        {
				if((currentGear - 1) >= 0)
				{
	            	--currentGear;
				}
	        }
		}
	}
	
	private void SetWheelPositions()
	{
		switch(_player._status)
		{
			case PlayerStatus.Car:
				wheelsWidth = 4.6f;
				wheelsLength = 6.0f;
				wheelsPosition = 0.0f;
				break;
			case PlayerStatus.Kyte:
				wheelsWidth = 1.5f;
				wheelsLength = 2.5f;
				wheelsPosition = -0.5f;
				break;
		}
		
        // Only the right side and the left rear wheel are eased at rate 5; the left side mirrors
        // the right's x, and the other wheels copy or negate the left rear offset.
        rightSide.localPosition = Vector3.Lerp(rightSide.localPosition, new Vector3(wheelsWidth / 2, wheelsPosition, 0), Time.deltaTime * 5);
		leftSide.localPosition = new Vector3(-rightSide.localPosition.x, rightSide.localPosition.y, 0);
		
        leftRearWheel.localPosition = Vector3.Lerp(leftRearWheel.localPosition, -Vector3.forward * (wheelsLength / 2), Time.deltaTime * 5);
		rightFrontWheel.localPosition = leftRearWheel.localPosition;
		rightRearWheel.localPosition = leftFrontWheel.localPosition = -leftRearWheel.localPosition;
	}
}
