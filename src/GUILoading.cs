/*
 * Shows only the loading texture in the centred layout.
 */
using UnityEngine;

public class GUILoading : GUIState
{
	public override void Draw()
	{
		GameGUI.BeginCenterGUI();
		GUILayout.Label(Game.gui.loadingTexture);
		GameGUI.EndCenterGUI();
	}
}
