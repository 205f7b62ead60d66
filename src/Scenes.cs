/*
 * Builds each scene from plain GameObject calls, with Child, Service and Text giving every part a
 * named child of its own. Prefabs are made first and registered with Host.Prefab, so services and
 * other prefabs can be handed them by reference. BuildMain fills the services on the Game object
 * before adding Game itself, and BuildLevel only places objects.
 */
using System;
using UnityEngine;

/// <summary>
/// Builds, in its plainest form, what the engine would load for each scene: "Main" (index 0)
/// with the persistent Game object, its services and every prefab they read, and "Level"
/// (index 1) with the start camera and the signal lights. Art is a blank placeholder.
/// </summary>
public static class Scenes
{
	//------------------------------------------------------------------------
	// MAIN
	//------------------------------------------------------------------------
	public static void BuildMain()
	{
		// The prefabs come first so the services below can be handed them. Host.Prefab marks each
		// tree as an asset before the build returns, and Host holds every Awake until then, so no
		// component on a prefab gets Awake or joins the scene's messages.
		GameObject playerPrefab = BuildPlayerPrefab();
		Mesh trackShape = BuildTrackShape();

		// Each service sits on its own child, so an RPC reaches only the service that sent it.
		GameObject game = new GameObject("Game");
		Service<GameInfo>(game);

		GamePlayerManager playerManager = Service<GamePlayerManager>(game);
		playerManager.gameObject.AddComponent<NetworkView>();
		playerManager._playerPrefab = playerPrefab;

		Service<GameLogic>(game).gameObject.AddComponent<NetworkView>();
		// GameNetwork moves its view into group 1 in Init.
		Service<GameNetwork>(game).gameObject.AddComponent<NetworkView>();
		Service<GameInput>(game);
		Service<GameTime>(game);
		Service<GameLoader>(game).gameObject.AddComponent<NetworkView>();

		// Each sound gets its own child and AudioSource, so one playing does not cut off another.
		// Only the music is set to loop.
		GameSound sound = Service<GameSound>(game);
		sound.music = Child(sound.gameObject, "Music").AddComponent<Music>();
		sound.music.gameObject.AddComponent<AudioSource>().loop = true;
		sound.trackElement = Child(sound.gameObject, "TrackElementSound").AddComponent<TrackElementSound>();
		sound.trackElement.gameObject.AddComponent<AudioSource>();
		sound.signalLight = Child(sound.gameObject, "SignalLight").AddComponent<AudioSource>();
		sound.checkpoint = Child(sound.gameObject, "Checkpoint").AddComponent<AudioSource>();
		sound.pickup = Child(sound.gameObject, "PickUp").AddComponent<AudioSource>();
		sound.obstacle = Child(sound.gameObject, "Obstacle").AddComponent<AudioSource>();

		GameLevelManager levelManager = Service<GameLevelManager>(game);
		levelManager.gameObject.AddComponent<NetworkView>();
		// One mesh serves as both the road shape and the trigger shape.
		levelManager.trackShape = trackShape;
		levelManager.triggerShape = trackShape;
		levelManager.trackMaterials = new Material[] { new Material(), new Material(), new Material(), new Material() };
		// There are six pieces, each a 100-wide ground box as long as the number given: 100 for
		// the start and two obstacles, 200 for the second obstacle, and 400 for both abysses.
		levelManager.trackPrefabs = new GameObject[]
		{
			TrackPrefab("TrackStart", 100),
			TrackPrefab("TrackObstacle1", 100),
			TrackPrefab("TrackObstacle2", 200),
			TrackPrefab("TrackObstacle3", 100),
			TrackPrefab("TrackAbyss1", 400),
			TrackPrefab("TrackAbyss2", 400),
		};
		levelManager.pickUpPrefab = Host.Prefab(new GameObject("PickUpPrefab"));
		levelManager.goalPrefab = BuildGoalPrefab();
		GameObject endParticles = new GameObject("EndParticlesPrefab");
		endParticles.AddComponent<ParticleEmitter>();
		levelManager.endParticlesPrefab = Host.Prefab(endParticles);

		GameGUI gui = Service<GameGUI>(game);
		gui._skin = new GUISkin();
		gui.titleTexture = new Texture { name = "title" };
		gui.loadingTexture = new Texture { name = "loading" };
		gui.infoGameBy = new TextAsset();
		gui.infoMusicBy = new TextAsset();
		gui.infoControls = new TextAsset();
		gui.infoText = new TextAsset();
		// The message server is a setting: nothing is asked when it is empty.
		gui.webMessageUrl = Environment.GetEnvironmentVariable("WEB_MESSAGE_URL") ?? string.Empty;

		Child(game, "VectorLinePainter").AddComponent<VectorLinePainter>();

		// Added last, so every service is there when Game.Awake looks them up.
		game.AddComponent<Game>();

		// The menu camera is tagged MainCamera and sits 200 up and 300 back from the origin. The
		// player camera prefab carries the same tag.
		GameObject mainCamera = new GameObject("Main Camera");
		mainCamera.tag = "MainCamera";
		mainCamera.AddComponent<Camera>();
		mainCamera.transform.position = new Vector3(0, 200, -300);

		new GameObject("UnityCapture").AddComponent<UnityCapture>();
	}

	//------------------------------------------------------------------------
	// LEVEL
	//------------------------------------------------------------------------
	public static void BuildLevel()
	{
		// The start camera sits 30 up and 60 behind the origin, pitched 15 degrees down.
		GameObject cameraStart = new GameObject("CameraStart");
		cameraStart.transform.position = new Vector3(0, 30, -60);
		cameraStart.transform.rotation = Quaternion.Euler(15, 0, 0);

		// Four lights, Light01 to Light04, stand 18 apart and centred on x = 0: i = 1 gives x =
		// -45 + 18 = -27, and i = 4 gives 27. All of them sit 40 up and 100 ahead.
		for (int i = 1; i <= 4; i++)
		{
			GameObject signalLight = new GameObject("Light0" + i);
			signalLight.transform.position = new Vector3(-45 + i * 18, 40, 100);
			signalLight.AddComponent<MeshRenderer>();
		}

		new GameObject("UnityCapture").AddComponent<UnityCapture>();
	}

	//------------------------------------------------------------------------
	// PREFABS
	//------------------------------------------------------------------------
	static GameObject BuildPlayerPrefab()
	{
		// Every car part must sit on the root, since Player.Start finds each one with
		// GetComponent. The body box is 4 wide, 1.5 high and 8 long.
		GameObject root = new GameObject("PlayerPrefab");
		root.AddComponent<NetworkView>();
		BoxCollider body = root.AddComponent<BoxCollider>();
		body.size = new Vector3(4, 1.5f, 8);
		Player player = root.AddComponent<Player>();
		root.AddComponent<PlayerController>();
		root.AddComponent<PlayerPhysics>();
		root.AddComponent<PlayerWheels>();
		root.AddComponent<PlayerCamera>();
		root.AddComponent<PlayerGraphics>();
		root.AddComponent<PlayerSound>();
		player.takeoffSound = root.AddComponent<AudioSource>();

		Child(root, "LookAt").transform.localPosition = new Vector3(0, 2, 0);
		Child(root, "Arrow").transform.localPosition = new Vector3(0, 6, 0);
		GameObject vehicle = Child(root, "Vehicle");
		vehicle.AddComponent<Animation>().AddClip(new AnimationClip(), "idle");
		player.trailParentR = Child(vehicle, "TrailParentR").transform;
		player.trailParentL = Child(vehicle, "TrailParentL").transform;

		// The right side faces backwards: PlayerWheels places its front wheel at the rear, and
		// PlayerWheel negates its torque.
		GameObject wheels = Child(root, "Wheels");
		GameObject left = Child(wheels, "Left");
		GameObject right = Child(wheels, "Right");
		// Right is turned 180 degrees about Y, so its Front at local z = -3 lands at z = +3 in the
		// car, beside the left front wheel, and its Rear at local +3 lands at -3. Only the two
		// front wheels steer.
		player.wheels = new PlayerWheel[]
		{
			Wheel(left, "Front", 3, WheelPosition.Left, WheelSteerDirection.Normal),
			Wheel(left, "Rear", -3, WheelPosition.Left, WheelSteerDirection.None),
			Wheel(right, "Front", -3, WheelPosition.Right, WheelSteerDirection.Normal),
			Wheel(right, "Rear", 3, WheelPosition.Right, WheelSteerDirection.None),
		};
		// Turning Right after its wheels are placed still moves them, because their positions are
		// local to it.
		right.transform.localRotation = Quaternion.Euler(0, 180, 0);

		GameObject wheel = new GameObject("WheelPrefab");
		GameObject visual = Child(wheel, "WheelVisual");
		Child(visual, "WheelMesh");
		Child(visual, "Dust").AddComponent<ParticleEmitter>();
		Child(wheel, "WheelCollider");
		player.wheelPrefab = Host.Prefab(wheel);

		// The chase camera carries the AudioListener and the MainCamera tag, and the minimap
		// camera has neither.
		GameObject playerCamera = new GameObject("PlayerCameraPrefab");
		playerCamera.tag = "MainCamera";
		playerCamera.AddComponent<Camera>();
		playerCamera.AddComponent<AudioListener>();
		player.cameraPrefab = Host.Prefab(playerCamera);
		GameObject miniMap = new GameObject("MiniMapCameraPrefab");
		miniMap.AddComponent<Camera>();
		player.miniMapPrefab = Host.Prefab(miniMap);

		player.guiPrefab = BuildGuiPrefab();

		GameObject trail = new GameObject("TrailPrefab");
		trail.AddComponent<TrailRenderer>().sharedMaterial = new Material();
		player.trailPrefab = Host.Prefab(trail);

		GameObject motorSound = new GameObject("MotorSoundPrefab");
		MotorSoundController controller = motorSound.AddComponent<MotorSoundController>();
		controller.idleSound = Child(motorSound, "Idle").AddComponent<MotorSound>();
		controller.onSounds = new MotorSound[] { Child(motorSound, "On").AddComponent<MotorSound>() };
		controller.offSounds = new MotorSound[] { Child(motorSound, "Off").AddComponent<MotorSound>() };
		player.motorSoundPrefab = Host.Prefab(motorSound);

		// The root is registered last. The wheel, camera, trail, motor sound and GUI prefabs it
		// points to are separate trees, each registered and found under its own name.
		return Host.Prefab(root);
	}

	static PlayerWheel Wheel(GameObject side, string name, float z, WheelPosition position, WheelSteerDirection steer)
	{
		GameObject wheel = Child(side, name);
		wheel.transform.localPosition = new Vector3(0, 0, z);
		PlayerWheel playerWheel = wheel.AddComponent<PlayerWheel>();
		playerWheel.side = position;
		playerWheel.steerDirection = steer;
		playerWheel.motorOn = true;
		playerWheel.dustOn = true;
		return playerWheel;
	}

	static GameObject BuildGuiPrefab()
	{
		GameObject root = new GameObject("PlayerGuiPrefab");
		Gui gui = root.AddComponent<Gui>();
		gui.infoText = Text(root, "InfoText");
		gui.positionText = Text(root, "PositionText");
		gui.scoreText = Text(root, "ScoreText");
		gui.speedText = Text(root, "SpeedText");
		gui.gearText = Text(root, "GearText");
		gui.rpmText = Text(root, "RpmText");
		gui.energyText = Text(root, "EnergyText");
		gui.energyValueText = Text(root, "EnergyValueText");
		gui.rpmTexture = Child(root, "RpmTexture").AddComponent<GUITexture>();
		gui.energyTexture = Child(root, "EnergyTexture").AddComponent<GUITexture>();

		GameObject enemy = new GameObject("EnemyPlayerPrefab");
		enemy.AddComponent<GUIText>();
		gui.enemyPlayerPrefab = Host.Prefab(enemy);
		return Host.Prefab(root);
	}

	static GameObject BuildGoalPrefab()
	{
		GameObject goal = new GameObject("GoalPrefab");
		goal.AddComponent<NetworkView>();
		goal.AddComponent<Goal>();
		// Tall, so a car flying over the goal still reaches it.
		BoxCollider trigger = goal.AddComponent<BoxCollider>();
		trigger.isTrigger = true;
		// The box is centred on the goal, so a height of 4000 reaches 2000 above it and 2000
		// below. Its width of 100 matches the 100-wide road shape.
		trigger.size = new Vector3(100, 4000, 100);
		return Host.Prefab(goal);
	}

	/// <summary>
	/// A prefab track piece: flat ground as wide as the road and as long as the piece.
	/// </summary>
	static GameObject TrackPrefab(string name, float length)
	{
		GameObject piece = new GameObject(name);
		BoxCollider ground = Child(piece, "Ground").AddComponent<BoxCollider>();
		// For a length of 400, centre z = 200 and size 400 put the ground from z = 0 to 400.
		// Centre y = -0.5 with height 1 puts its top at y = 0, level with the road shape's top.
		ground.center = new Vector3(0, -0.5f, length / 2);
		ground.size = new Vector3(100, 1, length);
		return Host.Prefab(piece);
	}

	/// <summary>
	/// The road's cross-section in the XY plane, swept along Z by MeshExtrusion: 100 wide, its top
	/// at y = 0.
	/// </summary>
	static Mesh BuildTrackShape()
	{
		Mesh shape = new Mesh();
		// Vertex 0 is top-left, 1 top-right, 2 bottom-right and 3 bottom-left.
		shape.vertices = new Vector3[] { new Vector3(-50, 0, 0), new Vector3(50, 0, 0), new Vector3(50, -1, 0), new Vector3(-50, -1, 0) };
		// Two triangles cover the rectangle. Their shared diagonal 0–2 belongs to both, so the
		// outline is only the four sides.
		shape.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
		return shape;
	}

	//------------------------------------------------------------------------
	static T Service<T>(GameObject game) where T : Component
	{
		// The child is named after the type, so Service<GameSound> gives a child named GameSound.
		return Child(game, typeof(T).Name).AddComponent<T>();
	}

	static GameObject Child(GameObject parent, string name)
	{
		GameObject child = new GameObject(name);
		child.transform.parent = parent.transform;
		return child;
	}

	static GUIText Text(GameObject parent, string name)
	{
		return Child(parent, name).AddComponent<GUIText>();
	}
}
