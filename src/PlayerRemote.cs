using UnityEngine;

/// <summary>
/// Smoothing state of a car seen from another peer; RemoteRespawn resets it when the car jumps.
/// It holds no state yet, so there is nothing to reset.
/// </summary>
public class PlayerRemote : MonoBehaviour
{
	public void ResetStates()
	{
	}
}
