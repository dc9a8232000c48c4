// Stand-in for the host's vision SDK (not served here): called members only.
using SDM.Core.Abstractions;
using SDM.Vision.Models;

namespace SDM.Vision.Abstractions
{
    public class CameraEnumInfo
    {
    }

    public interface ICameraFactory
    {
        string CameraType { get; }

        ICamera CreateCamera(string id, string connectionString, string name);

        IReadOnlyList<CameraEnumInfo> EnumerateCameras();
    }

    public interface ICamera
    {
        string Id { get; }

        string SerialNo { get; }

        event EventHandler<CapturedImage>? ImageCaptured;

        Task<bool> ConnectAsync(CancellationToken ct = default);

        Task DisconnectAsync(CancellationToken ct = default);

        Task<CapturedImage> CaptureAsync(CancellationToken ct = default);

        Task StartContinuousAsync(CancellationToken ct = default);

        Task StopContinuousAsync(CancellationToken ct = default);

        void SetExposure(double exposureUs);

        void SetGain(double gain);

        bool SetFrameRate(double frameRate);

        bool SetImageRoi(CameraRoi roi);

        bool SetTriggerMode(CameraTriggerSettings settings);

        CameraParams GetParams();
    }

    public abstract class CameraBase(ILogService logger) : ICamera
    {
        protected int WidthCore, HeightCore, OffsetXCore, OffsetYCore;
        protected double ExposureUsCore, GainCore, FrameRateCore;
        protected CameraTriggerSettings TriggerSettingsCore = new();
        protected bool IsContinuousCore;
        protected long FrameNumberCore;

        public event EventHandler<CapturedImage>? ImageCaptured;

        public abstract string Id { get; }

        public abstract string SerialNo { get; }

        protected ILogService Logger { get; } = logger;

        public Task<bool> ConnectAsync(CancellationToken ct = default) => ConnectCoreAsync(ct);

        public Task DisconnectAsync(CancellationToken ct = default) => DisconnectCoreAsync(ct);

        public Task<CapturedImage> CaptureAsync(CancellationToken ct = default) => CaptureCoreAsync(ct);

        public Task StartContinuousAsync(CancellationToken ct = default)
        {
            IsContinuousCore = true;
            return StartContinuousCoreAsync(ct);
        }

        public Task StopContinuousAsync(CancellationToken ct = default)
        {
            IsContinuousCore = false;
            return StopContinuousCoreAsync(ct);
        }

        public virtual void SetExposure(double exposureUs) => ExposureUsCore = exposureUs;

        public virtual void SetGain(double gain) => GainCore = gain;

        public virtual bool SetFrameRate(double frameRate)
        {
            FrameRateCore = frameRate;
            return true;
        }

        public virtual bool SetImageRoi(CameraRoi roi)
        {
            (OffsetXCore, OffsetYCore, WidthCore, HeightCore) = (roi.OffsetX, roi.OffsetY, roi.Width, roi.Height);
            return true;
        }

        public virtual bool SetTriggerMode(CameraTriggerSettings settings)
        {
            TriggerSettingsCore = settings;
            return true;
        }

        public abstract CameraParams GetParams();

        protected void RaiseImageCaptured(CapturedImage image) => ImageCaptured?.Invoke(this, image);

        protected abstract Task<bool> ConnectCoreAsync(CancellationToken ct);

        protected abstract Task DisconnectCoreAsync(CancellationToken ct = default);

        protected abstract Task<CapturedImage> CaptureCoreAsync(CancellationToken ct);

        protected abstract Task StartContinuousCoreAsync(CancellationToken ct);

        protected abstract Task StopContinuousCoreAsync(CancellationToken ct);
    }
}

namespace SDM.Vision.Models
{
    public class CapturedImage
    {
        public byte[] Data = [];
        public int Width, Height, Channels, BitsPerPixel;
        public string CameraId = "";
        public long FrameNumber;
        public DateTime Timestamp;
    }

    public class CameraRoi
    {
        public int OffsetX, OffsetY, Width, Height;
    }

    public class CameraTriggerSettings
    {
        public string? Mode, Source, Activation;
    }

    public class CameraParams
    {
        public int Width, Height, OffsetX, OffsetY, WidthMax, HeightMax, WidthMin, HeightMin, RoiIncrement;
        public double ExposureUs, ExposureMinUs, ExposureMaxUs, ExposureIncrementUs;
        public double Gain, GainMin, GainMax, GainIncrement;
        public double FrameRate, FrameRateMin, FrameRateMax, FrameRateIncrement;
        public int ExposureDecimalPlaces, GainDecimalPlaces, FrameRateDecimalPlaces;
        public string? TriggerMode, TriggerSource, TriggerActivation;
        public bool SupportsRoi, SupportsFeaturePersistence, SupportsLineOutput;
    }
}
