// Stand-in for Xamarin.Mac's AVFoundation (headless), written from the callers in this repository. One camera,
// "Stand-in Camera", always authorized: while a session with its input runs, each AVCaptureVideoDataOutput hands its
// delegate's DidOutputSampleBuffer a frame every ~200 ms on a background thread: the image file of the appSetting
// StandInCameraImage (current directory, then the app's), else plain gray 640x480. As a camera's buffer pool does, it hands
// on no more than PoolSize frames that the delegate has not disposed: a delegate that keeps them stalls delivery.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using CoreAnimation;
using CoreFoundation;
using CoreGraphics;
using CoreMedia;
using CoreVideo;
using Foundation;

namespace AVFoundation;

public static class AVMediaType
{
    public const string Video = "vide";
}

public enum AVAuthorizationStatus : long { NotDetermined = 0, Restricted = 1, Denied = 2, Authorized = 3 }
public enum AVLayerVideoGravity { ResizeAspect, ResizeAspectFill, Resize }
public delegate void AVRequestAccessStatus(bool accessGranted);

public class AVCaptureDeviceFormat : NSObject
{
    internal AVCaptureDeviceFormat(string mediaType) { MediaType = mediaType; }
    public string MediaType { get; }
}

public class AVCaptureDevice : NSObject
{
    static readonly AVCaptureDevice[] devices = { new AVCaptureDevice("Stand-in Camera", "stand-in-camera-0") };
    static readonly object frameLock = new object();
    static Bitmap picture;

    AVCaptureDevice(string name, string id) { LocalizedName = name; UniqueID = id; }

    public static AVCaptureDevice[] Devices => (AVCaptureDevice[])devices.Clone();
    public static AVCaptureDevice DeviceWithUniqueID(string deviceUniqueID) => devices.FirstOrDefault(d => d.UniqueID == deviceUniqueID);
    public static AVAuthorizationStatus GetAuthorizationStatus(string mediaType) => AVAuthorizationStatus.Authorized;
    /// <summary>
    /// The handler always gets true on a pool thread, whereas AVFoundation asks the user when
    /// access is undecided and passes on the answer.
    /// </summary>
    public static void RequestAccessForMediaType(string mediaType, AVRequestAccessStatus completionHandler) =>
        ThreadPool.QueueUserWorkItem(_ => completionHandler(true));

    public string LocalizedName { get; }
    public string UniqueID { get; }
    public AVCaptureDeviceFormat ActiveFormat { get; } = new AVCaptureDeviceFormat(AVMediaType.Video);

    internal Bitmap TakeFrame()
    {
        lock (frameLock)
        {
            if (picture == null) picture = StandIn.LoadSetting("StandInCameraImage") ?? StandIn.Blank(640, 480, Color.Gray);
            return StandIn.Copy(picture);
        }
    }
}

public class AVCaptureInput : NSObject { }

public class AVCaptureDeviceInput : AVCaptureInput
{
    AVCaptureDeviceInput(AVCaptureDevice device) { Device = device; }
    public static AVCaptureDeviceInput FromDevice(AVCaptureDevice device) => device == null ? null : new AVCaptureDeviceInput(device);
    public AVCaptureDevice Device { get; }
}

public class AVCaptureOutput : NSObject { }
public class AVCaptureConnection : NSObject { }

public interface IAVCaptureVideoDataOutputSampleBufferDelegate
{
    void DidOutputSampleBuffer(AVCaptureOutput captureOutput, CMSampleBuffer sampleBuffer, AVCaptureConnection connection);
}

public class AVCaptureVideoDataOutput : AVCaptureOutput
{
    readonly AVCaptureConnection connection = new();
    IAVCaptureVideoDataOutputSampleBufferDelegate sampleDelegate;
    Timer timer;
    int busy;
    int undisposed;
    const int PoolSize = 4;
    volatile bool running;

    /// <summary>
    /// Stored but unused: a frame that finds the delegate busy is dropped either way, while
    /// AVFoundation queues late frames when this is false.
    /// </summary>
    public bool AlwaysDiscardsLateVideoFrames { get; set; } = true;
    public NSDictionary WeakVideoSettings { get; set; }

    /// <summary>
    /// The queue is ignored and frames arrive on timer threads, whereas AVFoundation calls the
    /// delegate on the given queue.
    /// </summary>
    public void SetSampleBufferDelegateQueue(IAVCaptureVideoDataOutputSampleBufferDelegate sampleBufferDelegate, DispatchQueue sampleBufferCallbackQueue) =>
        sampleDelegate = sampleBufferDelegate;

    internal void Start(AVCaptureDevice device) { running = true; timer ??= new Timer(_ => Deliver(device), null, 0, 200); }
    internal void Stop() { running = false; timer?.Dispose(); timer = null; }

    void Deliver(AVCaptureDevice device)
    {
        var target = sampleDelegate;
        if (!running || target == null || Volatile.Read(ref undisposed) >= PoolSize || Interlocked.Exchange(ref busy, 1) == 1) return;
        try
        {
            Interlocked.Increment(ref undisposed);
            target.DidOutputSampleBuffer(this, new CMSampleBuffer(new CVPixelBuffer(device.TakeFrame()), () => Interlocked.Decrement(ref undisposed)), connection);
        }
        catch (Exception e) { Console.Error.WriteLine("Stand-in camera: frame delegate failed: " + e); }
        finally { Interlocked.Exchange(ref busy, 0); }
    }
}

public class AVCaptureSession : NSObject
{
    public static readonly string PresetPhoto = "AVCaptureSessionPresetPhoto";
    readonly List<AVCaptureInput> inputs = new();
    readonly List<AVCaptureOutput> outputs = new();

    public string SessionPreset { get; set; } = "AVCaptureSessionPresetHigh";
    public bool Running { get; private set; }

    public bool CanAddInput(AVCaptureInput input) => input != null && !inputs.Contains(input);
    /// <summary>
    /// This stub drops a refused input silently, whereas AVFoundation's AddInput raises an
    /// exception when CanAddInput would say no.
    /// </summary>
    public void AddInput(AVCaptureInput input) { if (CanAddInput(input)) inputs.Add(input); }
    public bool CanAddOutput(AVCaptureOutput output) => output != null && !outputs.Contains(output);
    public void AddOutput(AVCaptureOutput output) { if (CanAddOutput(output)) outputs.Add(output); }

    public void StartRunning()
    {
        var device = inputs.OfType<AVCaptureDeviceInput>().FirstOrDefault()?.Device;
        if (Running || device == null) return;
        Running = true;
        foreach (var output in outputs.OfType<AVCaptureVideoDataOutput>()) output.Start(device);
    }

    public void StopRunning()
    {
        Running = false;
        foreach (var output in outputs.OfType<AVCaptureVideoDataOutput>()) output.Stop();
    }
}

/// <summary>
/// Draws nothing in this stub, unlike AVFoundation's layer, which shows the session's video.
/// </summary>
public class AVCaptureVideoPreviewLayer : CALayer
{
    public AVCaptureVideoPreviewLayer(AVCaptureSession session) { Session = session; }
    public AVCaptureSession Session { get; }
    public AVLayerVideoGravity VideoGravity { get; set; }
}
