/*
 * Bridges Unity to the native UnityCapture library through one shared instance. The constructor
 * registers two managed callbacks. When a capture starts, the frame rate it reports pins Unity's
 * capture and target frame rates, and those rates are restored when it ends. While capturing,
 * FrameTick sends the game time of each frame, and quitting frees the callbacks before calling
 * CleanUp.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;


[Serializable]
public class CaptureConnection
{
    // Singleton
    protected static CaptureConnection _self = null;

    /// <summary>
    /// These are the signatures the native library calls back through; fps is the capture rate it
    /// reports.
    /// </summary>
    public delegate void CaptureHasStartedCallback(int fps);
    public delegate void CaptureHasEndedCallback();

    [DllImport("UnityCapture", EntryPoint="RegisterCaptureStartCallback")]
    private static extern void RegisterCaptureStartCallback(IntPtr callback);

    [DllImport("UnityCapture", EntryPoint="RegisterCaptureEndCallback")]
    private static extern void RegisterCaptureEndCallback(IntPtr callback);

    [DllImport("UnityCapture", EntryPoint="StartUnityCapture")]
    private static extern void StartUnityCapture(int width, int height, bool openWindow);

    [DllImport("UnityCapture", EntryPoint="CaptureFrame")]
    private static extern void CaptureFrame(float time);

    [DllImport("UnityCapture", EntryPoint="StartStopCapture")]
    private static extern void StartStopCapture();

    [DllImport("UnityCapture", EntryPoint="CleanUp")]
    public static extern void CleanUp();

    private GCHandle startCallbackHandle;
    private GCHandle endCallbackHandle;

    public bool isCapturing;
    public int  frameRate;
    public int  oldTargetFrameRate;

    public CaptureConnection()
    {
        if (_self != null)
            throw new Exception("Duplicate instances of CaptureConnection.");

        CaptureHasStartedCallback startCallback = new CaptureHasStartedCallback(CaptureHasStarted);
        // The GCHandle stops the delegate from being garbage collected while the native side holds
        // only the raw function pointer, which by itself does not keep the delegate alive.
        this.startCallbackHandle = GCHandle.Alloc(startCallback);
        System.IntPtr intPtrStartDelegate = Marshal.GetFunctionPointerForDelegate(startCallback);
        RegisterCaptureStartCallback(intPtrStartDelegate);

        CaptureHasEndedCallback endCallback = new CaptureHasEndedCallback(CaptureHasEnded);
        this.endCallbackHandle = GCHandle.Alloc(endCallback);
        intPtrStartDelegate = Marshal.GetFunctionPointerForDelegate(endCallback);
        RegisterCaptureEndCallback(intPtrStartDelegate);
    }

    /// <summary>
    /// Created lazily on first access; UnityCapture reaches the connection only through here.
    /// </summary>
    public static CaptureConnection Instance
    {
        get
        {
            if (_self == null)
                _self = new CaptureConnection();
            return _self;
        }
    }

    public void OpenCaptureWindow()
    {
        StartUnityCapture(Screen.width, Screen.height, true);
    }

    public void ToggleCapture()
    {
        StartUnityCapture(Screen.width, Screen.height, false);
        StartStopCapture();
    }

    /// <summary>
    /// The previous target frame rate is saved before being overridden so CaptureHasEnded can
    /// restore it. With fps 30, Time advances 1/30 s per frame whatever the real elapsed time.
    /// </summary>
    public void CaptureHasStarted(int fps)
    {
        frameRate = fps;
        isCapturing = true;
        Time.captureFramerate = frameRate;
        oldTargetFrameRate = Application.targetFrameRate;
        Application.targetFrameRate = frameRate;
    }

    /// <summary>
    /// Reapplies the pinned rates after something else has reset them, as UnityCapture's coroutine
    /// does on Awake.
    /// </summary>
    public void ResetAfterLevelLoad()
    {
        if (isCapturing)
        {
            Time.captureFramerate = frameRate;
            Application.targetFrameRate = frameRate;
        }
    }

    public void CaptureHasEnded()
    {
        isCapturing = false;
        Time.captureFramerate = 0;
        Application.targetFrameRate = oldTargetFrameRate;
    }

    public void FrameTick()
    {
        // Nothing is sent until a start callback has set isCapturing.
        if (isCapturing)
            CaptureFrame(Time.time);
    }

    public void OnApplicationQuit()
    {
        // Once these handles are freed, they no longer keep the delegates alive.
        this.startCallbackHandle.Free();
        this.endCallbackHandle.Free();
        CleanUp();
    }
}
