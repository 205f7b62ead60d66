/*
 * Runs the race from start to end. The server makes every peer spawn its own player, waits until
 * all the players exist, then broadcasts the start with the checkpoint target. Each peer switches
 * to the game GUI and runs a countdown that lights four signal lights and then sets _raceStarted.
 * Hints follow until the player has accelerated and floated. EndGame ends the race and shows the
 * end screen.
 */
using UnityEngine;
using System.Collections;

public class GameLogic : GameBehaviour
{
    public bool _raceStarted    = false;
    public bool _gameRunning    = false;
    private Gui _gui;
    
    /// <summary>
    /// Score a player needs to win. The server's value is sent to every peer in RPCClientStartGame.
    /// </summary>
    public int _maxCheckpoints  = 5;
    
    private Color waitColor     = new Color(0.7f,0.2f,0.2f);
    private Color okColor       = new Color(0.6f,1f,0.6f);
    
    public void ServerStartGame()
    {
        StartCoroutine(CreatePlayersAndStart());
    }
    
    /// <summary>
    /// Polls every 0.1 s until there is one player per connection plus the server's own, then
    /// starts everyone with the buffered RPC.
    /// </summary>
    IEnumerator CreatePlayersAndStart()
    {
        // create own player
        Game.playerManager.AddOwnPlayer();
        
        while (Game.playerManager._players.Count != Network.connections.Length+1) yield return new WaitForSeconds(0.1f);
        networkView.RPC("RPCClientStartGame", RPCMode.AllBuffered, _maxCheckpoints);
    }
    
    [RPC]
    public void RPCClientStartGame(int checkpoints)
    {          
        this._maxCheckpoints = checkpoints;
        
        Game.gui.SetState<GUIGame>();
        
        _gameRunning = true;
        StartCoroutine(WaitAndCountdown());
    }
    
    IEnumerator WaitAndCountdown()
    {
        // tell graphics who the enemies are for cloning
        foreach (Player p in Game.playerManager._players)
        {
            p._graphics.SetEnemies();
            
            if (Network.isServer) p.ServerSetId(); // something is fucked about player ids.
                                                   // this is a workaround
        }
        
        // Length of each countdown step. There are seven waits, so the start takes 7 s, or none in
        // an editor quick start.
        float _countdown = 1;
        
        if (Game.info._quickStartServer && Application.isEditor)
            _countdown = 0;
        
        GameObject[] _signalLights = new GameObject[4];
        // Looks up the lights by the names Light01 to Light04.
        for (int i = 0; i < 4; i++) _signalLights[i] = GameObject.Find("Light0"+(i+1));
        
        _gui = FindObjectOfType(typeof(Gui)) as Gui;
        
        yield return new WaitForSeconds(_countdown);
        
        // clear infotext
        _gui.infoText.text = string.Empty;
        
        yield return new WaitForSeconds(_countdown);
        yield return new WaitForSeconds(_countdown);
        
        // The beep plays only where this network view is owned.
        if (networkView.isMine) Game.sound.PlaySignalLight(0.5f);
        _signalLights[0].renderer.material.color = waitColor;
        
        yield return new WaitForSeconds(_countdown);
        
        if (networkView.isMine) Game.sound.PlaySignalLight(0.5f);
        _gui.infoText.text = "3";
        _signalLights[1].renderer.material.color = waitColor;
        yield return new WaitForSeconds(_countdown);
        
        if (networkView.isMine) Game.sound.PlaySignalLight(0.5f);
        _gui.infoText.text = "2";
        _signalLights[2].renderer.material.color = waitColor;
        yield return new WaitForSeconds(_countdown);
        
        _signalLights[3].renderer.material.color = waitColor;
        _gui.infoText.text = "1";
        if (networkView.isMine) Game.sound.PlaySignalLight(0.5f);
        yield return new WaitForSeconds(_countdown);
        
        for (int i = 0; i < 4; i++) _signalLights[i].renderer.material.color = okColor;
        
        _gui.infoText.text = string.Empty;
        
        // all clients are here, server can start
        if (networkView.isMine) Game.sound.PlaySignalLight(0.7f);
        // Set only after all four lights turn green, so racing is allowed only once the countdown
        // is done.
        _raceStarted = true;
        
        StartCoroutine(ShowInfo());
    }
    
    /// <summary>
    /// Waits 5 s, then repeats each hint every 0.1 s until it is done: speed must reach 20, then
    /// the status must leave Car.
    /// </summary>
    IEnumerator ShowInfo()
    {
        // wait 5 secs
        yield return new WaitForSeconds(5);
        
        // wait until first gas pressed
        while (_gui.player._physics._speed < 20)
        {
            _gui.infoText.text = "Press the 'A' Key to accelerate";
            yield return new WaitForSeconds(0.1f);
        }
        
        yield return new WaitForSeconds(1);
        
        // wait until pressed flying mode
        while (_gui.player._status == PlayerStatus.Car)
        {
            _gui.infoText.text = "Press and hold the 'Space' Key to float";
            yield return new WaitForSeconds(0.1f);
        }
        
        yield return new WaitForSeconds(1);
        
        _gui.infoText.text = string.Empty;
    }
    
    public void EndGame()
    {
        // destroy GUI
        GameObject guiObj = GameObject.Find("PlayerGuiPrefab(Clone)");
        Destroy(guiObj);
        
        // enable demo cameras
        foreach (Player p in Game.playerManager._players)
            if (p._camera)
            {
                p._camera.SetStatus(PlayerStatus.GameOver);
                // The player's status and its camera both switch to GameOver.
                p._status = PlayerStatus.GameOver;
            }
        
        _raceStarted = false;
        
        Game.gui.SetState<GUIEndScreen>();
        
        // Stops the countdown and hint coroutines if they are still running when the game ends
        // early.
        StopAllCoroutines();
    }
}
