/*
 * Lists the player's three modes: Car, Kyte and GameOver, numbered 0 to 2.
 */
using UnityEngine;

public enum PlayerStatus
{
	Car = 0,
	Kyte = 1,
	GameOver = 2
}
