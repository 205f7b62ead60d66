/*
 * Keeps the spawned Player objects and one PlayerInfo record per network player, holding name,
 * score and id. Ranking and the leader come from each controller's _position. Spawning, adding and
 * removing infos, and scoring all go through buffered RPCs so peers agree. A player wins when its
 * score reaches the checkpoint target, which ends the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GamePlayerManager : GameBehaviour
{  
    public GameObject _playerPrefab;
    
    public List<Player> _players = new List<Player>();
    /// <summary>
    /// Per-connection records, reached by NetworkPlayer or by id. A lookup by NetworkPlayer also
    /// creates a missing record.
    /// </summary>
    public List<PlayerInfo> _playerInfos = new List<PlayerInfo>();
    public Color[] _colors;
    
    private Transform _container;
    
    public string _ownName = "Player";
    
    public override void Init()
    {
        base.Init();
        
        _colors = new Color[]
        {
            ConvertColorRGB(210, 19, 13),
            ConvertColorRGB(14, 116, 39),
            ConvertColorRGB(13, 98, 93),
            ConvertColorRGB(255, 232, 25)
        };
    }
    
    private Color ConvertColorRGB(int r, int g, int b)
    {
        // 0.003921569 is about 1/255, so 0..255 maps to 0..1. For example, 255 gives 1.0 and 13
        // gives about 0.051.
        return new Color(0.003921569f * r, 0.003921569f * g, 0.003921569f * b, 1.0f);
    }
    
    /// <summary>
    /// Sorts positions ascending and ranks from the end. With positions 5, 9 and 2 the sorted list
    /// is [2,5,9], so the player at 9 gets 3-2=1 and the one at 2 gets 3. Tied players share the
    /// rank of the first match.
    /// </summary>
    public int GetPlayerPosition(Player _inPlayer)
    {
        float[] positions = new float[_players.Count];
        
        for (int i = 0; i < _players.Count; i++) 
            positions[i] = _players[i]._controller._position;
        
        Array.Sort(positions);
        
        return _players.Count-Array.IndexOf(positions, _inPlayer._controller._position);
    }
    
    /// <summary>
    /// Returns the first listed player holding the highest position, or null when there are no
    /// players.
    /// </summary>
    public Player GetLeader()
    {
        float[] positions = new float[_players.Count];
    
        for (int i = 0; i < _players.Count; i++) positions[i] = _players[i]._controller._position;
        
        Array.Sort(positions);
        
        for (int i = 0; i < _players.Count; i++)
        {
            if (_players[i]._controller._position == positions[positions.Length-1]) 
                return _players[i];
        }
        
        return null;
    }
    
    public Player GetPlayer(int id)
    {
        return _players[id];
    }
    
    public void SetStartPos(Player _inPlayer)
    {
        // The owner's id as text picks a side offset of ±25 or ±50. Any other id keeps x at 0.
        // Every start is raised 1 and pushed 10 forward from the level's start point.
        string id = _inPlayer.networkView.owner.ToString();
        Vector3 off = new Vector3(0,1,10);
        
        if (id == "0") off.x = -25;
        if (id == "1") off.x = 25;
        if (id == "2") off.x = -50;
        if (id == "3") off.x = 50;
        
        _inPlayer.transform.position = Game.levelManager.GetStartPos()+off;
    }

    public void AddOwnPlayer()
    {
        networkView.RPC("RPCAddOwnPlayer", RPCMode.AllBuffered);
    }
    
    [RPC]
    private void RPCAddOwnPlayer()
    {
        // Runs on every peer, so each one network-instantiates its own player in group 0.
        Network.Instantiate(_playerPrefab, Vector3.zero, transform.rotation, 0);
    }
    
    /// <summary>
    /// Looks up a record or adds a new one, so it never returns null.
    /// </summary>
    public PlayerInfo GetPlayerInfo(NetworkPlayer player)
    {
        foreach (PlayerInfo pInfo in _playerInfos) if (pInfo.player == player) return pInfo;
        
        PlayerInfo newInfo = new PlayerInfo();
        newInfo.player = player;
        _playerInfos.Add(newInfo);
        
        return newInfo;
    }
    
    public PlayerInfo GetPlayerInfoById(int id)
    {
        // Returns null when no record has that id.
        foreach (PlayerInfo pInfo in _playerInfos) if (pInfo.id == id) return pInfo;
        return null;
    }
    
    public void RemovePlayerInfo(NetworkPlayer player)
    {
        networkView.RPC("RPCRemovePlayerInfo", RPCMode.AllBuffered, player);
    }
    
    [RPC]
    private void RPCRemovePlayerInfo(NetworkPlayer player)
    {
        // If no record exists, GetPlayerInfo adds one and this removes it again, leaving the list
        // unchanged.
        _playerInfos.Remove(GetPlayerInfo(player));
    }   
    
    public string[] GetPlayerNames()
    {
        string[] names = new string[_playerInfos.Count];
        for (int i = 0; i < _playerInfos.Count; i++) names[i] = _playerInfos[i].name;
        return names;
    }
    
    public void ClearPlayerInfos()
    {
        _playerInfos.Clear();
    }
    
    public void AddOwnPlayerInfo()
    {
        networkView.RPC("RPCAddPlayerInfo", RPCMode.AllBuffered, Network.player, _ownName);
    }
    
    /// <summary>
    /// The point goes to the current leader, and only the owner of this view broadcasts it.
    /// </summary>
    public void AddScore()
    {
        // check who made the checkpoint
        int id = GetLeader().id;

        if (networkView.isMine)
            networkView.RPC("RPCAddScore", RPCMode.AllBuffered, id);
    }
    
    [RPC]
    private void RPCAddScore(int id)
    {
        // The win check compares for equality with _maxCheckpoints, so EndGame fires on the call
        // that reaches it exactly.
        StartCoroutine(ShowInfoCoroutine(GetPlayerInfoById(id).name+" scored!", 4f));

        GetPlayerInfoById(id).score++;
        
        // victory
        if (GetPlayerInfoById(id).score == Game.logic._maxCheckpoints) 
            Game.logic.EndGame();
        
        Game.sound.checkpoint.Play();
    }

    [RPC]
    private void RPCAddPlayerInfo(NetworkPlayer player, String _inName)
    {
        GetPlayerInfo(player).name = _inName;
    }
    
    /// <summary>
    /// Waits 0.1 s, then until the info text is empty, shows the message for dur seconds and clears
    /// it. Nothing happens if InfoText does not exist.
    /// </summary>
    IEnumerator ShowInfoCoroutine(string txt, float dur)
    {
        // wait until infotext is free to use
        yield return new WaitForSeconds(0.1f);
        
        GameObject infoTextObj = GameObject.Find("InfoText");
        if (infoTextObj)
        {
            GUIText infoText = infoTextObj.GetComponent<GUIText> ();
            while (infoText.text != string.Empty) yield return new WaitForSeconds(0.1f);
            
            infoText.text = txt;
            
            yield return new WaitForSeconds(dur);
            infoText.text = string.Empty;
        }
    }
}
