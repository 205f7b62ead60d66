/*
 * Tests the boot sequence, the title menu, the menu backdrop and how single track pieces are
 * built. Startup must show the loading screen, then finish a connection test, then print the menu.
 * One test serves a web message from a local HTTP listener whose address it passes in an
 * environment variable. PieceBefore clears the track, puts a box on the obstacle layer and builds
 * one piece at the origin. The tests then check how a blocked path changes that piece's end point
 * and type.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

public class StartTests
{
	const string Menu = "gui: texture \"title\" | field 0 \"Player\" | button \"Host game\" | button \"Join game\"";

	[Fact]
	public void StartShowsLoadingThenTestsTheConnectionThenTheMenu()
	{
		string output = Run.Boot().ToString();
		Host.Do("wait 0.5");
		output = Host.Out.ToString();
		int loading = output.IndexOf("gui: texture \"loading\""), tested = output.IndexOf("Done testing\n"), menu = output.IndexOf(Menu);
		// A missing text gives -1 and fails the ordering check, which prints the whole output as
		// the message.
		Assert.True(loading >= 0 && tested > loading && menu > tested, output);
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void TheMenuShowsTheWebMessage()
	{
		var port = new TcpListener(IPAddress.Loopback, 0);
		port.Start();
		string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/message/";
		// A listener on port 0 gets a free port from the system, which is read and then released
		// for the HTTP listener.
		port.Stop();
		using var server = new HttpListener();
		server.Prefixes.Add(url);
		server.Start();
		string asked = null;
		// The request is answered on another thread while Boot runs; asked keeps its query string.
		Task.Run(() =>
		{
			HttpListenerContext context = server.GetContext();
			asked = context.Request.Url.Query;
			byte[] body = System.Text.Encoding.UTF8.GetBytes("Hello racers");
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		});
		System.Environment.SetEnvironmentVariable("WEB_MESSAGE_URL", url);
		try { Run.Boot(); }
		finally { System.Environment.SetEnvironmentVariable("WEB_MESSAGE_URL", null); }

		Run.Until(() => Host.Out.ToString().Contains("gui: texture \"title\" | label \"Hello racers\" | field 0"));
		Assert.Equal("?version=0", asked);
	}

	[Fact]
	public void TheBackdropIsAChainOfExtrudedPieces()
	{
		Run.Boot();
		var elements = Game.levelManager._levelElements;
		// The backdrop has 140 pieces; each one must start where the previous one ends and carry a
		// trigger box.
		Assert.Equal(140, elements.Count);
		for (int i = 0; i < elements.Count; i++)
		{
			GameLevelElement e = elements[i];
			if (i > 0) Run.Near(elements[i - 1].endPoint.position, e.transform.position);
			Assert.True(e.transform.Find("Trigger").GetComponent<BoxCollider>().isTrigger);
			if (e.type == LevelElementType.Standard)
				// Two caps of two triangles, and 11 spans of four walls of two triangles each.
				Assert.Equal((2 * 2 + 11 * 4 * 2) * 3, e.GetComponent<MeshCollider>().sharedMesh.triangles.Length);
		}
	}

	[Fact]
	public void F2RebuildsTheBackdropAndF1TogglesMute()
	{
		Run.Boot();
		GameLevelElement first = Game.levelManager._levelElements[0];
		Host.Do("tap F2", "wait 0.1");
		Assert.False(first);
		Assert.Equal(140, Game.levelManager._levelElements.Count);
		// The destroyed old piece compares false, and the scene holds exactly 140 pieces, so none
		// are left over from before.
		Assert.Equal(140, Host.SceneObjects().Count(g => g.GetComponent<GameLevelElement>()));

		Host.Do("tap F1", "wait 0.1");
		Assert.Equal(0, AudioListener.volume);
		Host.Do("tap F1", "wait 0.1");
		// F1 switches the listener volume between 0 and 1.
		Assert.Equal(1, AudioListener.volume);
	}

	[Fact]
	public void TypingTheNameSetsTheOwnName()
	{
		Run.Boot();
		Host.Do("wait 0.3", "type 0 Alice", "wait 0.1");
		Assert.Equal("Alice", Game.playerManager._ownName);
		Assert.Contains("field 0 \"Alice\"", Host.Out.ToString());
	}

	[Fact]
	public void SetStateRefusesWhatIsNotAGuiState()
	{
		Run.Boot();
		Assert.Throws<UnityException>(() => Game.gui.SetState(typeof(string)));
		Host.Frame();
		// The next frame still prints the loading screen, so the refused call did not change the
		// state.
		Assert.EndsWith("gui: texture \"loading\"\n", Host.Out.ToString());
	}

	/// <summary>A new piece at the origin, after a wall is put where its forward rays reach.</summary>
	static GameLevelElement PieceBefore(Vector3 wallCenter, Vector3 wallSize, LevelElementType type = LevelElementType.Standard)
	{
		Run.Boot();
		Game.levelManager.ClearElements();
		// Destroyed Unity objects go at the end of the frame, so one frame runs before the wall
		// and the new piece are made.
		Host.Frame();
		var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("LevelObstacle") };
		BoxCollider box = wall.AddComponent<BoxCollider>();
		box.center = wallCenter;
		box.size = wallSize;
		Game.levelManager.ServerCreateElement(0, 0, type);
		return Game.levelManager.GetLastElement();
	}

	[Fact]
	public void CrossingsBendAPieceOrTurnItIntoAnAbyss()
	{
		GameLevelElement free = PieceBefore(new Vector3(0, 0, -500), Vector3.one);
		// A wall far behind leaves the way clear, so the piece ends 150 ahead.
		Run.Near(new Vector3(0, 0, 150), free.endPoint.localPosition);

		// Both left rays blocked: the piece turns right and rolls.
		GameLevelElement bent = PieceBefore(new Vector3(-50, 40, 150), new Vector3(20, 100, 10));
		Assert.Equal(LevelElementType.Standard, bent.type);
		Assert.True(bent.endPoint.localPosition.x > 50);
		Assert.InRange(bent.endPoint.localRotation.eulerAngles.y, 79, 81);

		GameLevelElement blocked = PieceBefore(new Vector3(0, 40, 150), new Vector3(200, 100, 10));
		Assert.Equal(LevelElementType.Abyss1, blocked.type);
		// A wall across the whole width turns the piece into an Abyss1 that ends 400 ahead.
		Run.Near(new Vector3(0, 0, 400), blocked.endPoint.localPosition);
	}

	[Fact]
	public void PrefabPiecesEndAtTheirLength()
	{
		// With the way clear, Start and Obstacle2 pieces end at their own lengths, 100 and 200
		// along z.
		Run.Near(new Vector3(0, 0, 100), PieceBefore(new Vector3(0, 0, -500), Vector3.one, LevelElementType.Start).endPoint.localPosition);
		Run.Near(new Vector3(0, 0, 200), PieceBefore(new Vector3(0, 0, -500), Vector3.one, LevelElementType.Obstacle2).endPoint.localPosition);
	}
}
