/*
 * Tracks a player's progress and energy and decides when to switch between car and kite. Each
 * Update aims a direction arrow, which only the owner has, at an element a few steps ahead,
 * recomputes _position and moves energy up or down. On the owning machine it also handles respawn
 * and kite input. Touching the trigger of the newest level element asks the level manager for the
 * next piece, shaped by input and energy, and checkpoints and respawns are sent to other machines
 * by RPC.
 */
using UnityEngine;

[System.Serializable]
public class PlayerController : PlayerBehaviour {
	
	public GameLevelElement currentLevelElement;
	
	/// <summary>
	/// Element index plus distance/100: element 7 with the player 35 units away gives 7.35.
	/// </summary>
	public float _position;
	
	public float _energy = 100f;
	
	public int _checkpoints;

	/// <summary>
	/// Set after a forced landing or an empty tank; it blocks taking off again until B is released
	/// (_buttonBUp).
	/// </summary>
	private bool kiteLock = false;
	
	private Transform _arrow;

	public override void Init(Player _inPlayer) {
		base.Init(_inPlayer);
		_player.SetStatus(PlayerStatus.Car);

		currentLevelElement = Game.levelManager._levelElements[0];

		if (networkView.isMine) {
			_arrow = gameObject.transform.Find("Arrow");
		}
	}
	
	public void AddCheckpoint(int id) {
		print("ADD CHECKPOINT");
		// AllBuffered replays the increment to players who join later.
		networkView.RPC("RPCAddCheckpoint", RPCMode.AllBuffered, id);
	}

	[RPC]
	void RPCAddCheckpoint(int id) {
		// Raises the matching player's score. Each iteration then checks that entry against the
		// maximum, so any player reaching exactly _maxCheckpoints calls EndGame.
		foreach (PlayerInfo pi in Game.playerManager._playerInfos) {
			if (pi.id == id) {
				pi.score++;
			}
			if (pi.score == Game.logic._maxCheckpoints) {
				Game.logic.EndGame();
			}
		}
	}
	
	public float GetNormalizedEnergy() {
		return Mathf.Clamp01(_energy/100);
	}
	
	public void Respawn() {

		// The +20 can push energy over 100 until the clamp at the end of Update.
		_energy += 20;
		transform.position = currentLevelElement.spawnPoint.position;
		transform.rotation = currentLevelElement.spawnPoint.rotation;
		
		_player._camera.Respawn();
		_player._physics.rigidbody.velocity = Vector3.zero;
		
		// Other machines receive only the spawn position; RemoteRespawn zeroes velocity and resets
		// interpolation state there.
		networkView.RPC("RemoteRespawn", RPCMode.Others, currentLevelElement.spawnPoint.position);
	}
	
	[RPC]
	private void RemoteRespawn(Vector3 pos) {
		transform.position = pos;
		rigidbody.velocity = Vector3.zero;
		
		PlayerRemote pr = _player.gameObject.GetComponent<PlayerRemote>();
		if(pr) {
			pr.ResetStates();
		}
	}
	
	
	public void SetPosition() {
		int posId = 0;
		float posDist = 0f;
		
		if(currentLevelElement) {
			posId = Game.levelManager.GetLevelElementId(currentLevelElement);
			// An element the manager cannot find counts as index 0.
			if(posId == -1) {
				posId = 0;
			}
			
			posDist = Vector3.Distance(currentLevelElement.gameObject.transform.position, _player.gameObject.transform.position);
		}
		_position = posId + (posDist/100);
	}
	
	void OnTriggerStay(Collider collider) {
		if(!networkView.isMine) return;
		
		if(collider.tag=="LevelElementTrigger") {
			GameLevelElement le = collider.transform.parent.gameObject.GetComponent<GameLevelElement>();
			// Only the newest element spawns the next piece. triggerActivated limits this to once
			// per element even though OnTriggerStay fires every physics step.
			if(le == Game.levelManager.GetLastElement()) {
				if (le.triggerActivated) {
					return;
				}
				le.triggerActivated = true;
				float angle, slope;
				GetNextTrackProperties(out angle, out slope);
				// A positive slope adds 70% of it to energy (25 gives +17.5); a negative slope
				// subtracts its full size.
				if (slope > 0)
					_energy += slope * 0.7f;
				else
					_energy += slope;
				Game.levelManager.ServerCreateElement(angle, slope, LevelElementType.Standard);
			}
		}
	}
	
	/// <summary>
	/// Slope is the vertical input times 25 on the owner and 0 elsewhere. It is zeroed when energy
	/// is below its negated value: energy 10 with slope -25 becomes 0. Angle is the player's
	/// sideways local offset from the last element, used only beyond 20 units (x = -30 gives -30).
	/// </summary>
	public void GetNextTrackProperties(out float angle, out float slope) {
		GameLevelElement le = Game.levelManager.GetLastElement();
		Vector3 relativeToLastElement = transform.position - le.transform.position;
		Vector3 localDir = le.transform.InverseTransformDirection(relativeToLastElement);

		if(networkView.isMine) {
			slope = Game.input._direction.y * 25;
		} else {
			slope = 0;
		}

		if (_energy < -slope)
			slope = 0;

		angle = 0;
		if(Mathf.Abs(localDir.x) > 20) {
			angle = localDir.x * 1;
		}
	}
	
	void Update() {
		// A goal object under this exact clone name must exist; its position is the arrow target
		// for the leader.
		GameObject goal = GameObject.Find("GoalPrefab(Clone)");
		Vector3 goalPos = goal.transform.position;
		if (Game.playerManager.GetPlayerPosition(_player) != 1 && currentLevelElement) {
			
			int currentElementId = Game.levelManager.GetLevelElementId(currentLevelElement);
			GameLevelElement nextGoal = null;
			
			// Tries 4, 3, 2, then 1 elements ahead and keeps the first that exists.
			for (int i = 4; !nextGoal && i > 0; i--) {
				nextGoal = Game.levelManager.GetLevelElement (currentElementId+i);
			}
			
			if(nextGoal) {
				goalPos = nextGoal.transform.position;
			}
			
		}
		
		
		if(_arrow) {
			// Flattening y keeps the arrow turning only about the vertical axis.
			goalPos.y=_arrow.position.y;
			Quaternion targ = Quaternion.LookRotation(goalPos-_arrow.position);
			_arrow.rotation = Quaternion.Slerp(_arrow.rotation, targ, Time.deltaTime*6);
		}
		
		SetPosition();
		

		if (_player._status == PlayerStatus.Kyte) {
			// Kite flight drains 3 energy per second; driving regains 1 per second.
			_energy -= Time.deltaTime * 3;
		} else {
			_energy += Time.deltaTime * 1;
		}
		
		if(networkView.isMine) {
			if(Game.input._buttonY || transform.position.y < (Game.levelManager._lowestElementY-50)) {	
				Respawn();
			}
			
			if (!Game.input._buttonB && _player._status == PlayerStatus.Kyte) {
				_player.SetStatus(PlayerStatus.Car);
			}
			
			// Status changes from input or landing wait one second after the last change. Kite
			// mode also ends on its own after the wheels have been grounded for more than 0.5 s.
			if (Time.time - _player.statusTime > 1f) {
				if(Game.input._buttonB && !kiteLock && _player._status == PlayerStatus.Car && _energy > 20) {
					_player.SetStatus(PlayerStatus.Kyte);
				} else if (!kiteLock && _player._wheels.groundedTime > 0.5f && _player._status == PlayerStatus.Kyte) {
					kiteLock = true;
					_player.SetStatus(PlayerStatus.Car);
				}
			}
			if (Game.input._buttonBUp) {
				kiteLock = false;
			}
			if (_player._status == PlayerStatus.Kyte && _energy < 0) {
				kiteLock = true;
				_player.SetStatus(PlayerStatus.Car);
			}
		}
		
		// The empty-tank check above sees energy before this clamp, so it can catch values below
		// zero.
		_energy = Mathf.Clamp (_energy, 0f, 100f);
	}
}
