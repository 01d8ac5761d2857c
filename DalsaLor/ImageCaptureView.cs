/*
 * Shows a live camera preview, lets the user grab one frame (at once or after a countdown) and
 * passes that frame on to an ImageProcessingView. ViewDidLoad asks for camera access where the OS
 * version calls for it, then SetupCameraDevices fills cboDevices. Choosing a device there runs
 * SetupCapture, which builds a new AVCaptureSession whose BGRA video output calls back into this
 * controller and whose preview layer is shown in WebcamSubView. The capture button and the
 * countdown timer only raise the volatile _takeCapture flag. DidOutputSampleBuffer, running on the
 * capture queue, uses the flag on the next frame, turns that frame into an NSImage and updates the
 * UI on the main thread. Use Image hands the still to the view given earlier through
 * SetProcessingView.
 */
using System;
using System.Collections.Generic;
using AppKit;
using AVFoundation;
using CoreAnimation;
using CoreGraphics;
using CoreVideo;
using CoreFoundation;
using CoreMedia;
using CoreImage;
using Foundation;
using DalsaLor.Helpers.ViewControls;

using System.Timers;
using log4net;

namespace DalsaLor
{
    public partial class ImageCaptureView : NSViewController, IAVCaptureVideoDataOutputSampleBufferDelegate
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ImageCaptureView));
        public AVCaptureSession captureSession;
        public AVCaptureDeviceInput captureDeviceInput;
        public AVCaptureOutput captureOutput;
        /// <summary>
        /// Written on the main thread by the button handler or the countdown, and read and cleared
        /// on the video capture queue, which is why it is volatile; each raise is used up by the
        /// next frame that arrives.
        /// </summary>
        private volatile bool _takeCapture;
        /// <summary>
        /// True while a still is shown; it makes the capture button clear the image instead of
        /// taking a new one.
        /// </summary>
        private bool _gotImage;
        private ImageProcessingView _processingView;
        /// <summary>
        /// Maps each device's localized name, the text shown in cboDevices, to its UniqueID;
        /// because it is keyed by name, two devices with the same name are listed once.
        /// </summary>
        private Dictionary<string, string> _devices;
        /// <summary>
        /// Fires every 1000 ms once started; it runs only while a countdown is active.
        /// </summary>
        private Timer _countdownTimer;
        public bool VideoInputPermissionGranted { get; set; }
        public bool AudioInputPermissionGranted { get; set; }

        public ImageCaptureView (IntPtr handle) : base (handle)
        {
            this._devices = new Dictionary<string, string>();
            this.VideoInputPermissionGranted = false;
            this.AudioInputPermissionGranted = false;
            this._countdownTimer = new Timer(1000);
            this._countdownTimer.Elapsed += _countdownTimer_Elapsed;
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so the label update is sent to the main thread.
        /// Each tick lowers the number in lblCountdown by one; a start of 3 shows 2, then 1, and at
        /// 0 the timer stops, the label is cleared and _takeCapture is raised. The label must hold
        /// an integer, as copied from cboCountdown in BtnCapture_Activated.
        /// </summary>
        private void _countdownTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lblCountdown.BeginInvokeOnMainThread(() =>
            {
                lblCountdown.StringValue = string.Format("{0}", Convert.ToInt32(lblCountdown.StringValue) - 1);

                if (lblCountdown.StringValue == "0")
                {
                    this._countdownTimer.Stop();
                    this._takeCapture = true;
                    lblCountdown.StringValue = "";
                    this._countdownTimer.Stop();
                }
            });
        }

        /// <summary>
        /// Must be called before Use Image is pressed, since BtnUseImage_Activated presents this
        /// instance.
        /// </summary>
        public void SetProcessingView(ImageProcessingView processingView)
        {
            this._processingView = processingView;
        }

        /// <summary>
        /// Stops any running session before SetupCapture replaces it, then finds the chosen device
        /// by looking up the selected name in _devices.
        /// </summary>
        void CboDevices_SelectionChanged(object sender, EventArgs e)
        {
            if (captureSession != null)
            {
                if (captureSession.Running)
                {
                    captureSession.StopRunning();
                }
            }
            var device = AVCaptureDevice.DeviceWithUniqueID(this._devices[cboDevices.SelectedValue.ToString()]);
            if (SetupCapture(device))
            {
                // SetupCapture has already called StartRunning; this only logs when the session
                // did not actually start.
                if (!captureSession.Running)
                    Console.WriteLine("AVCaptureSession failed to start running");

            }
        }

        /// <summary>
        /// Stops the session when the view goes away so frames are no longer delivered to this
        /// controller.
        /// </summary>
        public override void ViewWillDisappear()
        {
            if (captureSession != null)
            {
                if (captureSession.Running)
                {
                    captureSession.StopRunning();
                }
            }
            base.ViewWillDisappear();
            
        }
        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            ViewHelper.LockViewSize(this);
        }

        /// <summary>
        /// Handlers are wired before any device is listed. On macOS 10.13 and earlier (major 10,
        /// minor up to 13) no permission prompt is made; on later versions access is requested
        /// first unless it is already authorized.
        /// </summary>
        public override async void ViewDidLoad()
        {
            btnUseImage.Enabled = false;
            cboDevices.SelectionChanged += CboDevices_SelectionChanged;
            btnCapture.Activated += BtnCapture_Activated;
            btnUseImage.Activated += BtnUseImage_Activated;

            if ((Environment.OSVersion.Version.Major == 10 && Environment.OSVersion.Version.Minor <= 13))
            {
                Logger.Info($"{Environment.OSVersion.ToString() + " Not requesting camera permissions"}");
                SetupCameraDevices();
            } else  { 
                if (AVCaptureDevice.GetAuthorizationStatus(AVMediaType.Video) != AVAuthorizationStatus.Authorized)
                {
                    // The completion handler may run off the main thread; SetupCameraDevices and
                    // the denial alert each dispatch to the main thread themselves.
                    AVCaptureDevice.RequestAccessForMediaType(AVMediaType.Video, result =>
                    {
                        if (result)
                        {
                            SetupCameraDevices();
                        }
                        else
                        {
                            cboDevices.BeginInvokeOnMainThread(() =>
                            {
                                new NSAlert()
                                {
                                    MessageText = "Camera permission denied. Please retry or enable 'Camera' permission in privacy settings."
                                }.RunModal();
                            });
                        }
                    });
                }
                else SetupCameraDevices();
            }

            // The countdown label stays hidden until BtnCapture_Activated starts a countdown.
            lblCountdown.Hidden = true;
            this.lblCountdown.TextColor = NSColor.White;
            base.ViewDidLoad();
        }

        /// <summary>
        /// Dispatched to the main thread because it can be reached from the permission callback.
        /// Only devices whose active format is video are listed, and names already in _devices are
        /// skipped, so a second call adds no duplicates. The first entry is selected when any
        /// device was found.
        /// </summary>
        private void SetupCameraDevices()
        {
            cboDevices.BeginInvokeOnMainThread(() =>
            {
                foreach (var device in AVCaptureDevice.Devices)
                {
                    if (device.ActiveFormat.MediaType == AVMediaType.Video)
                    {
                        if (!this._devices.ContainsKey(device.LocalizedName))
                        {
                            cboDevices.Add(new NSString(device.LocalizedName));
                            this._devices.Add(device.LocalizedName, device.UniqueID);
                        }
                    }
                }
                if (cboDevices.Count > 0)
                    cboDevices.SelectItem(0);
            });
        }

        /// <summary>
        /// Sends the captured image to the processing view, shows that view as a modal window, then
        /// closes this capture window.
        /// </summary>
        private void BtnUseImage_Activated(object sender, EventArgs e)
        {
            _processingView.SetImage(imgCapture.Image);
            this.PresentViewControllerAsModalWindow(_processingView);
            View.Window.Close();
        }

        /// <summary>
        /// Disposes any previous session and builds a new one for device with its input, a video
        /// data output and a preview layer, then starts it. Returns false, leaving the new session
        /// unstarted, when no input can be made from the device or the input or output cannot be
        /// added.
        /// </summary>
        public bool SetupCapture(AVCaptureDevice device)
        {
            captureSession?.Dispose();
            captureSession = new AVCaptureSession();
            captureSession.SessionPreset = AVCaptureSession.PresetPhoto;
            captureDeviceInput = AVCaptureDeviceInput.FromDevice(device);

            if (captureDeviceInput == null)
            {
                Console.WriteLine("No video input device");
                return false;
            }

            if (captureSession.CanAddInput(captureDeviceInput))
                captureSession.AddInput(captureDeviceInput);
            else
            {
                Console.WriteLine("Could not add input capture device to AVACaptureSession");
                return false;
            }

            var videoOutput = new AVCaptureVideoDataOutput();

            // Late frames are kept rather than dropped, and frames arrive as 32-bit BGRA pixel
            // buffers.
            videoOutput.AlwaysDiscardsLateVideoFrames = false;
            videoOutput.WeakVideoSettings = new CVPixelBufferAttributes
            {
                PixelFormatType = CVPixelFormatType.CV32BGRA
            }.Dictionary;

            // A DispatchQueue created with only a label is serial, so DidOutputSampleBuffer
            // receives frames one at a time and never on the main thread.
            var videoOutputQueue = new DispatchQueue("Video Capture Queue");
            videoOutput.SetSampleBufferDelegateQueue(this, videoOutputQueue);

            if (captureSession.CanAddOutput(videoOutput))
                captureSession.AddOutput(videoOutput);
            else
            {
                Console.WriteLine("Could not add output to AVACaptureSession");
                return false;
            }

            var captureVideoPreviewLayer = new AVCaptureVideoPreviewLayer(captureSession);
            // The preview takes WebcamSubView's size at setup time and keeps the camera's aspect
            // ratio inside it.
            captureVideoPreviewLayer.Frame = new CGRect(0, 0, WebcamSubView.Frame.Width, WebcamSubView.Frame.Height);
            captureVideoPreviewLayer.VideoGravity = AVLayerVideoGravity.ResizeAspect;

            // On the first setup the preview layer becomes the view's own layer; on later setups
            // all sublayers of the existing layer are replaced, so only the newest preview
            // remains.
            if (WebcamSubView.Layer == null)
            {
                WebcamSubView.WantsLayer = true;
                WebcamSubView.Layer = captureVideoPreviewLayer;
            }
            else
            {
                WebcamSubView.WantsLayer = true;
                WebcamSubView.Layer.Sublayers = new CALayer[] { captureVideoPreviewLayer };
            }

            captureSession.StartRunning();

            return true;
        }

        /// <summary>
        /// Scales sourceImage down to fit within maxWidth by maxHeight while keeping its aspect
        /// ratio. For example, 4000x3000 into 1000x1000 gives factors 0.25 and 0.333; the smaller,
        /// 0.25, yields 1000x750.
        /// </summary>
        public NSImage MaxResizeImage(NSImage sourceImage, float maxWidth, float maxHeight)
        {
            var sourceSize = sourceImage.Size;
            var maxResizeFactor = Math.Min(maxWidth / sourceSize.Width, maxHeight / sourceSize.Height);

            // Never enlarges: a factor above 1 means the image already fits, so the original
            // object is returned.
            if (maxResizeFactor > 1) return sourceImage;

            var width = maxResizeFactor * sourceSize.Width;
            var height = maxResizeFactor * sourceSize.Height;

            CGRect imageRect = new CGRect(0, 0, width, height);
            NSImage maxResizedImage = new NSImage(new CGSize(width, height));

            maxResizedImage.LockFocus();

            // An empty source rectangle tells AppKit to draw the whole source image into
            // imageRect.
            sourceImage.DrawInRect(imageRect, CGRect.Empty, NSCompositingOperation.SourceOver, 1.0f);
            maxResizedImage.UnlockFocus();
            return maxResizedImage;
        }

        /// <summary>
        /// Acts as a toggle: with a still shown it clears it and brings back the live preview;
        /// otherwise it starts a capture.
        /// </summary>
        void BtnCapture_Activated(object sender, EventArgs e)
        {
 
            if (_gotImage)
            {
                imgCapture.BeginInvokeOnMainThread(() =>
                {
                    imgCapture.Hidden = true;
                    imgCapture.Image = null;
                    btnCapture.Title = "Take Capture";
                    btnUseImage.Enabled = false;
                    WebcamSubView.Hidden = false;
                });
                _gotImage = false;
            }
            else
            {
                // A countdown value other than blank or "-" starts the one-second timer from that
                // number; otherwise the next frame is captured at once.
                if (!string.IsNullOrWhiteSpace(cboCountdown.StringValue) && cboCountdown.StringValue != "-")
                {
                    lblCountdown.Hidden = false;
                    this.lblCountdown.StringValue = cboCountdown.StringValue;
                    this._countdownTimer.Start();
                }
                else
                {
                    _takeCapture = true;
                }
            }
        }
        /// <summary>
        /// Called on the capture queue for every frame. A frame is converted only when _takeCapture
        /// is set, and the flag is cleared first so the following frame is not captured too.
        /// </summary>
        [Export("captureOutput:didOutputSampleBuffer:fromConnection:")]
        public virtual void DidOutputSampleBuffer(AVCaptureOutput captureOutput, CMSampleBuffer sampleBuffer, AVCaptureConnection connection)
        {

            if (_takeCapture)
            {
                _takeCapture = false;
                // Renders the BGRA pixel buffer through Core Image into a CGImage the size of the
                // buffer's extent, then wraps it in an NSImage of the same pixel size.
                var ciContext = CIContext.Create();

                var ciImage = CIImage.FromImageBuffer(sampleBuffer.GetImageBuffer());

                var cgImage = ciContext.CreateCGImage(ciImage, ciImage.Extent);

                var image = new NSImage(cgImage, new CGSize(cgImage.Width, cgImage.Height));

                // The UI and _gotImage are changed on the main thread; the live preview is hidden
                // while the still is shown.
                imgCapture.BeginInvokeOnMainThread(() =>
                {
                    imgCapture.Hidden = false;
                    imgCapture.Image = image;
                    _gotImage = true;
                    btnCapture.Title = "Clear Image";
                    btnUseImage.Enabled = true;
                    WebcamSubView.Hidden = true;
                });
            }
            // Each frame's buffer is disposed here whether or not it was captured.
            sampleBuffer.Dispose();
        }
    }
}
