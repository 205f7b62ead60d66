/*
 * Connect sends the typed address, the server port and the own name to ClientConnect. The
 * connection info shows below it, and Back returns to the main menu.
 */
using UnityEngine;

public class GUIConnect : GUIState
{
	private string _address = string.Empty;

	public override void Draw()
	{
		GameGUI.BeginCenterGUI();
		_address = GUILayout.TextField(_address);

		if (GUILayout.Button("Connect"))
			Game.network.ClientConnect(_address, Game.network.serverPort, Game.playerManager._ownName);

		GUILayout.Label(Game.network.connectionInfo);

		if (GUILayout.Button("Back"))
			Game.gui.SetState<GUIMain>();
		GameGUI.EndCenterGUI();
	}
}
