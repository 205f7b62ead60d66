using UnityEngine;

public class GUILobby : GUIState
{
	public override void Draw()
	{
		GameGUI.BeginCenterGUI();
		foreach (string playerName in Game.playerManager.GetPlayerNames())
			GUILayout.Label(playerName);

		// Only the server starts the game; clients wait for its RPCLoadLevel.
		if (Network.isServer && GUILayout.Button("Start game"))
			Game.loader.ServerLoadLevel();

		if (GUILayout.Button("Leave"))
		{
			if (Network.isServer)
			{
				Game.network.ServerShutdown();
				Game.gui.SetState<GUIMain>();
			}
			else
			{
				// GameNetwork.OnDisconnectedFromServer then shows the connect screen.
				Game.network.ClientDisconnect();
			}
		}
		GameGUI.EndCenterGUI();
	}
}
