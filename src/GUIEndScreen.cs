using UnityEngine;

public class GUIEndScreen : GUIState
{
	public override void Draw()
	{
		GameGUI.BeginCenterGUI();
		// PlayerGraphics keeps the list sorted by score with PlayerInfoComparer.
		foreach (PlayerInfo info in Game.playerManager._playerInfos)
			GUILayout.Label(info.name + ": " + info.score);

		if (GUILayout.Button("Back to menu"))
			Game.loader.ResetGame();
		GameGUI.EndCenterGUI();
	}
}
