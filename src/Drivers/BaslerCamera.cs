/*
 * Camera driver that always connects in simulation mode and produces random 8-bit grayscale noise
 * frames instead of real images. Connecting sets the simulation flag, falls back to a default
 * frame size when none is set, and logs a warning. Single captures and the continuous loop both
 * build frames from the current WidthCore and HeightCore and raise them as captured-image events.
 * Frame numbers come from the shared FrameNumberCore counter. GetParams reports fixed simulator
 * limits around the current settings.
 */
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Diagnostics;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using System.Threading;

namespace Plugin.Vision.Camera.Basler.Drivers
{
    /// <summary>
    /// Basler 相机驱动。
    /// 在 SDK 不可用时以仿真模式运行。
    /// </summary>
    public class BaslerCamera : CameraBase, ISimulationAware
    {
        /// <summary>
        /// Set only by ConnectCoreAsync and never reset, so it stays true after a disconnect.
        /// </summary>
        private bool _isSimulated;

        public override string Id { get; }

        public override string SerialNo { get; }

        /// <summary>
        /// 是否运行在仿真模式。
        /// </summary>
        public bool IsSimulated => _isSimulated;

        /// <summary>
        /// Null until a connection has been made; after that it returns the fixed simulation
        /// message.
        /// </summary>
        public string? SimulationReason => _isSimulated
            ? "Basler SDK 未编译进当前产物，连接已降级为仿真图像"
            : null;

        /// <summary>
        /// The serial number is stored as given; the factory passes its connection string here.
        /// </summary>
        public BaslerCamera(ILogService logger, string id, string serialNo) : base(logger)
        {
            Id = id;
            SerialNo = serialNo;
        }

        /// <summary>
        /// Always succeeds without touching hardware. A size already set is kept, but if either
        /// width or height is zero or negative, both become 1280 x 1024, so captured buffers are
        /// never empty.
        /// </summary>
        protected override Task<bool> ConnectCoreAsync(CancellationToken ct)
        {
            _isSimulated = true;
            if (WidthCore <= 0 || HeightCore <= 0)
            {
                WidthCore = 1280;
                HeightCore = 1024;
            }
            Logger.Warn("Basler SDK未编译进当前产物，相机连接降级为仿真模式: " + Id);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Nothing is opened on connect, so there is nothing to release here.
        /// </summary>
        protected override Task DisconnectCoreAsync(CancellationToken ct = default)
        {
            return Task.CompletedTask;
        }

        protected override Task<CapturedImage> CaptureCoreAsync(CancellationToken ct)
        {
            var image = CreateSimulatorImage();
            // Subscribers receive the same image instance that is returned to the caller.
            RaiseImageCaptured(image);
            return Task.FromResult(image);
        }

        /// <summary>
        /// Starts a fire-and-forget loop and returns at once. The loop checks the token and
        /// IsContinuousCore before each frame. The 100 ms delay caps output at about 10 frames per
        /// second, whatever FrameRateCore is.
        /// </summary>
        protected override Task StartContinuousCoreAsync(CancellationToken ct)
        {
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested && IsContinuousCore)
                {
                    var image = CreateSimulatorImage();
                    RaiseImageCaptured(image);
                    try
                    {
                        // Cancelling during the wait throws OperationCanceledException, which is
                        // caught below to leave the loop quietly.
                        await Task.Delay(100, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }, ct);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stopping relies on the loop's own checks of IsContinuousCore and the start token;
        /// nothing is awaited here.
        /// </summary>
        protected override Task StopContinuousCoreAsync(CancellationToken ct)
        {
            return Task.CompletedTask;
        }

        public override void SetExposure(double exposureUs)
        {
            base.SetExposure(exposureUs);
        }

        public override void SetGain(double gain)
        {
            base.SetGain(gain);
        }

        public override bool SetFrameRate(double frameRate)
        {
            return base.SetFrameRate(frameRate);
        }

        public override bool SetImageRoi(CameraRoi roi)
        {
            return base.SetImageRoi(roi);
        }

        public override bool SetTriggerMode(CameraTriggerSettings settings)
        {
            return base.SetTriggerMode(settings);
        }

        /// <summary>
        /// The maximum size reports the current size. For example, after connecting at 1280 x 1024,
        /// both Width and WidthMax are 1280.
        /// </summary>
        public override CameraParams GetParams()
        {
            return new CameraParams
            {
                Width = WidthCore,
                Height = HeightCore,
                OffsetX = OffsetXCore,
                OffsetY = OffsetYCore,
                WidthMax = WidthCore,
                HeightMax = HeightCore,
                WidthMin = 1,
                HeightMin = 1,
                ExposureUs = ExposureUsCore,
                ExposureMinUs = 100,
                ExposureMaxUs = 1_000_000,
                ExposureIncrementUs = 1,
                ExposureDecimalPlaces = 0,
                Gain = GainCore,
                GainMin = 0.0,
                GainMax = 24.0,
                GainIncrement = 0.01,
                GainDecimalPlaces = 2,
                FrameRate = FrameRateCore,
                FrameRateMin = 1,
                FrameRateMax = 120,
                FrameRateIncrement = 0.1,
                FrameRateDecimalPlaces = 1,
                RoiIncrement = 1,
                TriggerMode = TriggerSettingsCore.Mode,
                TriggerSource = TriggerSettingsCore.Source,
                TriggerActivation = TriggerSettingsCore.Activation,
                SupportsRoi = true,
                SupportsFeaturePersistence = false,
                SupportsLineOutput = false
            };
        }

        /// <summary>
        /// The atomic increment gives distinct frame numbers even when the continuous loop and a
        /// direct capture run at once; a counter at 0 yields 1 first.
        /// </summary>
        private CapturedImage BuildImage(byte[] data)
        {
            return new CapturedImage
            {
                Data = data,
                Width = WidthCore,
                Height = HeightCore,
                Channels = 1,
                BitsPerPixel = 8,
                CameraId = Id,
                FrameNumber = Interlocked.Increment(ref FrameNumberCore),
                Timestamp = DateTime.Now
            };
        }

        /// <summary>
        /// Allocates one byte per pixel, so 1280 x 1024 gives 1,310,720 bytes. Each byte is random
        /// in 80..179, since Random.Next excludes its upper bound.
        /// </summary>
        private CapturedImage CreateSimulatorImage()
        {
            var data = new byte[WidthCore * HeightCore];
            var random = new Random();
            for (var i = 0; i < data.Length; i++)
            {
                data[i] = (byte)random.Next(80, 180);
            }

            return BuildImage(data);
        }
    }
}
