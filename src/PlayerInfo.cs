using UnityEngine;

/// <summary>
/// What every peer knows of one connection: its name, its car's id, its score and its colour.
/// </summary>
public class PlayerInfo
{
	public NetworkPlayer	player;
	public string			name;
	public int				id;
	public int				score;
	public Color			color;
}
