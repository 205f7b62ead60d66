/*
 * Sets a low-pass cutoff from an intensity through a curve, where 0 gives 10 Hz and 1 gives 1000
 * Hz, and it can be set only after Awake has run.
 */
using UnityEngine;

[RequireComponent(typeof(AudioLowPassFilter))]
public class TrackElementSound : MonoBehaviour
{
	AudioLowPassFilter lowPass;
	public AnimationCurve cutoff = new AnimationCurve(
			new Keyframe(0, 10.0f),
			new Keyframe(1, 1000.0f)			
		);
	
	public float intensity
	{
		set{lowPass.cutoffFrequency = cutoff.Evaluate(value);}
	}
	
	// Use this for initialization
	void Awake ()
	{
		lowPass = GetComponent<AudioLowPassFilter>();
	}
}
