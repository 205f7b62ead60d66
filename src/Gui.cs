using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The race HUD on the gui prefab; PlayerGraphics fills it from the own car every frame.
/// </summary>
public class Gui : MonoBehaviour
{
	public GUIText		infoText;
	public GUIText		positionText;
	public GUIText		scoreText;
	public GUIText		speedText;
	public GUIText		gearText;
	public GUIText		rpmText;
	public GUIText		energyText;
	public GUIText		energyValueText;
	public GUITexture	rpmTexture;
	public GUITexture	energyTexture;

	/// <summary>
	/// One name label per player, cloned from enemyPlayerPrefab by PlayerGraphics.AddPlayer.
	/// </summary>
	public List<GUIText> enemyPlayers = new List<GUIText>();
	public GameObject	enemyPlayerPrefab;

	public Player		player;

	public void SetPlayer(Player _inPlayer)
	{
		player = _inPlayer;
	}
}
