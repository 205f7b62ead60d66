using UnityEngine;

/// <summary>
/// Filter is required so GetComponent in Awake always finds it.
/// </summary>
[RequireComponent(typeof(AudioHighPassFilter))]
public class Music : MonoBehaviour 
{
	AudioHighPassFilter highPass;
	
	public bool grounded { get; set; }
	
	// Use this for initialization
	void Awake () 
	{
		highPass = GetComponent<AudioHighPassFilter>();
		// Starts grounded so the music is unfiltered before the first wheel update.
		grounded = true;
	}
	
	// Update is called once per frame
	void Update () 
	{
		float targetCutoff = 0;
		if(!grounded)
		{
			// Cutting lows while airborne thins the music; the Lerp at rate 4 fades it in and out.
			targetCutoff = 800.0f;
		}
		
		highPass.cutoffFrequency = Mathf.Lerp(highPass.cutoffFrequency, targetCutoff, Time.deltaTime * 4);
	}
}
