/*
 * Yes resets the whole game through the loader, and No clears the menu state.
 */
using UnityEngine;

public class GUIExit : GUIState
{
	public override void Draw()
	{
		GameGUI.BeginCenterGUI();
		GUILayout.Label("Leave the game?");

		if (GUILayout.Button("Yes"))
			Game.loader.ResetGame();

		if (GUILayout.Button("No"))
			Game.gui.Clear();
		GameGUI.EndCenterGUI();
	}
}
