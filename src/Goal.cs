using UnityEngine;

/// <summary>
/// On the goal prefab: a car entering the trigger scores (AddScore credits the leader, and only
/// the server sends it), and the server moves the goal on.
/// </summary>
public class Goal : MonoBehaviour
{
	void OnTriggerEnter(Collider other)
	{
		if (!other.GetComponent<Player>()) return;

		Game.playerManager.AddScore();

		if (Network.isServer)
			Game.levelManager.SetNextGoal();
	}
}
