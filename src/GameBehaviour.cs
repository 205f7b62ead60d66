/*
 * Base class for the game's components: a virtual Init hook that subclasses override and Game
 * calls during boot, plus helpers that create an empty child object under this transform.
 */
using UnityEngine;

public abstract class GameBehaviour : MonoBehaviour {
	protected GameBehaviour() {}

	public virtual void Init() 												{}

	public Transform AddChild(string name) 										{	return AddChild(name, Vector3.zero, Quaternion.identity); 						}
	public Transform AddChild(string name, Vector3 position) 					{	return AddChild(name, position, Quaternion.identity); 							}		
	/// <summary>
	/// Position and rotation are set as local values, so they are relative to this object.
	/// </summary>
	public Transform AddChild(string name, Vector3 position, Quaternion rotation)
	{
		Transform child = new GameObject(name).transform;
		child.parent = transform;
		child.localPosition = position;
		child.localRotation = rotation;
		return child;
	}
}
