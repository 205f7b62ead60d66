/*
 * Tests hosting from the menu, the start of a race and the bookkeeping around players. Most tests
 * drive the booted game with Host.Do scripts, then read the printed GUI or the scene.
 * Car(position) adds bare players that have only a controller and a track position, so ranking can
 * be tested without a race. Light(i) reads the colour of a countdown light by its number.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class HostTests
{
	static Color Light(int i) => GameObject.Find("Light0" + i).renderer.material.color;

	[Fact]
	public void HostingRegistersAndListsTheOwnName()
	{
		Run.Boot();
		Host.Do("wait 0.3", "type 0 Alice", "wait 0.1", "click Host game", "wait 0.1");
		Assert.True(Network.isServer);
		// The master-server entry joins the game name, the own name and the version with slashes.
		Assert.Equal(Game.info._gameName + "/Alice/" + Game.info._gameVersion, MasterServer.registered);
		Assert.Equal(new[] { "Alice" }, Game.playerManager.GetPlayerNames());
		Assert.EndsWith("gui: label \"Alice\" | button \"Start game\" | button \"Leave\"\n", Host.Out.ToString());
	}

	[Fact]
	public void LeavingTheLobbyShutsDownAndHostingAgainWorks()
	{
		Run.Boot();
		Host.Do("wait 0.3", "click Host game", "wait 0.1", "click Leave", "wait 0.1");
		Assert.Equal(NetworkPeerType.Disconnected, Network.peerType);
		// Leaving removes the master-server entry as well as disconnecting.
		Assert.Null(MasterServer.registered);
		Assert.Contains("button \"Host game\"", Run.LastGui());
		Host.Do("click Host game", "wait 0.1");
		Assert.True(Network.isServer);
		// No name was typed here, so hosting again uses the default name.
		Assert.Equal(new[] { "Player" }, Game.playerManager.GetPlayerNames());
	}

	[Fact]
	public void StartingLoadsTheLevelBuildsTheStartTrackAndThePlayer()
	{
		string output = Run.Race().ToString();
		Assert.Contains("Loading Level Level\n", output);
		Assert.Contains("Level 1 loaded\n", output);
		Assert.Equal(1, Application.loadedLevel);
		Assert.True(Game.sound.music.audio.isPlaying);
		Assert.Equal(20, Host.SceneObjects().Count(g => g.name == "PickUpPrefab(Clone)"));
		Assert.NotEqual(Vector3.zero, GameObject.Find("GoalPrefab(Clone)").transform.position);
		Assert.Equal(new[] { LevelElementType.Start, LevelElementType.Standard, LevelElementType.Standard, LevelElementType.Abyss1, LevelElementType.Standard },
			Game.levelManager._levelElements.Select(e => e.type));
		Assert.True(Game.levelManager.previewElement);
		// The backdrop's track is gone: the lowest point and the level prefix are the new level's.
		Assert.Equal(Game.levelManager._levelElements.Min(e => e.transform.position.y), Game.levelManager._lowestElementY);
		Assert.Equal(1, Game.loader.lastLevelPrefix);

		Player player = Game.playerManager._players.Single();
		Assert.True(player._controller && player._physics && player._wheels && player._camera && player._graphics && player._sound);
		Assert.False(player.rigidbody.isKinematic);
		// The car starts at offset (-25, 1, 10) from the start position; x and z are compared to
		// one decimal.
		Vector3 start = Game.levelManager.GetStartPos() + new Vector3(-25, 1, 10);
		Assert.Equal(start.x, player.transform.position.x, 1);
		Assert.Equal(start.z, player.transform.position.z, 1);
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void TheCountdownRunsLightsSoundsAndTheHint()
	{
		Run.Boot();
		Host.Do("wait 0.3", "click Host game", "wait 0.1", "click Start game", "wait 1");
		// wait is the colour of a lit countdown light, and ok is the colour all four lights take
		// once the race starts.
		Color wait = new Color(0.7f, 0.2f, 0.2f), ok = new Color(0.6f, 1f, 0.6f);
		Gui gui = null;
		// The assignment inside the condition keeps the Gui for the later waits; frames run until
		// that Gui exists and shows 3.
		Run.Until(() => (gui = Object.FindObjectOfType(typeof(Gui)) as Gui) && gui.infoText.text == "3");
		Assert.Equal(0.5f, Game.sound.signalLight.pitch);
		Assert.Equal(new[] { wait, wait, Color.white, Color.white }, new[] { Light(1), Light(2), Light(3), Light(4) });
		Run.Until(() => gui.infoText.text == "2");
		Assert.Equal(wait, Light(3));
		Run.Until(() => gui.infoText.text == "1");
		Assert.Equal(wait, Light(4));
		Assert.False(Game.logic._raceStarted);
		Run.Until(() => gui.infoText.text == "");
		Assert.True(Game.logic._raceStarted);
		Assert.Equal(0.7f, Game.sound.signalLight.pitch);
		// When the countdown ends, all four lights turn ok, the race starts and the signal pitch
		// goes from 0.5 to 0.7.
		Assert.Equal(new[] { ok, ok, ok, ok }, new[] { Light(1), Light(2), Light(3), Light(4) });
		Run.Until(() => gui.infoText.text == "Press the 'A' Key to accelerate");
	}

	[Fact]
	public void TheHudShowsTheOwnCar()
	{
		Run.Race();
		Host.Do("texts");
		string output = Host.Out.ToString();
		foreach (string text in new[] { "PositionText: \"1st on track\"", "ScoreText: \"Score: 0/5\"", "SpeedText: \"0 mph\"", "GearText: \"1st gear\"", "EnergyValueText: \"100%\"" })
			Assert.Contains(text, output);
		// The idle rpm may print as 984 or 985, so the pattern accepts both.
		Assert.Matches("RpmText: \"98[45] rpm\"", output);
	}

	static Player Car(float position)
	{
		var car = new GameObject("Car").AddComponent<Player>();
		car._controller = car.gameObject.AddComponent<PlayerController>();
		car._controller._position = position;
		Game.playerManager._players.Add(car);
		return car;
	}

	[Fact]
	public void RanksShareTiesAndTheLeaderIsTheFirstOfThem()
	{
		Run.Boot();
		Player back = Car(3), first = Car(5), second = Car(5);
		// A rank is the number of players at or ahead of that player. Both cars at 5 count two,
		// and the car at 3 counts three.
		Assert.Equal(3, Game.playerManager.GetPlayerPosition(back));
		Assert.Equal(2, Game.playerManager.GetPlayerPosition(first));
		Assert.Equal(2, Game.playerManager.GetPlayerPosition(second));
		// Of the tied cars, the one added first is the leader.
		Assert.Same(first, Game.playerManager.GetLeader());
	}

	[Fact]
	public void PlayerInfosSortByScoreThenIdAndUnknownPlayersAreAdded()
	{
		var infos = new[] { new PlayerInfo { id = 0, score = 1 }, new PlayerInfo { id = 1, score = 3 }, new PlayerInfo { id = 2, score = 1 } }.ToList();
		infos.Sort(new PlayerInfoComparer());
		// The comparer sorts by score, highest first, then by id, lowest first: scores 1, 3, 1
		// with ids 0, 1, 2 give ids 1, 2, 0.
		Assert.Equal(new[] { 1, 2, 0 }, infos.Select(i => i.id));

		Run.Boot();
		PlayerInfo added = Game.playerManager.GetPlayerInfo(Network.player);
		Assert.Same(added, Game.playerManager._playerInfos.Single());
		// Asking about an unknown player adds one info; asking again returns that same object and
		// adds nothing.
		Assert.Same(added, Game.playerManager.GetPlayerInfo(Network.player));
	}

	[Fact]
	public void EveryTwentiethElementIsAnObstacle()
	{
		Run.Race();
		Game.levelManager._elementPitch = 1;
		Game.levelManager.ServerCreateElement(0, 0, LevelElementType.Standard);
		Assert.InRange((int)Game.levelManager.GetLastElement().type, 2, 8);
		// With _elementPitch at 1, the next piece is an obstacle type from 2 to 8, and the pitch
		// then reads 0.05, one twentieth.
		Assert.Equal(0.05f, Game.levelManager._elementPitch, 3);
		Assert.True(Game.sound.obstacle.isPlaying);
	}
}
