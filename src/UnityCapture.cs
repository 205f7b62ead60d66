/*
 * Drives CaptureConnection from a Unity component. Keyboard shortcuts open the capture window or
 * toggle capture, each frame forwards a tick, and quitting releases the connection.
 */
using System;
using UnityEngine;


[Serializable]
public class UnityCapture : MonoBehaviour
{
    public UnityCapture()
    {
        OpenUnityCaptureCtrlPlusKey = KeyCode.C;
        StartStopCaptureCtrlPlusKey = KeyCode.S;
    }

    public KeyCode OpenUnityCaptureCtrlPlusKey;
    public KeyCode StartStopCaptureCtrlPlusKey;

    public void Awake()
    {
        StartCoroutine(ResetCoroutine());
    }

    /// <summary>
    /// Clears the frame rate limits, waits one frame, then lets the connection restore its pinned
    /// rates if a capture is running.
    /// </summary>
    public System.Collections.IEnumerator ResetCoroutine()
    {
        Application.targetFrameRate = -1;
        Time.captureFramerate = 0;
        yield return null;
        CaptureConnection.Instance.ResetAfterLevelLoad();
    }

    public void Update()
    {
        // Fires when the key is released while either Ctrl key is still held.
        if (Input.GetKeyUp(OpenUnityCaptureCtrlPlusKey))
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                CaptureConnection.Instance.OpenCaptureWindow();

        if (Input.GetKeyUp(StartStopCaptureCtrlPlusKey))
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                CaptureConnection.Instance.ToggleCapture();

        CaptureConnection.Instance.FrameTick();
    }

    public void OnApplicationQuit()
    {
        CaptureConnection.Instance.OnApplicationQuit();
    }
}
