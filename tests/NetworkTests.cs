/*
 * Tests two copies of the game over the network: this process and a Peer program it drives through
 * the peer's standard input and output. Hosting starts the peer as host and waits for its lobby.
 * Join and Connect use this process's menu to connect to the loopback address. Found asks the peer
 * where objects of a name are and parses its printed reply. Peer.WaitFor searches only after the
 * text it matched before, so waits must follow the order in which the peer prints.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class NetworkTests
{
	static Peer Hosting()
	{
		Peer host = Run.Program("wait 0.3", "type 0 Hosty", "wait 0.1", "click Host game");
		host.WaitFor("gui: label \"Hosty\" | button \"Start game\"");
		return host;
	}

	static void Connect() => Host.Do("type 0 127.0.0.1", "wait 0.1", "click Connect", "wait 0.1");

	static void Join()
	{
		Host.Do("wait 0.3", "type 0 Guest", "wait 0.1", "click Join game", "wait 0.1");
		Connect();
	}

	/// <summary>Where the host program says objects of that name are.</summary>
	static Vector3[] Found(Peer host, string name)
	{
		// from marks where the output stood before asking, so an older answer is not matched.
		int from = host.Output.Length;
		// The End query prints "no End", which marks where the list of found objects stops.
		host.Say("find " + name, "find End");
		host.WaitFor("found " + name);
		host.WaitFor("no End");
		// The text up to "no End" is cut off and every "(x, y, z)" in it is parsed, so "(1, 2, 3)"
		// gives Vector3(1, 2, 3).
		return Regex.Matches(host.Output.Substring(host.Output.IndexOf("found " + name, from)).Split("no End")[0], @"\((\S+), (\S+), (\S+)\)")
			.Select(m => new Vector3(float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value), float.Parse(m.Groups[3].Value))).ToArray();
	}

	/// <summary>This process joins a program that hosts; both are in the lobby once this returns.</summary>
	static Peer Joined()
	{
		Run.Boot();
		Peer host = Hosting();
		Join();
		// Join returns before the connection is complete, so frames run until both names are
		// listed here.
		Run.Until(() => Game.playerManager.GetPlayerNames().Length == 2);
		return host;
	}

	[Fact]
	public void AClientJoinsAndBothLobbiesListBoth()
	{
		using Peer host = Joined();
		// This side lists the own name first, while the host lists itself first.
		Assert.Equal(new[] { "Guest", "Hosty" }, Game.playerManager.GetPlayerNames());
		Assert.Contains("label \"Connecting...\"", Host.Out.ToString());
		Assert.Equal("gui: label \"Guest\" | label \"Hosty\" | button \"Leave\"", Run.LastGui());
		Assert.Equal("Connected to server...", Game.network.connectionInfo);
		host.WaitFor("gui: label \"Hosty\" | label \"Guest\" | button \"Start game\"");
	}

	[Fact]
	public void NothingListeningOrAnotherVersionKeepsTheClientOut()
	{
		Run.Boot();
		Join();
		Run.Until(() => Game.network.connectionInfo == "Could not connect to server...");
		Host.Do("click Back", "wait 0.1");
		Assert.StartsWith("gui: texture \"title\"", Run.LastGui());

		using Peer host = Hosting();
		Host.Do("click Join game", "wait 0.1", "click Connect", "wait 0.5");
		Assert.Equal(NetworkPeerType.Disconnected, Network.peerType);
		// Connecting with the address field empty leaves this process disconnected, with the label
		// still saying Connecting.
		Assert.Equal("gui: field 0 \"\" | button \"Connect\" | label \"Connecting...\" | button \"Back\"", Run.LastGui());
		Connect();
		Run.Until(() => Network.isClient);
		Host.Do("click Leave", "wait 0.1");
		// With a different game version, the host drops the client, which ends with the disconnect
		// message.
		Game.info._gameVersion = "1";
		Connect();
		Run.Until(() => Game.network.connectionInfo == "Disconnected from server...");
		Assert.Equal(NetworkPeerType.Disconnected, Network.peerType);
		Assert.Equal("gui: field 0 \"\" | button \"Connect\" | label \"Disconnected from server...\" | button \"Back\"", Run.LastGui());
	}

	[Fact]
	public void BothPeersBuildTheSameTrackAndRaceTogether()
	{
		using Peer host = Joined();
		host.Say("click Start game");
		Run.Until(() => Game.logic._raceStarted, 30);
		// The race wait allows 30 s. The host must then print the loaded level, its loading screen
		// and an empty GUI, in that order.
		host.WaitFor("Level 1 loaded\ngui: texture \"loading\"\ngui: \n");
		Assert.Equal(2, Game.playerManager._players.Count);
		// Each of the five start pieces here must be where the host reports the piece of the same
		// index, compared as printed text.
		Assert.Equal(Game.levelManager._levelElements.Select(e => e.transform.position.ToString()), Enumerable.Range(0, 5).Select(i => Found(host, "LevelElement" + i).Single().ToString()));

		// The own car, put over the last piece, is seen there by the host and grows the track on both.
		Player own = Game.playerManager._players.Single(p => p.networkView.isMine);
		GameLevelElement last = Game.levelManager.GetLastElement();
		// The car is put 20 units into the last piece and one unit above it, so its trigger grows
		// the track.
		own.transform.position = last.transform.TransformPoint(new Vector3(0, 1, 20));
		Run.Until(() => Game.levelManager._levelElements.Count == 6);
		Assert.Contains(Found(host, "PlayerPrefab(Clone)"), p => Vector3.Distance(p, own.transform.position) < 5);
		Run.Near(Game.levelManager.GetLastElement().transform.position, Found(host, "LevelElement5").Single());
		Run.Near(Game.levelManager.previewElement.transform.position, Found(host, "LevelElementPreview").Single());
		Assert.Same(own, Game.playerManager.GetLeader());
		host.Say("texts");
		// This car is now furthest along and leads, so the host ranks itself second.
		Assert.StartsWith("text PositionText: \"2nd on track\"", host.WaitFor("text PositionText"));

		// A client that leaves is dropped with its car.
		Network.Disconnect();
		// Once this process disconnects, the host keeps only its own car.
		Run.Until(() => Found(host, "PlayerPrefab(Clone)").Length == 1);

		// Back on the menu after the game, the host hosts again and a new player joins.
		host.Say("tap Escape", "wait 0.2", "click Yes", "wait 1", "click Host game");
		host.WaitFor("gui: label \"Player\" | button \"Start game\"");
		// Boot gives this process a fresh engine, so it can join the new game as a new player.
		Run.Boot();
		Join();
		host.WaitFor("gui: label \"Player\" | label \"Guest\" | button \"Start game\"");
	}

	[Fact]
	public void LeavingOnEitherSide()
	{
		Run.Boot();
		using Peer host = Hosting();
		Join();
		host.WaitFor("gui: label \"Hosty\" | label \"Guest\"");
		Host.Do("click Leave", "wait 0.1");
		host.WaitFor("gui: label \"Hosty\" | button \"Start game\"");
		// A client that leaves returns the host to a lobby of one, and the client shows the
		// disconnect message.
		Assert.Equal("Disconnected from server...", Game.network.connectionInfo);

		Connect();
		Run.Until(() => Network.isClient);
		host.Say("click Leave");
		Run.Until(() => !Network.isClient);
		Assert.Equal("gui: field 0 \"\" | button \"Connect\" | label \"Disconnected from server...\" | button \"Back\"", Run.LastGui());

		host.Say("click Host game");
		host.WaitFor("gui: label \"Hosty\" | button");
		Connect();
		Run.Until(() => Network.isClient);
		host.process.Kill();
		// Killing the host process, rather than leaving, gives the lost-connection message.
		Run.Until(() => Game.network.connectionInfo == "Lost connection to server...");
	}

	[Fact]
	public void TheServerBuffersWhatJoinersNeedAndDropsWhatLeavesOrIsOver()
	{
		Run.Boot();
		Host.Do("wait 0.3", "click Host game", "wait 0.1");
		using Peer client = Run.Program("wait 0.3", "click Join game", "wait 0.1", "type 0 127.0.0.1", "wait 0.1", "click Connect");
		Run.Until(() => Game.playerManager._playerInfos.Count == 2);
		Assert.Equal(new[] { "RPCAddPlayerInfo:0", "RPCAddPlayerInfo:1" }, Network.buffer.Select(m => m.name + ":" + m.sender));
		client.Say("click Leave");
		Run.Until(() => Game.playerManager._playerInfos.Count == 1);
		// When the client leaves, its add message, sent by 1, is dropped and a remove message sent
		// by the server is buffered instead.
		Assert.Equal(new[] { "RPCAddPlayerInfo:0", "RPCRemovePlayerInfo:0" }, Network.buffer.Select(m => m.name + ":" + m.sender));
		Host.Do("click Start game", "wait 0.1");
		// Others and Server calls are not run here; only the buffered ones are kept.
		Assert.Equal("RPCLoadLevel", Network.buffer[0].name);
		Assert.DoesNotContain(Network.buffer, m => m.name == "RPCClientReady");
	}
}
