/*
 * Handles a player's visuals. Wheel trails and the kite animation follow status: SetStatus sets
 * target trail colour and width, and Update eases toward them. On the owning machine Init also
 * creates a HUD that Update fills with position, score, speed, gear, rpm and energy, and floating
 * name labels are placed over other players. Labels are added through SetEnemies/AddPlayer and
 * read by the same index as _playerInfos, which Update sorts by score each frame.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class PlayerGraphics : PlayerBehaviour {

	private Animation kyteAnim;
	
	private TrailRenderer[] trails;
	private Color targetTrailColor = Color.clear;
	private float targetTrailWidth;
	public Gui gui;
	
	private float visibleEnergy;
	private float visibleRpm;
	
	public override void Init(Player _inPlayer) {
		base.Init(_inPlayer);
		if(networkView.isMine) {
			gui = (Instantiate(_player.guiPrefab) as GameObject).GetComponent<Gui>();
			gui.transform.position = Vector3.zero;
			gui.SetPlayer(_player);
			gui.infoText.text = string.Empty;
		}
		
		GameObject trailRight = Instantiate(_player.trailPrefab) as GameObject;
		GameObject trailLeft = Instantiate(_player.trailPrefab) as GameObject;
		trailRight.transform.parent = _player.trailParentR;
		trailLeft.transform.parent = _player.trailParentL;
		trailRight.transform.localPosition = Vector3.zero + new Vector3(-0.06f, 1.07f, 0.06f);
		trailLeft.transform.localPosition = Vector3.zero + new Vector3(-0.06f, 1.07f, 0.06f);
		
		trails = new TrailRenderer[2];
		trails[0] = trailRight.GetComponent<TrailRenderer>();
		trails[1] = trailLeft.GetComponent<TrailRenderer>();
		
		kyteAnim = transform.Find("Vehicle").GetComponent<Animation>();
	}
	
	public override void SetStatus(PlayerStatus newStatus) {
		switch(newStatus) {
			case PlayerStatus.Car:
				targetTrailColor = new Color(1f, 1f, 1f, 0f);
				targetTrailWidth = 0;
				// Car mode plays the idle clip backwards from its end; kite mode plays it forwards
				// from the start.
				kyteAnim["idle"].speed = -1;
				kyteAnim["idle"].normalizedTime = 1;
				kyteAnim.Play();
				break;
			case PlayerStatus.Kyte:
				targetTrailColor = Color.white;
				targetTrailWidth = 1.5f;
				kyteAnim["idle"].speed = 1;
				kyteAnim["idle"].normalizedTime = 0;
				kyteAnim.Play();
				break;
		}
	}
	
	private void Update() {
		// The current tint is read from the first trail only, stepped toward the target, then
		// written to both trails.
		Color newTrailColor = Color.Lerp(trails[0].material.GetColor ("_TintColor"), targetTrailColor, Time.deltaTime);
		// Width factor is clamp01(speed/2 - 10): zero up to speed 20 and full from 22, so 21 gives
		// half width.
		float speedLerp = Mathf.Clamp01(_player._physics._speed / 2 - 10);
		float newTrailWidth = Mathf.Lerp(trails[0].endWidth, targetTrailWidth * speedLerp, Time.deltaTime);
		foreach(TrailRenderer tr in trails) {
			tr.endWidth = newTrailWidth;
			tr.material.SetColor("_TintColor", newTrailColor);
		}
		
		if(networkView.isMine && gui) {
			int position = Game.playerManager.GetPlayerPosition(_player);
			gui.positionText.text = position + GetSuffix(position) + " on track";
			gui.scoreText.text = "Score: " + Game.playerManager.GetPlayerInfo(Network.player).score + "/" + Game.logic._maxCheckpoints;
			// Normalized RPM minus 0.5 becomes the x coordinate of the rpm indicator.
			visibleRpm = Mathf.Lerp(visibleRpm, _player._wheels.GetNormalizedRPM() - 0.5f, Time.deltaTime*3);
			
			Vector3 tmp = gui.rpmTexture.transform.position;
			tmp.x = visibleRpm;
			gui.rpmTexture.transform.position = tmp;
			
			gui.speedText.text = Mathf.RoundToInt(_player._physics._speed) + " mph";
			int gear = _player._wheels.currentGear+1;
			gui.gearText.text = gear + GetSuffix(gear) + " gear";
			// Random.value rounds to 0 or 1, so the shown rpm can flicker by one.
			gui.rpmText.text = Mathf.RoundToInt(_player._wheels.engineRPM) + 984 + Mathf.RoundToInt(Random.value) + " rpm";
			
			// Bar height eases toward energy scaled to 0–128 pixels.
			visibleEnergy = Mathf.Lerp(visibleEnergy, _player._controller.GetNormalizedEnergy() * 128, Time.deltaTime*3);
			gui.energyTexture.pixelInset = new Rect(0, 0, gui.energyTexture.pixelInset.width, visibleEnergy);
			gui.energyText.text = "Energy:";
			gui.energyValueText.text = Mathf.RoundToInt(_player._controller._energy) + "%";
			
			for (int i = 0; i < Game.playerManager._playerInfos.Count; i++) {
				PlayerInfo cPlayer = Game.playerManager._playerInfos[i];
				Player cPlayerObject = null;
				foreach (Player p in Game.playerManager._players) {
					// Player and PlayerInfo are matched by comparing the string forms of their
					// ids.
					if (p.id.ToString() == cPlayer.player.ToString ()) {
						cPlayerObject = p;
					}
				}

				
				// Labels float 6 units above each player. A label for a player behind the camera
				// (z ≤ 0) or for the local player's own name is moved to (0,-50).
				if (cPlayerObject && gui.enemyPlayers.Count > 0) {
					Vector3 screenPos = _player._camera.playerCamera.WorldToScreenPoint(cPlayerObject.transform.position + new Vector3(0, 6, 0));
					gui.enemyPlayers[i].pixelOffset = screenPos;
					gui.enemyPlayers[i].text = cPlayer.name;
					gui.enemyPlayers[i].material.color = new Color(cPlayer.color.r, cPlayer.color.g, cPlayer.color.b, 0.6f);
					if (screenPos.z > 0 && cPlayer.name != Game.playerManager.GetPlayerInfo(Network.player).name) {
						gui.enemyPlayers[i].pixelOffset = screenPos;
					} else {
						gui.enemyPlayers[i].pixelOffset = new Vector2(0, -50);
					}
				}
			}
			
			// Sorting after the label loop means a change in ranking moves labels to the new order
			// on the next frame.
			Game.playerManager._playerInfos.Sort( new PlayerInfoComparer() );
		}
	}
	
	/// <summary>
	/// Only 1, 2 and 3 get special suffixes; every other value gets "th".
	/// </summary>
	private string GetSuffix(int val) {
		if(val==1) return "st";
		if(val==2) return "nd";
		if(val==3) return "rd";
		return "th";
	}
	
	public void SetEnemies() {
		foreach (Player p in Game.playerManager._players) {
			AddPlayer(p.networkView.owner.ToString());
		}
	}

	public void AddPlayer(string name) {
		// Labels are only created where a GUI exists, which is only on the owning machine.
		if (gui) {
			GameObject newGui = Instantiate(gui.enemyPlayerPrefab, Vector3.zero, Quaternion.identity) as GameObject;
			newGui.transform.parent = gui.transform;
			gui.enemyPlayers.Add (newGui.GetComponent<GUIText>());
		}
	}
}

/// <summary>
/// Orders by score descending, then by id descending; only identical score and id compare equal.
/// </summary>
public class PlayerInfoComparer:IComparer<PlayerInfo> {
	public int Compare(PlayerInfo x, PlayerInfo y) {
		if (x.score > y.score)
			return -1;
		else if (x.score < y.score)
			return 1;
		else {
			if (x.id > y.id)
				return -1;
			else if (x.id < y.id)
				return 1;
			else
				return 0;
		}
	}
}
