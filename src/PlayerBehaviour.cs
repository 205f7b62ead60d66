using UnityEngine;

/// <summary>
/// Base for the parts of a car; Player hands itself to each part in Init and passes every status
/// change on.
/// </summary>
public class PlayerBehaviour : MonoBehaviour
{
	protected Player _player;

	public virtual void Init(Player _inPlayer)
	{
		_player = _inPlayer;
	}

	public virtual void SetStatus(PlayerStatus newStatus)
	{
	}
}
