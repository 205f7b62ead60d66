/*
 * Tests NAT reachability, hosts and joins games, and handles connects and disconnects. Init starts
 * a loop that calls Network.TestConnection every 0.1 s until a result is final, setting useNat on
 * the way, then opens the main menu. ServerStart opens a server with the useNat value found by the
 * test and registers it with the master server. A joining client sends its version, and the server
 * tells clients with a different version to disconnect. Disconnect callbacks update connectionInfo
 * and clear player infos.
 */
using UnityEngine;
using System.Collections;

public class GameNetwork : GameBehaviour
{
    /// <summary>
    /// Deadline for the NAT punchthrough probe started when the public port is blocked.
    /// </summary>
    private float timer      = 0.0f;
    private int   lastLevelPrefix;
    
    public int serverPort   = 25000;
    public bool doneTesting = false;
    /// <summary>
    /// True while a NAT punchthrough probe is running for a blocked public port.
    /// </summary>
    private bool probingPublicIP = false;
    
    public string _ownId    = string.Empty;
    
    private int _maxPlayers = 4;
    
    public string connectionInfo = string.Empty;
    
    /// <summary>
    /// Filled in by the connection test and passed to Network.InitializeServer.
    /// </summary>
    private bool useNat = false;
    
    /// <summary>
    /// Starts at -1, outside the enum's named values, until the first test result arrives.
    /// </summary>
    ConnectionTesterStatus connectionTestResult = (ConnectionTesterStatus)(-1);
    string  testStatus = string.Empty;
    string  testMessage = string.Empty;
    string  shouldEnableNatMessage = string.Empty;
    
    public override void Init()
    {
        base.Init();
        // This view's buffered RPCs go in group 1, which ServerLoadLevel clears along with group
        // 0.
        networkView.group = 1;
        
        StartCoroutine(TestConnectionLoop());
    }

    IEnumerator TestConnectionLoop()
    {
        while (!doneTesting)
        {
            TestConnection();
            yield return new WaitForSeconds(0.1f);
        }
        
        print(testStatus);
        print(testMessage);
        if (shouldEnableNatMessage != string.Empty) print(shouldEnableNatMessage);
        
        // The main menu is skipped for an editor quick start.
        if (!(Game.info._quickStartServer && Application.isEditor))
            Game.gui.SetState<GUIMain>();
    }
    
    public void ServerStart(string _serverName)
    {
        Game.playerManager.ClearPlayerInfos();
        
        if (Network.peerType == NetworkPeerType.Disconnected)
        {
            // The host takes one slot, so 4 players means 3 incoming connections.
            Network.InitializeServer(_maxPlayers-1, this.serverPort, useNat);   
            MasterServer.dedicatedServer = false;
            MasterServer.RegisterHost(Game.info._gameName, _serverName, Game.info._gameVersion);
            
            Game.playerManager.AddOwnPlayerInfo();
        }
    }
    
    public void ServerShutdown()
    {
        MasterServer.UnregisterHost();
        Network.Disconnect();
        
        Game.playerManager.ClearPlayerInfos();
    }

    void OnPlayerDisconnected(NetworkPlayer player)
    {
        // Removes the player's buffered group-0 RPCs before its info and its network-instantiated
        // objects.
        Network.RemoveRPCs(player, 0);
        
        Game.playerManager.RemovePlayerInfo(player);
        
        Network.DestroyPlayerObjects(player);
    }
    
    void OnPlayerConnected(NetworkPlayer player)
    {
    }
    
    [RPC]
    void ServerSendVersion(string clientVersion, NetworkPlayer player)
    {
        // On a version mismatch the server sends ClientRefuseConnection to that player only, and
        // the client then disconnects itself.
        if (clientVersion != Game.info._gameVersion)
            networkView.RPC ("ClientRefuseConnection", player);
    }
    
    [RPC]
    void ClientRefuseConnection()
    {
        ClientDisconnect();
    }
    
    public void ClientConnect(string _inIp, int _inServerPort, string _inName)
    {
        if (Network.peerType == NetworkPeerType.Disconnected)
        {
            Network.Connect(_inIp, _inServerPort);
            connectionInfo = "Connecting...";
        }
    }
    
    public void ClientDisconnect()
    {
        Network.Disconnect();
    }
    
    void OnConnectedToServer()
    {
        connectionInfo = "Connected to server...";
        // Sends its own NetworkPlayer along with the version so the server knows who to refuse.
        networkView.RPC("ServerSendVersion", RPCMode.Server, Game.info._gameVersion, Network.player);
        
        Game.gui.SetState<GUILobby>();
        
        Game.playerManager.ClearPlayerInfos();
        Game.playerManager.AddOwnPlayerInfo();
    }
    
    void OnFailedToConnect(NetworkConnectionError error)
    {
        connectionInfo = "Could not connect to server...";
        print("Could not connect to server: "+error);
    }
    
    void OnDisconnectedFromServer(NetworkDisconnection info)
    {
        if (info == NetworkDisconnection.Disconnected)
            connectionInfo = "Disconnected from server...";
            
        if (info == NetworkDisconnection.LostConnection)
            connectionInfo = "Lost connection to server...";
        
        // The connect screen comes back only if no game is running.
        if (!Game.logic._gameRunning) 
           Game.gui.SetState<GUIConnect>();
           
        Game.playerManager.ClearPlayerInfos();
    }

    private void TestConnection()
    {
        // Start/Poll the connection test, report the results in a label and react to the results accordingly
        connectionTestResult = Network.TestConnection();
        // Undetermined and unknown results leave doneTesting unchanged, so the loop polls again.
        // Every other result apart from a blocked port ends testing.
        switch (connectionTestResult) {
            case ConnectionTesterStatus.Error: 
                testMessage = "Problem determining NAT capabilities";
                doneTesting = true;
                break;
                
            case ConnectionTesterStatus.Undetermined: 
                testMessage = "Undetermined NAT capabilities";
                doneTesting = false;
                break;
                
            case ConnectionTesterStatus.PublicIPIsConnectable:
                testMessage = "Directly connectable public IP address.";
                useNat = false;
                doneTesting = true;
                break;
                
            // This case is a bit special as we now need to check if we can 
            // circumvent the blocking by using NAT punchthrough
            case ConnectionTesterStatus.PublicIPPortBlocked:
                testMessage = "Non-connectble public IP address (port "+serverPort+" blocked), running a server is impossible.";
                useNat = false;
                // If no NAT punchthrough test has been performed on this public IP, force a test
                if (!probingPublicIP) {
                    // The first blocked result starts a NAT test and a 10 s deadline. For example,
                    // first seen at 3.0 s gives a deadline of 13.0 s, and later polls keep waiting
                    // until then.
                    connectionTestResult = Network.TestConnectionNAT();
                    probingPublicIP = true;
                    testStatus = "Testing if blocked public IP can be circumvented";
                    timer = Time.time + 10; 
                } 
                // NAT punchthrough test was performed but we still get blocked
                else if (Time.time > timer) {
                    // The deadline has passed and the port is still blocked, so testing ends with
                    // NAT punchthrough turned on.
                    probingPublicIP = false;    // reset
                    useNat = true;
                    doneTesting = true;
                }
                break;
                
            case ConnectionTesterStatus.PublicIPNoServerStarted:
                testMessage = "Public IP address but server not initialized, it must be started to check server accessibility. Restart connection test when ready.";
                doneTesting = true;
                break;
                
            case ConnectionTesterStatus.LimitedNATPunchthroughPortRestricted:    
                testMessage = "Limited NAT punchthrough capabilities. Cannot connect to all types of NAT servers. Running a server is ill advised as not everyone can connect.";
                useNat = true;
                doneTesting = true;
                break;
                
            case ConnectionTesterStatus.LimitedNATPunchthroughSymmetric:
                testMessage = "Limited NAT punchthrough capabilities. Cannot connect to all types of NAT servers. Running a server is ill advised as not everyone can connect.";
                useNat = true;
                doneTesting = true;
                break;
                
            case ConnectionTesterStatus.NATpunchthroughAddressRestricted:            
                testMessage = "NAT punchthrough capable. Can connect to all servers and receive connections from all clients. Enabling NAT punchthrough functionality.";
                useNat = true;
                doneTesting = true;
                break;
                
            case ConnectionTesterStatus.NATpunchthroughFullCone:
                testMessage = "NAT punchthrough capable. Can connect to all servers and receive connections from all clients. Enabling NAT punchthrough functionality.";
                useNat = true;
                doneTesting = true;
                break;
                
            // Does not set doneTesting, so testing continues.
            default: 
                testMessage = "Error in test routine, got " + connectionTestResult;
                break;
        }
        
        // The summary message is set only on the poll that ends testing.
        if (doneTesting) {
            if (useNat) 
                shouldEnableNatMessage = "When starting a server the NAT punchthrough feature should be enabled (useNat parameter)"; 
            else
                shouldEnableNatMessage = "NAT punchthrough not needed";
            
            testStatus = "Done testing";
        }            
    }
}
