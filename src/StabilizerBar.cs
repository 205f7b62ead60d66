using UnityEngine;

/// <summary>
/// An anti-roll bar between two wheels of one axle: the difference of their suspension travel
/// pushes the more compressed side up and the other down.
/// </summary>
public class StabilizerBar
{
	private WheelCollider	_leftWheel;
	private WheelCollider	_rightWheel;
	private Rigidbody		_body;

	public float			antiRoll = 5000.0f;

	public StabilizerBar(WheelCollider _inLeftWheel, WheelCollider _inRightWheel, Rigidbody _inBody)
	{
		_leftWheel = _inLeftWheel;
		_rightWheel = _inRightWheel;
		_body = _inBody;
	}

	public void AddForces()
	{
		WheelHit hit;

		// Travel is 0 fully compressed and 1 fully extended; a wheel off the ground counts as
		// extended.
		float travelLeft = 1.0f;
		float travelRight = 1.0f;

		bool groundedLeft = _leftWheel.GetGroundHit(out hit);
		if (groundedLeft)
			travelLeft = (-_leftWheel.transform.InverseTransformPoint(hit.point).y - _leftWheel.radius) / _leftWheel.suspensionDistance;

		bool groundedRight = _rightWheel.GetGroundHit(out hit);
		if (groundedRight)
			travelRight = (-_rightWheel.transform.InverseTransformPoint(hit.point).y - _rightWheel.radius) / _rightWheel.suspensionDistance;

		float force = (travelLeft - travelRight) * antiRoll;

		if (groundedLeft)
			_body.AddForceAtPosition(_leftWheel.transform.up * -force, _leftWheel.transform.position);
		if (groundedRight)
			_body.AddForceAtPosition(_rightWheel.transform.up * force, _rightWheel.transform.position);
	}
}
