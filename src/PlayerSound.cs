/*
 * Plays the takeoff sound on entering kite mode and feeds the engine's rpm and load, smoothed each
 * frame, to a motor sound controller spawned under the player.
 */
using UnityEngine;

[System.Serializable]
public class PlayerSound : PlayerBehaviour {
	
	private float smoothRPM;
	
	private float smoothLoad;
	
	private MotorSoundController motorSound;

	// Use this for initialization
	public override void Init(Player _inPlayer) {
		base.Init(_inPlayer);
		
		GameObject motorSoundGO = (Instantiate(_player.motorSoundPrefab, transform.position, transform.rotation) as GameObject);
		motorSoundGO.transform.parent = _player.transform;
		motorSound = motorSoundGO.GetComponent<MotorSoundController>();
	}
	
	public override void SetStatus(PlayerStatus newStatus) {
		if(newStatus == PlayerStatus.Kyte) {
			if(_player.takeoffSound.isPlaying) {
				// Stopping first makes a repeated takeoff restart the clip from the beginning.
				_player.takeoffSound.Stop();
			}
			_player.takeoffSound.Play();
		}
		base.SetStatus (newStatus);
	}

	private void Update() {
		// Target rpm is |rpm|·2 + 500, so engine rpm 1000 gives 2500 and idle never drops below
		// 500.
		float targetRPM = Mathf.Abs(_player._wheels.engineRPM) * 2+500;
		smoothRPM = Mathf.Lerp(smoothRPM, targetRPM, Time.deltaTime * 5);
		
		motorSound.rpm = smoothRPM;
		
		// Load is scaled by 1/1500 and clamped to 0–1 after smoothing.
		float targetLoad = _player._wheels.engineLoad/1500;
		
		smoothLoad = Mathf.Lerp(smoothLoad, targetLoad, Time.deltaTime * 10);
		smoothLoad = Mathf.Clamp01(smoothLoad);
		motorSound.load = smoothLoad;
	}
}
