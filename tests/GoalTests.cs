/*
 * Tests scoring, the end of a game, the leave dialog, the guide arrow and stopping the countdown.
 * Score() lifts the car far above the goal for a frame, then drops it just over the goal. That way
 * each call makes one new goal entry, even when the goal has moved onto the car. One test adds a
 * second, disabled player by hand, which is why Car() picks the enabled one.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class GoalTests
{
	/// <summary>
	/// Filtering on enabled keeps this working after a test adds a disabled extra player.
	/// </summary>
	static Player Car() => Game.playerManager._players.Single(p => p.enabled);
	static Transform Goal() => GameObject.Find("GoalPrefab(Clone)").transform;

	static void Score()
	{
		// Out of the goal first: the goal may move on to where the car already is.
		Car().transform.position = Goal().position + Vector3.up * 3000;
		Host.Do("wait 0.05");
		Car().transform.position = Goal().position + Vector3.up * 5;
		Car().rigidbody.velocity = Vector3.zero;
		// Dropped 5 units above the goal with no speed, the car is expected to enter it within 0.1
		// s.
		Host.Do("wait 0.1");
	}

	[Fact]
	public void EnteringTheGoalScoresForTheLeaderAndMovesTheGoal()
	{
		Run.Race("Alice");
		Vector3 goal = Goal().position;
		Score();
		// Scores are kept per network player, so the own entry must read 1.
		Assert.Equal(1, Game.playerManager.GetPlayerInfo(Network.player).score);
		Assert.True(Game.sound.checkpoint.isPlaying);
		Assert.NotEqual(goal, Goal().position);
		Host.Do("wait 0.1", "texts");
		Assert.Contains("text InfoText: \"Alice scored!\"", Host.Out.ToString());
		Assert.Contains("text ScoreText: \"Score: 1/5\"", Host.Out.ToString());
	}

	[Fact]
	public void TheFifthScoreEndsTheGameAndBackToMenuResets()
	{
		Run.Race("Alice");
		for (int i = 0; i < 4; i++) Score();
		Assert.True(Game.logic._raceStarted);
		Score();
		// Four scores leave the race running. The fifth ends it, removes the player HUD, sets the
		// game-over status and turns off the minimap camera.
		Assert.False(Game.logic._raceStarted);
		Assert.Null(GameObject.Find("PlayerGuiPrefab(Clone)"));
		Assert.Equal(PlayerStatus.GameOver, Car()._status);
		Assert.False(Car()._camera.miniMapCamera.enabled);
		// The overview centres on the track and the camera heads for the spot above it.
		var pieces = Game.levelManager._levelElements;
		// The overview centre is the mean of all piece positions, their sum divided by the count.
		Run.Near(pieces.Aggregate(Vector3.zero, (sum, e) => sum + e.transform.position) / pieces.Count, GameObject.Find("CameraCenter").transform.position);
		Run.Near(GameObject.Find("CameraStart").transform.position, GameObject.Find("TargetCameraPos").transform.position);
		Assert.Equal("gui: label \"Alice: 5\" | button \"Back to menu\"", Run.LastGui());

		Game oldGame = Object.FindObjectOfType(typeof(Game)) as Game;
		Host.Do("click Back to menu", "wait 0.5");
		// The Game from the race is kept so the test can check that going back to the menu
		// destroys it; a destroyed Unity object compares false.
		Assert.False(oldGame);
		Assert.Equal(0, Application.loadedLevel);
		Assert.Equal(NetworkPeerType.Disconnected, Network.peerType);
		Assert.StartsWith("gui: texture \"title\" | field 0", Run.LastGui());
		Host.Do("click Host game", "wait 0.1");
		Assert.True(Network.isServer);
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void EscapeAsksBeforeLeavingTheRace()
	{
		Run.Boot();
		Host.Do("wait 0.3", "tap Escape", "wait 0.1");
		// Before a race, Escape leaves the title menu as it is.
		Assert.StartsWith("gui: texture \"title\"", Run.LastGui());

		Run.Race();
		string dialog = "gui: label \"Leave the game?\" | button \"Yes\" | button \"No\"";
		Host.Do("tap Escape", "wait 0.1");
		Assert.Equal(dialog, Run.LastGui());
		Host.Do("tap Escape", "wait 0.1");
		Assert.Equal("gui: ", Run.LastGui());
		Host.Do("tap Escape", "wait 0.1", "click No", "wait 0.1");
		Assert.Equal("gui: ", Run.LastGui());
		// In a race, Escape opens the dialog and a second Escape closes it. No also closes it and
		// keeps the race running, while Yes goes back to level 0.
		Assert.True(Game.logic._raceStarted);
		Host.Do("tap Escape", "wait 0.1", "click Yes", "wait 0.5");
		Assert.Equal(0, Application.loadedLevel);
		Assert.StartsWith("gui: texture \"title\"", Run.LastGui());
	}

	/// <summary>
	/// The height is removed so that slope does not count; a result of 0 to 2 degrees means the
	/// arrow points at the target.
	/// </summary>
	static float Bearing(Vector3 to)
	{
		Transform arrow = Car().transform.Find("Arrow");
		Vector3 way = to - arrow.position;
		way.y = 0;
		return Vector3.Angle(arrow.forward, way);
	}

	[Fact]
	public void TheArrowPointsToTheGoalForTheLeaderAndAheadForTheOthers()
	{
		Run.Race();
		Host.Do("wait 1");
		Assert.InRange(Bearing(Goal().position), 0, 2);

		// Another car further on the track leads; this one now follows the track four pieces on.
		var leader = new GameObject("Leader");
		leader.AddComponent<NetworkView>();
		Player other = leader.AddComponent<Player>();
		other._controller = leader.AddComponent<PlayerController>();
		other._controller._position = 100;
		// Position 100 puts the added player ahead, so it leads. It is disabled, so it does not
		// update itself and Car() skips it.
		other.enabled = other._controller.enabled = false;
		Game.playerManager._players.Add(other);
		Host.Do("wait 1");
		Assert.InRange(Bearing(Game.levelManager._levelElements[4].transform.position), 0, 2);
	}

	[Fact]
	public void EndingTheGameStopsTheCountdown()
	{
		Run.Boot();
		Host.Do("wait 0.3", "click Host game", "wait 0.1", "click Start game", "wait 1");
		Run.Until(() => Object.FindObjectOfType(typeof(Gui)) is Gui gui && gui.infoText.text == "3");
		Game.logic.EndGame();
		Host.Do("wait 10");
		Assert.False(Game.logic._raceStarted);
		Assert.Equal(Color.white, GameObject.Find("Light04").renderer.material.color);
		// EndGame during the countdown must stop it: ten seconds later the race has not started,
		// the fourth light is still white and no errors are logged.
		Assert.Empty(Host.Errors);
	}
}
