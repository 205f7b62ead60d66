/*
 * Sets the volume and pitch of layered engine audio every frame from the public rpm and load
 * fields. The idle layer follows normalised RPM alone. Each off-load and on-load layer multiplies
 * its own RPM volume curve by a load envelope and then starts or stops around a 0.001 volume
 * threshold.
 */
using UnityEngine;

public class MotorSoundController : MonoBehaviour
{
	public MotorSound idleSound;
	public MotorSound[] onSounds;
	public MotorSound[] offSounds;
	
	public float load;
	
	public AnimationCurve onLoadVolumeEnvelope = new AnimationCurve(
			new Keyframe(-1, 0),
			new Keyframe(-0.1f, 0),
			new Keyframe(0.1f, 1),
			new Keyframe(1, 1)
		);

	/// <summary>
	/// Mirrors the on-load envelope, so at load 0 each envelope gives 0.5 and the two layer sets
	/// sound equally.
	/// </summary>
	public AnimationCurve offLoadVolumeEnvelope = new AnimationCurve(
			new Keyframe(-1, 1),
			new Keyframe(-0.1f, 1),
			new Keyframe(0.1f, 0),
			new Keyframe(1, 0)
		);
	
	public AnimationCurve volumeEnvelope = new AnimationCurve(
			new Keyframe(0, 0),
			new Keyframe(1, 1)
		);
	
	public float rpm=1000;
	/// <summary>
	/// rpm is divided by this value, so it must be non-zero.
	/// </summary>
	public float maxRpm=8800;
	
	// Update is called once per frame
	void Update ()
	{
		// Normalised RPM; 1000 of 8800 gives about 0.11.
		float rpmProportion = rpm / maxRpm;
		
		// The idle layer gets no load multiplier and is never started or stopped here.
		idleSound.audio.volume = idleSound.volumeCurve.Evaluate(rpmProportion);
		idleSound.audio.pitch = idleSound.pitchCurve.Evaluate(rpmProportion);
		
		// Off-load layers sound while decelerating, on-load layers while accelerating; the
		// envelopes crossfade between -0.1 and 0.1 load.
		float offLoadVolumeMult = offLoadVolumeEnvelope.Evaluate(load);
		
		foreach(MotorSound motorSound in offSounds)
		{
			motorSound.audio.volume = motorSound.volumeCurve.Evaluate(rpmProportion) * offLoadVolumeMult;
			motorSound.audio.pitch = motorSound.pitchCurve.Evaluate(rpmProportion);
			
			if(motorSound.audio.isPlaying)
			{
				// Stops silent layers to free voices and restarts them once they become audible.
				if(motorSound.audio.volume < 0.001f)
				{
					motorSound.audio.Stop();
				}
			}
			else
			{
				if(motorSound.audio.volume > 0.001f)
				{
					motorSound.audio.Play();
				}
			}
		}
		
		float onLoadVolumeMult = onLoadVolumeEnvelope.Evaluate(load);
		
		// Repeats the off-load loop, scaled by the on-load envelope instead.
		foreach(MotorSound motorSound in onSounds)
		{
			motorSound.audio.volume = motorSound.volumeCurve.Evaluate(rpmProportion) * onLoadVolumeMult;
			motorSound.audio.pitch = motorSound.pitchCurve.Evaluate(rpmProportion);
			
			if(motorSound.audio.isPlaying)
			{
				if(motorSound.audio.volume < 0.001f)
				{
					motorSound.audio.Stop();
				}
			}
			else
			{
				if(motorSound.audio.volume > 0.001f)
				{
					motorSound.audio.Play();
				}
			}
		}
	}
}
