/*
 * Loads scenes together on all peers and makes the server wait for clients before starting.
 * ServerLoadLevel clears old buffered RPCs and broadcasts RPCLoadLevel with a new level prefix.
 * Each peer pauses networking, sets the prefix and loads the scene. When scene 1 is loaded,
 * networking resumes and the track is cleared. The server then repeatedly pings the clients until
 * each has answered once, and only then builds the start track and starts the game.
 */
using System;
using UnityEngine;
using System.Collections;

public class GameLoader : GameBehaviour
{
    public int  lastLevelPrefix;
    /// <summary>
    /// Count of RPCClientReady replies received on the server.
    /// </summary>
    private int _clientsReady     = 0;
    /// <summary>
    /// Makes each client answer the server's repeated ready pings only once.
    /// </summary>
    private bool clientReadySent  = false;
    public bool _levelLoaded      = false;

    public override void Init()
    {
        base.Init();
    }
    
    public void ServerLoadLevel()
    {
        MasterServer.UnregisterHost();
        // Drops buffered RPCs of groups 0 and 1 so joiners do not replay calls from the previous
        // level.
        Network.RemoveRPCsInGroup(0);
        Network.RemoveRPCsInGroup(1);
        _clientsReady = 0;
        // The prefix goes up by one so Unity networking discards messages tagged with the old
        // level's prefix.
        networkView.RPC("RPCLoadLevel", RPCMode.AllBuffered, "Level", lastLevelPrefix + 1);
    }
    
    public void ResetGame()
    {
        Game.network.ServerShutdown();
        Game.Kill();
        
        LoadLevel("Main");
    }
    
    [RPC]
    private void RPCLoadLevel(String _inLevel, int _inLastLevelPrefix)
    {
        lastLevelPrefix = _inLastLevelPrefix;
        
        // Sending on group 0 and the incoming queue stay paused until OnLevelWasLoaded, so no RPCs
        // reach objects while the scene is swapping.
        Network.SetSendingEnabled(0,false);
        Network.isMessageQueueRunning = false;
        Network.SetLevelPrefix(lastLevelPrefix);
        
        LoadLevel(_inLevel);
    }
    
    private void LoadLevel(string level)
    {
        // we arrive here by RPC and after restart
        // we dont get the message of loading...
        Game.gui.SetState<GUILoading>();
        
        // get into game, now load map
        Application.LoadLevel(level);
        
        print("Loading Level "+ level);
        // Application.LoadLevel finishes on a later frame, so the flag stays false until
        // OnLevelWasLoaded sets it.
        _levelLoaded = false;
    }
    
    void OnLevelWasLoaded(int level)
    {
        _levelLoaded = true;
        
        print("Level "+ level + " loaded");
        
        // Only scene index 1 resumes networking and starts the server handshake.
        if (level == 1) 
        {
            // enable network communication
            Network.isMessageQueueRunning = true; 
            Network.SetSendingEnabled(0, true); 
            
            Game.sound.PlayMusic();
            Game.levelManager.ClearElements();
            
            if (Network.isServer)
                StartCoroutine(WaitForClients());
        }
    }
    
    /// <summary>
    /// Pings every 0.5 s until the ready count reaches the number of connections. With no clients
    /// connected, the loop is skipped and the start runs at once.
    /// </summary>
    IEnumerator WaitForClients()
    {
        // Wait for all clients to be completely ready
        while (this._clientsReady < Network.connections.Length) 
        {
            networkView.RPC("RPCServerReady", RPCMode.OthersBuffered);
            yield return new WaitForSeconds(0.5f);
        }
      
        if (Network.isServer)
            Game.levelManager.ServerCreateStart();
        
        Game.logic.ServerStartGame();
    }
    
    [RPC]
    private void RPCServerReady()
    {
        // Later pings are ignored so each client raises the server's count exactly once.
        if (!this.clientReadySent)
            networkView.RPC ("RPCClientReady", RPCMode.Server);
        
        this.clientReadySent = true;
    }
    
    [RPC]
    private void RPCClientReady()
    {
        _clientsReady++;
    }
}
