/*
 * Runs the on-screen interface as a one-state machine: SetState exits the current GUIState,
 * creates a new instance of the requested type by reflection and enters it, and OnGUI draws
 * whichever state is current each frame. Init shows the loading state and starts a coroutine that
 * fetches a web message for the game version. Update handles global keys: Escape toggles the exit
 * state while a game runs, F1 toggles mute, and F2 recreates the start screen when no game runs.
 */
using System;
using System.Collections;
using UnityEngine;

///////////////////////////////////////////////////////////////////////////////
public class GameGUI : GameBehaviour
{
	private GUIState 	_currentState;

	public GUISkin		_skin;
	public Texture		titleTexture;
	public Texture		loadingTexture;
	public TextAsset	infoGameBy;
	public TextAsset	infoMusicBy;
	public TextAsset	infoControls;
	public TextAsset	infoText;
	public string		webMessageUrl;
	public string		webMessage;

	private bool _mute;

	//------------------------------------------------------------------------
	public override void Init()
	{
		base.Init();
		SetState<GUILoading>();
		StartCoroutine("GetInfos");
	}

	//------------------------------------------------------------------------
	IEnumerator GetInfos()
	{
		// The version is URL-escaped so it stays a valid query value; on a failed request the
		// message is set to empty.
		string url = Game.gui.webMessageUrl + "?version=" + WWW.EscapeURL(Game.info._gameVersion);
		WWW loader = new WWW(url);
		yield return loader;

		if(loader.error != null) 	webMessage = string.Empty;
		else						webMessage = loader.text;
	}

	//------------------------------------------------------------------------
	void OnGUI()
	{
		GUI.skin = _skin;
		if (_currentState != null)
		{
			_currentState.Draw();
		}
	}

	//------------------------------------------------------------------------
	public void SetState<T>()
	{
		SetState(typeof(T));
	}

	//------------------------------------------------------------------------
	public void SetState(Type type)
	{
		// A null type is allowed and means no state; any other type must derive from GUIState.
		// Activator.CreateInstance needs the state to have a public parameterless constructor.
		if (type != null && !type.IsSubclassOf(typeof(GUIState)))
		{
			throw new UnityException("Gui state must be a subclass of GUIState");
		}

		if (_currentState != null)
		{
			_currentState.Exit();
		}

		if (type != null)
		{
			_currentState = Activator.CreateInstance(type) as GUIState;
		}
		else
		{
			_currentState = null;
		}

		if (_currentState != null)
		{
			_currentState.Enter();
		}
	}

	//------------------------------------------------------------------------
	public void Clear()
	{
		SetState(null);
	}

	//------------------------------------------------------------------------
	public static void BeginCenterGUI()
	{
		// Flexible space on both sides of a full-screen horizontal and vertical group centres
		// whatever is drawn between this and EndCenterGUI, which must close the groups in reverse
		// order.
		GUILayout.BeginArea(new Rect(0, 0, Screen.width, Screen.height));
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical();
		GUILayout.FlexibleSpace();
	}

	//------------------------------------------------------------------------
	public static void EndCenterGUI()
	{
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.EndArea();
	}

	//------------------------------------------------------------------------
	void Update()
	{
		if(Input.GetKeyDown(KeyCode.Escape) && Game.logic._gameRunning == true)
		{
			if(Game.gui._currentState is GUIExit)
			{
				Game.gui.Clear();
			}
			else
			{
				Game.gui.SetState<GUIExit>();
			}
		}	 

		if(Input.GetKeyDown("f1"))
		{
			_mute = !_mute;
			AudioListener.volume = _mute ? 0 : 1;
		}

		if(Input.GetKeyDown("f2") && Game.logic._gameRunning == false)
		{
			Game.levelManager.CreateStartScreen();
		}
	}
}
