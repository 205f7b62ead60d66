/*
 * Main menu showing the title, any web message and an editable own name. Host game starts a server
 * under that name and opens the lobby at once, and Join game opens the connect screen.
 */
using UnityEngine;

public class GUIMain : GUIState
{
	public override void Draw()
	{
		GameGUI.BeginCenterGUI();
		GUILayout.Label(Game.gui.titleTexture);

		if (!string.IsNullOrEmpty(Game.gui.webMessage))
			GUILayout.Label(Game.gui.webMessage);

		Game.playerManager._ownName = GUILayout.TextField(Game.playerManager._ownName);

		if (GUILayout.Button("Host game"))
		{
			Game.network.ServerStart(Game.playerManager._ownName);
			Game.gui.SetState<GUILobby>();
		}

		if (GUILayout.Button("Join game"))
			Game.gui.SetState<GUIConnect>();

		GUILayout.Label(Game.gui.infoGameBy.text);
		GUILayout.Label(Game.gui.infoMusicBy.text);
		GUILayout.Label(Game.gui.infoControls.text);
		GUILayout.Label(Game.gui.infoText.text);
		GameGUI.EndCenterGUI();
	}
}
