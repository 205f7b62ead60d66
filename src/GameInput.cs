/*
 * Samples the player's controls each frame into public fields that other components read. Axes and
 * the A, B, X and Y buttons update only while the race has started, so otherwise they keep their
 * last values; the Start button is read every frame.
 */
using UnityEngine;

///////////////////////////////////////////////////////////////////////////////
public class GameInput : GameBehaviour
{
	public bool		_buttonA;
	public bool		_buttonB;
	public bool		_buttonX;
	public bool		_buttonY;
	public bool		_buttonBUp;
	public bool		_buttonStart;
	public Vector2	_direction;
	public bool		_active;

	///////////////////////////////////////////////////////////////////////////
	public override void Init()
	{
		base.Init();
		_buttonA = _buttonB = _buttonX = false;
		_buttonStart = false;
		_direction = Vector2.zero;
	}

	///////////////////////////////////////////////////////////////////////////
	void Update()
	{
		if(Game.logic._raceStarted == true)
		{
			_direction.x 	= Input.GetAxis("Horizontal");
			_direction.y 	= Input.GetAxis("Vertical");
			_buttonA 		= Input.GetButton("Button A");
			_buttonB 		= Input.GetButton("Button B");
			_buttonX 		= Input.GetButton("Button X");
			_buttonY 		= Input.GetButton("Button Y");
			// True only on the frame Button B is released.
			_buttonBUp 		= Input.GetButtonUp("Button B");
		}
		_buttonStart 		= Input.GetButton("Button Start");
	}
}
