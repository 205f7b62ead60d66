/*
 * Plays the game's sounds: music, the positioned track-element sound, signal beeps, checkpoint,
 * pick-up and obstacle sources.
 */
using UnityEngine;

public class GameSound : GameBehaviour
{
    public Music music;
    public TrackElementSound trackElement;
    public AudioSource signalLight;
    public AudioSource checkpoint;
    public AudioSource pickup;
    public AudioSource obstacle;
    
    public override void Init()
    {
        base.Init();
    }
    
    public void PlayTrackElement(float intensity, Vector3 _pos)
    {
        // Stopping first restarts the single source so a new element's sound plays from its new
        // position and intensity.
        trackElement.audio.Stop();
        trackElement.intensity = intensity;
        trackElement.transform.position = _pos;
        trackElement.audio.Play();
    }
    
    public void PlaySignalLight(float _inPitch)
    {
        // The pitch is set between stop and play, so each beep uses the pitch just given.
        signalLight.Stop();
        signalLight.pitch = _inPitch;
        signalLight.Play();
    }
    
    public void PlayMusic()
    {
        music.audio.Play();
    }
    
    public void StopMusic()
    {
        music.audio.Stop();
    }
}
