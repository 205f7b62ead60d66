/*
 * Boots the game and keeps it alive across scene loads. On Awake it stores itself for Kill, finds
 * one instance of each manager component and publishes it through the static fields, then calls
 * their Init methods in a fixed order. In the editor, when GameInfo's quick-start flag is set, it
 * also starts a server and loads a level at once.
 */
using UnityEngine;

//////////////////////////////////////////////////////////////////////////////
[DisallowMultipleComponent]
public class Game : MonoBehaviour
{
	public static GameInfo			info;
	public static GamePlayerManager	playerManager;
	public static GameLogic			logic;
	public static GameNetwork		network;
	public static GameInput			input;
	public static GameSound			sound;
	public static GameTime			time;
	public static GameLevelManager	levelManager;
	public static GameGUI			gui;
	public static GameLoader		loader;

	private static Game game;

	//------------------------------------------------------------------------
	// INITIALIZATION
	//------------------------------------------------------------------------
	void Awake()		
	{
		// dont destroy game on load
		DontDestroyOnLoad(gameObject);
		// Kill destroys the object held here, so Kill needs Awake to have run first.
		game = this;

		// solid booting sequence
		info			= 	FindObjectOfType(typeof(GameInfo)) 			as GameInfo;
		playerManager	=	FindObjectOfType(typeof(GamePlayerManager))	as GamePlayerManager;
		logic			=	FindObjectOfType(typeof(GameLogic))			as GameLogic;
		network			=	FindObjectOfType(typeof(GameNetwork))		as GameNetwork;
		input			=	FindObjectOfType(typeof(GameInput))			as GameInput;
		sound			=	FindObjectOfType(typeof(GameSound))			as GameSound;
		time			= 	FindObjectOfType(typeof(GameTime))			as GameTime;
		levelManager	=	FindObjectOfType(typeof(GameLevelManager))	as GameLevelManager;
		gui				=	FindObjectOfType(typeof(GameGUI))			as GameGUI;
		loader			=	FindObjectOfType(typeof(GameLoader))		as GameLoader;

		// initializing components
		sound.Init();
		logic.Init();
		levelManager.Init();
		playerManager.Init();
		network.Init();
		input.Init();
		time.Init();
		loader.Init();	
		gui.Init();

		// This runs after every Init above, since it drives the network and loader components.
		if(info._quickStartServer == true && Application.isEditor == true)
		{
			network.ServerStart("Tester");
			loader.ServerLoadLevel();
		}
	}

	public static void Kill()
	{
		Destroy(game.gameObject);
	}
}
