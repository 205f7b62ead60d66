/*
 * Drives the player's chase camera and overhead minimap camera. Init spawns both cameras and
 * builds a TargetCameraPos object under the LookAt transform, and SetStatus changes that target's
 * offset for car or kite, or at game over detaches it and parks it beside a box fitted around the
 * track. Each Update turns LookAt toward the direction of travel and picks a damping time. It then
 * gets realCameraPos from CalculateCameraPos, which pulls the camera in front of solid geometry,
 * and SmoothDamps the camera toward it. Init must run before SetStatus or Update, since both use
 * objects it creates.
 */
using UnityEngine;

public class PlayerCamera : PlayerBehaviour {

	public Transform lookAt;

	public Camera playerCamera;
	public Camera miniMapCamera;
	
	private Transform targetCameraPos;

	private Vector3 realCameraPos;
	
	private Quaternion targetLookRotation = Quaternion.identity;
	
	private Vector3 cameraVelocity = Vector3.zero;

	/// <summary>
	/// Offsets are local to LookAt, so they rotate with it; the kite view sits higher and twice as
	/// far behind.
	/// </summary>
	private Vector3 carCameraPos = new Vector3(0,1,-10);
	private Vector3 kyteCameraPos = new Vector3(0,2,-20);

	private Transform cameraStart;

	/// <summary>
	/// Smooth time for SmoothDamp; Update resets it every frame before choosing a case.
	/// </summary>
	private float reachTime = 0.1f;
	
	public override void Init(Player _inPlayer) {
		base.Init(_inPlayer);
		// A scene object named "CameraStart" must exist; it is the camera spawn point and is later
		// moved to serve as the game-over viewpoint.
		cameraStart = GameObject.Find( "CameraStart" ).transform;
		playerCamera = ( Instantiate( _player.cameraPrefab, cameraStart.position, cameraStart.rotation ) as GameObject ).GetComponent<Camera>();
		miniMapCamera = ( Instantiate( _player.miniMapPrefab ) as GameObject ).GetComponent<Camera>();
		
		lookAt = transform.Find("LookAt");
		// Parenting the target to lookAt means rotating lookAt in Update swings the desired camera
		// position around the player.
		targetCameraPos = new GameObject("TargetCameraPos").transform;
		targetCameraPos.parent = lookAt;
		targetCameraPos.localPosition = carCameraPos;
	}
	
	public override void SetStatus(PlayerStatus newStatus) {
		switch(newStatus) {
			case PlayerStatus.Car:
				targetCameraPos.localPosition = carCameraPos;
				break;
			case PlayerStatus.Kyte:
				targetCameraPos.localPosition = kyteCameraPos;
				break;
			case PlayerStatus.GameOver:
				SetGameOverPos();
				// SetGameOverPos has to run first because it moves cameraStart; unparenting stops
				// the target from following lookAt.
				targetCameraPos.parent = null;
				targetCameraPos.position = cameraStart.position;
				break;
		}
	}

	private Transform centerOfTracks;
	private GameObject box;
	/// <summary>
	/// Bounds start at zero, so the local origin always lies inside them. The box is centred on the
	/// average world position of all level elements, and cameraStart moves by half the box extents
	/// from that centre. Example: element x values from -10 to 30 give a width of 40 and an x
	/// offset of 20.
	/// </summary>
	private void SetGameOverPos () {

		float xMax = 0;
		float xMin = 0;
		float yMax = 0;
		float yMin = 0;
		float zMax = 0;
		float zMin = 0;
		foreach (GameLevelElement le in Game.levelManager._levelElements) {
			if (le.transform.localPosition.x > xMax)
				xMax = le.transform.localPosition.x;
			if (le.transform.localPosition.x < xMin)
				xMin = le.transform.localPosition.x;
			if (le.transform.localPosition.y > yMax)
				yMax = le.transform.localPosition.y;
			if (le.transform.localPosition.y < yMin)
				yMin = le.transform.localPosition.y;
			if (le.transform.localPosition.z > zMax)
				zMax = le.transform.localPosition.z;
			if (le.transform.localPosition.z < zMin)
				zMin = le.transform.localPosition.z;
		}

		centerOfTracks = new GameObject ("CameraCenter").transform;

		Vector3 newPosition = Vector3.zero;

		foreach (GameLevelElement le in Game.levelManager._levelElements) {
			newPosition += le.gameObject.transform.position;
		}

		newPosition /= Game.levelManager._levelElements.Count;
		centerOfTracks.position = newPosition;

		box = new GameObject ("TrackBox");
		BoxCollider col = box.AddComponent<BoxCollider>();
		col.size = new Vector3 (xMax-xMin, yMax-yMin, zMax-zMin);
		// Being a trigger, the box is skipped by the obstacle test in CalculateCameraPos.
		col.isTrigger = true;
		box.transform.position = centerOfTracks.position;




		cameraStart.position = box.transform.position + new Vector3 ((xMax-xMin)/2, (yMax-yMin)/2, (zMax-zMin)/2);
		miniMapCamera.enabled = false;
	}
	
	void Update () {
		targetLookRotation = transform.rotation;
		switch(_player._status) {
			case PlayerStatus.Car:
				if (rigidbody.velocity.magnitude > 0.01f) {
					// Blend factor is clamp01(speed/40 - 1): zero up to speed 40 and full from 80.
					// At 60 the view is halfway between the body's facing and its velocity.
					float lerp = Mathf.Clamp01(-1+(_player._physics._speed/40));
					targetLookRotation = Quaternion.Slerp(targetLookRotation, Quaternion.LookRotation(rigidbody.velocity), lerp);
				}
				break;
			case PlayerStatus.Kyte:
				if(_player._physics.planeVelocity.magnitude > 0.01f) {
					// Uses only horizontal velocity, so climbing or diving does not tilt the view.
					targetLookRotation = Quaternion.LookRotation(_player._physics.planeVelocity);
				}
				break;
			case PlayerStatus.GameOver:
				break;
		}
		lookAt.rotation = Quaternion.Slerp(lookAt.rotation, targetLookRotation, Time.deltaTime*10);
		reachTime = 0.1f;
		// Before the race starts, game over aims straight at the target with a slow 5 s damp.
		// Otherwise the damp time is 1/timeSinceLevelLoad: 2 s at half a second after load and
		// 0.25 s at 4 s, so the camera tightens as time passes.
		if (!Game.logic._raceStarted) {
			if (_player._status == PlayerStatus.GameOver) {
				realCameraPos = targetCameraPos.position;
				reachTime = 5;
			} else {
				reachTime = 1f/Time.timeSinceLevelLoad;
				CalculateCameraPos();
			}
		} else {
			CalculateCameraPos();
		}

		// Each axis is damped on its own, and the cameraVelocity components carry momentum between
		// frames.
		playerCamera.transform.position = new Vector3 (
			Mathf.SmoothDamp (playerCamera.transform.position.x, realCameraPos.x, ref cameraVelocity.x, reachTime),
			Mathf.SmoothDamp (playerCamera.transform.position.y, realCameraPos.y, ref cameraVelocity.y, reachTime),
			Mathf.SmoothDamp (playerCamera.transform.position.z, realCameraPos.z, ref cameraVelocity.z, reachTime)
		);
		playerCamera.transform.LookAt(lookAt);
		
		miniMapCamera.transform.position = miniMapPos;

		// Yaw comes from the angle of transform.right in the XZ plane: right (1,0,0) gives 0°, and
		// (0,0,1) gives 90°. Euler(90,0,yaw) points the minimap camera straight down.
		Vector3 rotation = transform.right;
		float miniMapRot = Mathf.Atan2(rotation.z, rotation.x)*Mathf.Rad2Deg;

		miniMapCamera.transform.rotation = Quaternion.Euler(90, 0, miniMapRot);
	}
	private Vector3 miniMapPos;
	/// <summary>
	/// Casts from lookAt toward the target. If a non-trigger collider is hit, the offset is longer
	/// than 5 and the status is not game over, the camera sits at the hit point moved back by 10%
	/// of the offset; an offset of length 10 puts it 1 unit in front of the hit. The minimap
	/// position only advances when this runs.
	/// </summary>
	private void CalculateCameraPos() {
		Vector3 relativePos = targetCameraPos.position - lookAt.position;
		
		Ray r = new Ray(lookAt.position, relativePos);
		RaycastHit hit;
		if(Physics.Raycast(r, out hit, relativePos.magnitude) && relativePos.magnitude > 5 && !hit.collider.isTrigger && _player._status != PlayerStatus.GameOver) {
			realCameraPos = hit.point - 0.1f * relativePos;
		} else {
			realCameraPos = targetCameraPos.position;
		}

		// Eases toward a point 30000 units above lookAt by a deltaTime fraction per call.
		miniMapPos = Vector3.Lerp (miniMapPos, new Vector3 (lookAt.position.x, lookAt.position.y + 30000, lookAt.position.z), Time.deltaTime);
	}

	/// <summary>
	/// Snaps the camera to the computed position with no damping.
	/// </summary>
	public void Respawn() {
		CalculateCameraPos();
		playerCamera.transform.position = realCameraPos;
	}
}
