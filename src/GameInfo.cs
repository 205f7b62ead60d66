/*
 * Holds game settings: name, version string and a hidden quick-start flag.
 */
using UnityEngine;

//---------------------------------------------------
public class GameInfo : GameBehaviour {
	[HideInInspector]
	public bool		_quickStartServer;
	public string 	_gameName 		= "krautscape";
	public string 	_gameVersion	= "0";
}
