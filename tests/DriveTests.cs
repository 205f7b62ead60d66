/*
 * Drives the one car of a solo race with scripted input and checks its speed, gears, energy, track
 * growth, kite mode, respawn, boost pieces and sounds. The helpers get the only player and the
 * HUD, read the car's heading, and set the car at rest at a point in a piece's local space. Each
 * test starts from Run.Race, which returns with the race running. It then mixes Host.Do input with
 * direct writes to player fields before it asserts.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class DriveTests
{
	/// <summary>
	/// Single throws unless exactly one player exists, so these tests need a race with no other
	/// peer.
	/// </summary>
	static Player Car() => Game.playerManager._players.Single();
	static Gui Hud() => Object.FindObjectOfType(typeof(Gui)) as Gui;

	/// <summary>Puts the car, at rest, a little above a point of a piece.</summary>
	static void Put(GameLevelElement piece, float z)
	{
		// TransformPoint maps (0, 1, z) from the piece's own frame, so z counts along the piece
		// and the car sits one unit above it.
		Car().transform.position = piece.transform.TransformPoint(new Vector3(0, 1, z));
		Car().transform.rotation = piece.transform.rotation;
		Car().rigidbody.velocity = Vector3.zero;
	}

	static float Yaw() => Car().transform.eulerAngles.y;

	[Fact]
	public void HoldingAccelerateDrivesTheCarAlongTheTrack()
	{
		Run.Race();
		Host.Do("wait 5", "press Button A");
		float z = Car().transform.position.z;
		Run.Until(() => Hud().infoText.text == "Press and hold the 'Space' Key to float");
		Assert.True(Car()._physics._speed >= 20);
		Assert.True(Car().transform.position.z > z + 50);
		// The pattern accepts two-digit values from 20 to 99 followed by " mph".
		Assert.Matches("^[2-9][0-9] mph$", Hud().speedText.text);
		Assert.True(int.Parse(Hud().rpmText.text.Split(' ')[0]) > 1500);
	}

	[Fact]
	public void GearsShiftUpAndDownAtTheirShiftPoints()
	{
		Run.Race();
		// In the air the wheels spin freely, so the engine revs through every gear.
		Car().transform.position += new Vector3(0, 5000, 0);
		Host.Do("press Button A");
		// up[g] is the lowest rpm allowed for a shift up out of gear g, and down[g] is the highest
		// allowed for a shift down out of it.
		float[] up = { 1800, 1850, 1850, 1850 }, down = { -1, 1200, 1300, 1400, 1400 };
		int gear = 0;
		// This always returns false, so the Until conditions end only on the gear they wait for.
		// Meanwhile each frame checks that any change is one step at the right rpm and records the
		// new gear.
		bool Shifts()
		{
			PlayerWheels wheels = Car()._wheels;
			if (wheels.currentGear > gear) Assert.True(wheels.engineRPM >= up[gear]);
			if (wheels.currentGear < gear) Assert.True(wheels.engineRPM <= down[gear]);
			Assert.InRange(wheels.currentGear - gear, -1, 1);
			gear = wheels.currentGear;
			return false;
		}
		Run.Until(() => Shifts() || gear == 4);
		// Back on the ground at rest, the wheels stop and the engine falls through the gears.
		Host.Do("release Button A");
		// With the car set at rest on the first piece, the wheels stop and the gearbox has to step
		// down one gear at a time to first.
		Put(Game.levelManager._levelElements[0], 50);
		Run.Until(() => Shifts() || gear == 0);
	}

	[Fact]
	public void OverTheLastPieceTheTrackGrowsWhereTheCarSteers()
	{
		Run.Race();
		GameLevelElement last = Game.levelManager.GetLastElement();
		float energy = Car()._controller._energy = 50;
		// The vertical axis is set before the car is put on the last piece, so it is already held
		// when the trigger makes the new piece.
		Host.Do("axis Vertical -1");
		Put(last, 20);
		Host.Do("wait 0.1");
		// A race starts with five pieces, so one trigger makes it six.
		Assert.Equal(6, Game.levelManager._levelElements.Count);
		Assert.True(last.triggerActivated);
		// Steering down costs energy: slope -25.
		Assert.InRange(Car()._controller._energy, energy - 25, energy - 24);
		Assert.True(Game.sound.trackElement.audio.isPlaying);
		Run.Near(last.transform.position, Game.sound.trackElement.transform.position);
		Run.Near(Game.levelManager.GetLastElement().endPoint.position, Game.levelManager.previewElement.transform.position);
		// The track sound moves to the triggered piece, the preview sits at the end of the new
		// last piece, and GL has drawn vertices.
		Assert.True(GL.vertexCount > 0);

		// Steering up earns energy: slope 25 at 0.7.
		Host.Do("axis Vertical 1", "wait 0.1");
		energy = Car()._controller._energy;
		Put(Game.levelManager.GetLastElement(), 20);
		Host.Do("wait 0.1");
		Assert.Equal(7, Game.levelManager._levelElements.Count);
		// A slope of 25 at 0.7 gives 17.5 energy, and the range allows up to one unit more.
		Assert.InRange(Car()._controller._energy, energy + 17.5f, energy + 18.5f);
	}

	[Fact]
	public void ElementsComeNoSoonerThanFifteenHundredthsApart()
	{
		Run.Race();
		Game.levelManager.ServerCreateElement(0, 0, LevelElementType.Standard);
		Game.levelManager.ServerCreateElement(0, 0, LevelElementType.Standard);
		// Both calls come in the same frame, so the second one is refused and only one piece is
		// added to the five.
		Assert.Equal(6, Game.levelManager._levelElements.Count);
		Host.Do("wait 0.2");
		Game.levelManager.ServerCreateElement(0, 0, LevelElementType.Standard);
		// After 0.2 s, a further call is accepted.
		Assert.Equal(7, Game.levelManager._levelElements.Count);
	}

	[Fact]
	public void SteeringTurnsBrakingStopsAndReverseBacksUp()
	{
		Run.Race();
		Host.Do("wait 5", "press Button A", "wait 2", "axis Horizontal 1");
		float yaw = Yaw();
		Host.Do("wait 0.5");
		// Exactly two wheel colliders must steer more than one degree.
		Assert.True(Car()._wheels.GetComponentsInChildren<WheelCollider>().Count(w => w.steerAngle > 1) == 2);
		Assert.True(Yaw() > yaw + 5);

		Host.Do("axis Horizontal 0", "release Button A", "press Button X");
		Assert.True(Car().rigidbody.velocity.z > 1);
		// Just after the throttle is released the car still moves forward. Holding X must bring it
		// below -1 in z within five real seconds.
		Run.Until(() => Car().rigidbody.velocity.z < -1, 5);
	}

	[Fact]
	public void HoldingFloatFliesAKiteUntilReleased()
	{
		Run.Race();
		Host.Do("wait 5", "press Button A", "wait 3", "press Button B");
		Host.Frame();
		Player car = Car();
		Assert.Equal(PlayerStatus.Kyte, car._status);
		// In kite mode the sideways friction drops to 0.0001, an upward constant force is added
		// and the camera target moves to (0, 2, -20).
		Assert.Equal(0.0001f, car.wheels[0].wheelCollider.sidewaysFriction.stiffness);
		Assert.True(car.constantForce.force.y > 0);
		Run.Near(new Vector3(0, 2, -20), car._camera.lookAt.Find("TargetCameraPos").localPosition);
		float energy = car._controller._energy;
		Host.Do("wait 0.5");
		Assert.True(car._controller._energy < energy);
		Assert.True(car.transform.Find("Wheels/Right").localPosition.x < 2);
		Host.Do("release Button B", "wait 0.1");
		Assert.Equal(PlayerStatus.Car, car._status);
	}

	[Fact]
	public void EnergyStaysInBoundsAndAnEmptyKiteLocksUntilFloatIsReleased()
	{
		Run.Race();
		Host.Do("wait 5", "press Button B", "wait 0.1");
		Car()._controller._energy = 0.01f;
		Host.Do("wait 0.1");
		// With the energy nearly gone, the kite falls back to car mode while B is still held.
		Assert.Equal(PlayerStatus.Car, Car()._status);
		Assert.InRange(Car()._controller._energy, 0, 1);
		Car()._controller._energy = 150;
		Host.Do("wait 2");
		Assert.Equal(PlayerStatus.Car, Car()._status);
		// Energy of 150 is capped to 100, and the kite does not open again until B is released and
		// pressed once more.
		Assert.Equal(100, Car()._controller._energy);
		Host.Do("release Button B", "wait 0.1", "press Button B", "wait 0.1");
		Assert.Equal(PlayerStatus.Kyte, Car()._status);
	}

	[Fact]
	public void RespawnPutsTheCarOnItsPieceWithMoreEnergy()
	{
		Run.Race();
		Car()._controller._energy = 50;
		Host.Do("tap Button Y", "wait 0.05");
		Transform spawn = Car()._controller.currentLevelElement.spawnPoint;
		// A respawn raises the energy from 50 to between 70 and 71. Only x and z are compared with
		// the spawn point.
		Assert.InRange(Car()._controller._energy, 70, 71);
		Assert.Equal(spawn.position.x, Car().transform.position.x, 1);
		Assert.Equal(spawn.position.z, Car().transform.position.z, 1);

		// Falling 60 units below the lowest piece also respawns the car at the same point.
		Car().transform.position = new Vector3(0, Game.levelManager._lowestElementY - 60, 0);
		Host.Do("wait 0.05");
		Assert.Equal(spawn.position.x, Car().transform.position.x, 1);
	}

	[Fact]
	public void ABoostPieceGivesTenfoldTorqueAndGrippierTyres()
	{
		Run.Race();
		Host.Do("wait 5");
		WheelCollider wheel = Car().wheels[0].wheelCollider;
		Put(Game.levelManager._levelElements[1], 5);
		Host.Do("press Button A", "wait 0.05");
		// At rest the engine turns at its floor of 1000 rpm: 3500 * (1 - 600 / 1600) in first gear, 3.
		Assert.Equal(6562.5f, wheel.motorTorque, 0);

		Game.levelManager.ServerCreateElement(0, 0, LevelElementType.Boost);
		Put(Game.levelManager.GetLastElement(), 5);
		Host.Do("wait 0.05");
		// A boost piece makes it ten times as much, 6562.5 * 10 = 65625, and sets the tyre
		// stiffness to 1 forward and 0.3 sideways.
		Assert.Equal(65625f, wheel.motorTorque, 0);
		Assert.Equal(1f, wheel.forwardFriction.stiffness);
		Assert.Equal(0.3f, wheel.sidewaysFriction.stiffness);
	}

	[Fact]
	public void TheMotorFollowsTheEngineAndTheMusicOpensInTheAir()
	{
		Run.Race();
		Host.Do("wait 5", "press Button A", "wait 2");
		MotorSoundController motor = Object.FindObjectOfType(typeof(MotorSoundController)) as MotorSoundController;
		// The sound rpm is twice the engine rpm plus 400 to 600: at 2000 engine rpm it lies
		// between 4400 and 4600.
		Assert.InRange(motor.rpm, Car()._wheels.engineRPM * 2 + 400, Car()._wheels.engineRPM * 2 + 600);
		Assert.True(motor.load > 0);
		// The layers share one pitch curve, so they play at one pitch.
		Assert.Equal(motor.idleSound.audio.pitch, motor.onSounds[0].audio.pitch);
		Assert.Equal(motor.idleSound.audio.pitch, motor.offSounds[0].audio.pitch);
		Assert.Equal(0, Game.sound.music.GetComponent<AudioHighPassFilter>().cutoffFrequency, 0);
		Car().transform.position += new Vector3(0, 500, 0);
		Host.Do("wait 1");
		// On the ground the music's high-pass cutoff is 0. After a second 500 units up, it is
		// above 500.
		Assert.True(Game.sound.music.GetComponent<AudioHighPassFilter>().cutoffFrequency > 500);
	}
}
