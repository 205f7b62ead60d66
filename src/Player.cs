using UnityEngine;

/// <summary>
/// The car, on the player prefab that GamePlayerManager network-instantiates on every peer. It
/// starts its parts, passes each status change on to them, and holds what they read.
/// </summary>
public class Player : MonoBehaviour
{
	public PlayerController		_controller;
	public PlayerPhysics		_physics;
	public PlayerWheels			_wheels;
	/// <summary>
	/// Only the owner's copy has a camera; it stays null on remote copies.
	/// </summary>
	public PlayerCamera			_camera;
	public PlayerGraphics		_graphics;
	public PlayerSound			_sound;

	public PlayerStatus			_status;
	/// <summary>
	/// Time.time of the last status change.
	/// </summary>
	public float				statusTime;
	public int					id;

	public GameObject			cameraPrefab;
	public GameObject			miniMapPrefab;
	public GameObject			guiPrefab;
	public GameObject			trailPrefab;
	public Transform			trailParentR;
	public Transform			trailParentL;
	public GameObject			motorSoundPrefab;
	public AudioSource			takeoffSound;
	public PlayerWheel[]		wheels;
	public GameObject			wheelPrefab;

	//------------------------------------------------------------------------
	void Start()
	{
		_controller	= GetComponent<PlayerController>();
		_physics	= GetComponent<PlayerPhysics>();
		_wheels		= GetComponent<PlayerWheels>();
		_graphics	= GetComponent<PlayerGraphics>();
		_sound		= GetComponent<PlayerSound>();

		// The wheels need the rigidbody the physics adds; the controller sets the first status,
		// which reaches the camera and the graphics, so it comes last.
		_physics.Init(this);
		_wheels.Init(this);

		if (networkView.isMine)
		{
			_camera = GetComponent<PlayerCamera>();
			_camera.Init(this);
		}
		else
		{
			GetComponent<PlayerCamera>().enabled = false;
		}

		_graphics.Init(this);
		_sound.Init(this);
		_controller.Init(this);

		// The owner drives its car; the other peers only show where it is.
		rigidbody.isKinematic = !networkView.isMine;

		Game.playerManager.SetStartPos(this);
		Game.playerManager._players.Add(this);
	}

	//------------------------------------------------------------------------
	void OnDestroy()
	{
		Game.playerManager._players.Remove(this);
	}

	//------------------------------------------------------------------------
	public void SetStatus(PlayerStatus newStatus)
	{
		_status = newStatus;
		statusTime = Time.time;

		foreach (PlayerBehaviour part in new PlayerBehaviour[] { _physics, _wheels, _camera, _graphics, _sound, _controller })
			if (part) part.SetStatus(newStatus);
	}

	//------------------------------------------------------------------------
	public void ServerSetId()
	{
		// The id is the owner's player number, which PlayerGraphics matches against PlayerInfo.player.
		networkView.RPC("RPCSetId", RPCMode.AllBuffered, int.Parse(networkView.owner.ToString()));
	}

	[RPC]
	private void RPCSetId(int _inId)
	{
		id = _inId;

		// AddScore finds the scorer's info by this id.
		PlayerInfo info = Game.playerManager.GetPlayerInfo(networkView.owner);
		info.id = _inId;
		info.color = Game.playerManager._colors[_inId % Game.playerManager._colors.Length];
	}
}
