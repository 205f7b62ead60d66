/*
 * At start, adds an AudioSource and plays the assigned clip as a loop with fixed distance,
 * priority and doppler settings.
 */
using UnityEngine;

public class MotorSound : MonoBehaviour 
{
	public AudioClip audioClip;
	/// <summary>
	/// Over a 0..1 input, volume is silent below 0.1 and above 0.9, and full between 0.2 and 0.8.
	/// </summary>
	public AnimationCurve volumeCurve = new AnimationCurve(
		new Keyframe(0, 0),
		new Keyframe(0.1f, 0),
		new Keyframe(0.2f, 1),
		new Keyframe(0.8f, 1),
		new Keyframe(0.9f, 0),
		new Keyframe(1, 0)
	);
	public AnimationCurve pitchCurve = AnimationCurve.Linear(0.0f, 0.5f, 1.0f, 1.5f);
	
	// Use this for initialization
	void Start ()
	{
		gameObject.AddComponent<AudioSource>();
		audio.clip = audioClip;
		audio.minDistance = 3;
		audio.loop = true;
		audio.priority = 129;
		audio.dopplerLevel = 1.5f;
		
		audio.Play();
	}
}
