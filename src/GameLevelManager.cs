/*
 * Builds the chain of track elements that forms the level and keeps it the same on every peer. Any
 * peer may call ServerCreateElement, which runs the request on the server (or locally when
 * offline). The server throttles requests, sometimes turns one into an obstacle, works out where
 * it goes from the last element's end point, and broadcasts RPCAddElement. Every peer then builds
 * the element, links it to the previous last element and appends it to _levelElements. Update
 * keeps a preview element at the chain's end and bends it toward the leader's next track angle and
 * slope. Pick-ups and the goal are placed at random through buffered RPCs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GameLevelManager : GameBehaviour
{ 
    public Mesh trackShape;
    public Mesh triggerShape;
    public Material[] trackMaterials;
    public GameObject[] trackPrefabs;
    public GameObject pickUpPrefab;
    public GameObject goalPrefab;
    
    [HideInInspector]
    public Transform _goal;
    
    /// <summary>
    /// Edge data worked out once in Init from the two meshes and kept for the extrusions that build
    /// track and trigger meshes.
    /// </summary>
    public MeshExtrusion.Edge[] precomputedTrackShapeEdges;
    public MeshExtrusion.Edge[] precomputedTriggerShapeEdges;
    
    [HideInInspector]
    public GameLevelElement previewElement;
    
    public GameObject endParticlesPrefab;
    private GameObject endParticles;
    
    /// <summary>
    /// Rises by 0.05 for each added element and passes to the track sound. When it reaches 1 it is
    /// reset and that element becomes an obstacle type.
    /// </summary>
    public float _elementPitch    = 0;
    private float previewAngle    = 0;
    private float previewSlope    = 0;
    private float previewAngleVel = 0;
    private float previewSlopeVel = 0;
    
    /// <summary>
    /// Turns on the 0.15 s throttle in RPCServerCreateElement only after the start sequence, so the
    /// start elements are never dropped.
    /// </summary>
    private bool startElementsCreated = false;
    
    /// <summary>
    /// Network.time of the last accepted element request, read by the throttle.
    /// </summary>
    private double lastElementTime = 0;
    
    /// <summary>
    /// Minimum world y of all elements since the last ClearElements. It starts at MaxValue so the
    /// first element always sets it.
    /// </summary>
    [HideInInspector]
    public float _lowestElementY = float.MaxValue;
    
    /// <summary>
    /// Ordered chain of elements. Each new one is initialised with the current last entry, so list
    /// order is track order.
    /// </summary>
    [HideInInspector]
    public List<GameLevelElement> _levelElements = new List<GameLevelElement>();
    public int _pickUpCount = 20;

    /// <summary>
    /// Edges must exist before any element is built, so they are computed before CreateStartScreen.
    /// </summary>
    public override void Init()
    {
        base.Init();

        // Store the shape for later mesh extrusion/building up road meshes        
        precomputedTrackShapeEdges = MeshExtrusion.BuildManifoldEdges(trackShape);
        precomputedTriggerShapeEdges = MeshExtrusion.BuildManifoldEdges(triggerShape);
        
        CreateStartScreen();
    }
    
    /// <summary>
    /// The enum value minus one is the array index, so type 1 maps to trackPrefabs[0].
    /// </summary>
    public GameObject GetTrackPrefab(LevelElementType type)
    {
        return trackPrefabs[(int)type-1];
    }
    
    public void CreateStartScreen()
    {
        ClearElements();
        
        // Fills the start screen with 140 standard elements. The int overload of Random.Range
        // excludes the maximum, so angles fall in -100..99 and slopes in -30..29.
        for (int i = 0; i < 140; i++)
        {
            ServerCreateElement(
                UnityEngine.Random.Range(-100,100),
                UnityEngine.Random.Range(-30,30),
                LevelElementType.Standard);
        }
    }
    
    public void ClearElements()
    {
        // Pitch restarts at 0.1, not 0, so the first obstacle comes a couple of elements sooner
        // than after a reset inside RPCServerCreateElement.
        _elementPitch = 0.1f;
        _lowestElementY = float.MaxValue;
        
        foreach (GameLevelElement element in _levelElements)
            if (element) Destroy(element.gameObject);
        
        _levelElements = new List<GameLevelElement>();
    }
    
    /// <summary>
    /// Order matters: while the list is empty no end point exists, so the first element is
    /// broadcast directly at the origin with type 1 and zero angle and slope. Each later element
    /// chains off the previous one, and the preview is made last so it attaches to the final track
    /// element.
    /// </summary>
    public void ServerCreateStart()
    {
        for (int i = 0; i < _pickUpCount; i++)
            AddPickUp();
        
        // The goal is network-instantiated in group 0, then moved through the buffered SetGoal
        // RPC.
        _goal = ((GameObject)Network.Instantiate(goalPrefab, Vector3.zero, Quaternion.identity, 0)).transform;
        SetNextGoal();
        
        // add first empty element
        networkView.RPC("RPCAddElement", RPCMode.AllBuffered, 0f, 0f, 1, Vector3.zero, Vector3.zero);
        
        for (int i = 0; i < 2; i++)
            ServerCreateElement(
                UnityEngine.Random.Range(-10,10),
                UnityEngine.Random.Range(-10,10),
                LevelElementType.Standard);
        
        // add starting cannon
        ServerCreateElement(0,0,LevelElementType.Abyss1);
        
        // add one more standard track
        ServerCreateElement(
            UnityEngine.Random.Range(-10,10),
            UnityEngine.Random.Range(-10,10),
             LevelElementType.Standard);
        
        // preview element is added after last track element
        networkView.RPC("RPCInitPreview", RPCMode.AllBuffered);
        
        // for connecting elements concurrently on join
        startElementsCreated = true;
    }
    
    [RPC]
    private void RPCInitPreview()
    {
        GameObject previewObj = new GameObject("LevelElementPreview");
        this.previewElement = previewObj.AddComponent<GameLevelElement>();
        this.previewElement.Init(
            GetLastElement(),
            LevelElementType.Preview,
            GetLastElement().transform.position,
            GetLastElement().transform.eulerAngles);
        endParticles = Instantiate(endParticlesPrefab, GetLastElement().transform.position, GetLastElement().transform.rotation) as GameObject;
    }

    private void Update()
    {
        // Runs only once RPCInitPreview has created the preview, and only while a leader exists.
        if (previewElement && Game.playerManager.GetLeader())
        {
            float leaderAngle = 0f;
            float leaderSlope = 0f;
            
            Game.playerManager.GetLeader()._controller.GetNextTrackProperties(out leaderAngle, out leaderSlope);
            // SmoothDamp with 0.3 s smoothing eases the preview toward the leader's values instead
            // of snapping.
            previewAngle = Mathf.SmoothDamp(previewAngle, leaderAngle, ref previewAngleVel, 0.3f);
            previewSlope = Mathf.SmoothDamp(previewSlope, leaderSlope, ref previewSlopeVel, 0.3f);
            
            previewElement.Rebuild(previewAngle, previewSlope);
            // Rebuilt and moved every frame so the preview and the end particles stay on the last
            // element's end point as the chain grows.
            previewElement.SetPosRot(
                GetLastElement().endPoint.position,
                GetLastElement().endPoint.rotation.eulerAngles);

            endParticles.transform.position = GetLastElement().endPoint.position;
            endParticles.transform.rotation = GetLastElement().endPoint.rotation;
        }
    }
    
    /// <summary>
    /// Runs only on the server or offline. For example, with start elements done, a request at
    /// 10.00 s is accepted, one at 10.10 s is dropped, and one at 10.20 s is accepted.
    /// </summary>
    [RPC]
    private void RPCServerCreateElement(float _inAngle, float _inSlope, int _inType)
    {
        if (Network.time - lastElementTime < 0.15f && startElementsCreated) return;
        lastElementTime = Network.time;
        // The index the new element will take, passed to the position and rotation helpers.
        int id = _levelElements.Count;
        
        // Sounds play only when the loaded scene index is not 0.
        if (Application.loadedLevel != 0)
            Game.sound.PlayTrackElement(_elementPitch, GetLastElement().transform.position);
        
        // The requested type is replaced with a random one in 2..8, because the int
        // Random.Range(0,7) gives 0..6 and 2 is added.
        if (_elementPitch >= 1)
        {
            _elementPitch = 0f;
            _inType = Mathf.RoundToInt(UnityEngine.Random.Range(0,7))+2;
        
            if (Application.loadedLevel != 0)
                Game.sound.obstacle.Play();
        }

        // Offline, the element is added locally with the exact slope. Online, the slope gets an
        // extra -10..9 and the server-computed position and rotation travel with the buffered RPC,
        // so every peer, late joiners included, places it at the same spot.
        if (Network.peerType == NetworkPeerType.Disconnected)
            RPCAddElement(_inAngle, _inSlope, _inType, GetElementPosition(id), GetElementRotation(id));
        else
            networkView.RPC(
                "RPCAddElement", RPCMode.AllBuffered, 
                _inAngle, 
                _inSlope+UnityEngine.Random.Range(-10,10), 
                _inType, 
                GetElementPosition(id),
                GetElementRotation(id));
    }
    
    /// <summary>
    /// Servers and offline games handle the request themselves. Clients forward it to the server,
    /// which then decides and broadcasts.
    /// </summary>
    public void ServerCreateElement(float _inAngle, float _inSlope, LevelElementType _inType)
    {
        if (Network.peerType == NetworkPeerType.Disconnected || Network.peerType == NetworkPeerType.Server)
            RPCServerCreateElement(_inAngle, _inSlope, (int)_inType);
        else
            networkView.RPC(
                "RPCServerCreateElement", RPCMode.Server, 
                _inAngle, 
                _inSlope, 
                (int)_inType);
    }
    
    [RPC]
    private void RPCAddElement(
        float _inAngle, 
        float _inSlope, 
        int _inType,
        Vector3 _pos,
        Vector3 _rot)
    {
        // The name suffix is the element's index in the list.
        GameObject elementObj = new GameObject("LevelElement"+_levelElements.Count);
        GameLevelElement element = elementObj.AddComponent<GameLevelElement>();
        // Links to the current last element, which is null for the very first one.
        element.Init(GetLastElement(), (LevelElementType)_inType, _pos, _rot);
        element.Rebuild(_inAngle, _inSlope);
        _levelElements.Add(element);
        
        _elementPitch += 0.05f;
        _lowestElementY = Mathf.Min(_lowestElementY, element.transform.position.y);
    }
    
    /// <summary>
    /// The next element starts at the last element's end point, or at the origin when the list is
    /// empty. The id argument does not change the result.
    /// </summary>
    public Vector3 GetElementPosition(int id)
    {
        if (GetLastElement())
            return GetLastElement().endPoint.position;
    
        return Vector3.zero;
    }
    
    public Vector3 GetElementRotation(int id)
    {
        if (GetLastElement())
            return GetLastElement().endPoint.eulerAngles;
        
        return Vector3.zero;
    }
    
    public GameLevelElement GetLevelElement(int id)
    {
        // Returns null for an empty list or an id at or past the end. GetLastElement relies on
        // this when the list is empty.
        if (_levelElements.Count > 0 && _levelElements.Count > id)
            return _levelElements[id];

        return null;
    }
    
    public int GetLevelElementId(GameLevelElement _element)
    {
        // -1 when the element is not in the list.
        return _levelElements.IndexOf(_element);
    }
    
    public GameLevelElement GetLastElement()
    {
        return GetLevelElement(_levelElements.Count-1);
    }
    
    public Vector3 GetStartPos()
    {
        // Needs at least one element. It uses the spawn point of the first one.
        return _levelElements[0].spawnPoint.position;
    }
    
    /// <summary>
    /// Pick-ups land on integer x and z in -3000..2999 at y 0, buffered so late joiners also get
    /// them.
    /// </summary>
    public void AddPickUp()
    {
        int x            = Mathf.RoundToInt(UnityEngine.Random.Range(-3000,3000));
        int z            = Mathf.RoundToInt(UnityEngine.Random.Range(-3000,3000));
        
        networkView.RPC("RPCAddPickUp", RPCMode.AllBuffered, x, z);
    }
    
    [RPC]
    public void RPCAddPickUp(int _inX, int _inZ)
    {
        Instantiate(pickUpPrefab, new Vector3(_inX, 0, _inZ) , Quaternion.identity);
    }
    
    /// <summary>
    /// Finds the goal by the name Unity gives the instantiated prefab and moves it on every peer.
    /// </summary>
    [RPC]
    public void SetGoal(int _inX, int _inZ)
    {
        GameObject goal = GameObject.Find("GoalPrefab(Clone)");
        goal.transform.position = new Vector3(_inX, 0, _inZ); 
    }
    
    public void SetNextGoal()
    {
        // The next goal lies in -2000..1999 on x and z.
        int x = Mathf.RoundToInt(UnityEngine.Random.Range(-2000,2000));
        int z = Mathf.RoundToInt(UnityEngine.Random.Range(-2000,2000));
        networkView.RPC("SetGoal", RPCMode.AllBuffered, x, z);
    }
}
