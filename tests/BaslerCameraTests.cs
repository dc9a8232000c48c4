/*
 * Checks the Basler module end to end without camera hardware, starting each test from a fresh
 * container built as the host builds one, with every warning collected in a list. The tests cover
 * the factory's shared registrations, the warning on each enumeration, the fallback to simulation
 * on connect, the content and numbering of captured frames, the timing of continuous capture, and
 * the read-back of settings. The camera goes through the same steps as in the example: its
 * settings are applied, then ConnectAsync runs, then frames are captured.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Vision.Camera.Basler;
using Plugin.Vision.Camera.Basler.Drivers;
using Plugin.Vision.Camera.Basler.Services;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using Xunit;

namespace Plugin.Vision.Camera.Basler.Tests
{
    public class BaslerCameraTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this list starts empty every time and
        /// Assert.Single sees only the warnings of the current test.
        /// </summary>
        private readonly List<string> _warnings = new();
        private readonly ServiceCollectionContainer _container = new();

        public BaslerCameraTests()
        {
            _container.Services.AddSingleton<ILogService>(new ListLog(_warnings));
            var module = new BaslerCameraModule();
            module.RegisterTypes(_container);
            _container.FinalizeExtension();
            module.OnInitialized(_container);
        }

        /// <summary>
        /// The factory is looked up by key on every use; the first test shows that each lookup
        /// yields the same instance.
        /// </summary>
        private ICameraFactory Factory => (ICameraFactory)_container.Resolve(typeof(ICameraFactory), "Basler");

        /// <summary>
        /// The cast to BaslerCamera gives access to IsSimulated and SimulationReason, which ICamera
        /// does not declare.
        /// </summary>
        private BaslerCamera NewCamera() => (BaslerCamera)Factory.CreateCamera("cam1", "SN-42", "Left");

        [Fact]
        public void ModuleSharesOneFactoryUnderEveryLookup()
        {
            var concrete = _container.Resolve(typeof(BaslerCameraFactory));
            // The concrete type, the unkeyed interface and the keyed interface all resolve to one
            // object, which is what the alias registrations provide.
            Assert.Same(concrete, _container.Resolve(typeof(ICameraFactory)));
            Assert.Same(concrete, Factory);
        }

        [Fact]
        public void CameraTypeMatchesTheKey()
        {
            Assert.Equal("Basler", Factory.CameraType);
        }

        [Fact]
        public void EnumerateFindsNoneAndWarnsOnEachCall()
        {
            Assert.Empty(Factory.EnumerateCameras());
            Assert.Empty(Factory.EnumerateCameras());
            // Each call logs its own warning, and repeated calls are not deduplicated: two calls
            // leave two identical entries.
            Assert.Equal(Enumerable.Repeat("Basler SDK未安装，无法枚举相机", 2), _warnings);
        }

        [Fact]
        public void CreateCameraTakesIdAndConnectionStringAsSerial()
        {
            var camera = NewCamera();
            Assert.Equal("cam1", camera.Id);
            Assert.Equal("SN-42", camera.SerialNo);
        }

        /// <summary>
        /// A size is kept only when both sides are positive; otherwise it falls back to 1280x1024.
        /// For example, 640 by 0 has a zero height, so the whole size becomes 1280x1024, not
        /// 640x1024.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 1280, 1024)]
        [InlineData(640, 0, 1280, 1024)]
        [InlineData(640, 480, 640, 480)]
        public async Task ConnectSimulatesKeepingOnlyAPositiveSize(int width, int height, int expectedWidth, int expectedHeight)
        {
            var camera = NewCamera();
            camera.SetImageRoi(new CameraRoi { Width = width, Height = height });
            // The reason is null until ConnectAsync finds no SDK and switches to simulation.
            Assert.Null(camera.SimulationReason);

            Assert.True(await camera.ConnectAsync());

            Assert.True(camera.IsSimulated);
            Assert.NotNull(camera.SimulationReason);
            // Connect logs exactly one warning, which ends with the camera's id.
            Assert.EndsWith(": cam1", Assert.Single(_warnings));
            var parameters = camera.GetParams();
            Assert.Equal((expectedWidth, expectedHeight), (parameters.Width, parameters.Height));
            await camera.DisconnectAsync();
        }

        [Fact]
        public async Task CaptureReturnsTheRaisedMonoFrameWithRisingNumbers()
        {
            var camera = NewCamera();
            await camera.ConnectAsync();
            var raised = new List<CapturedImage>();
            camera.ImageCaptured += (_, image) => raised.Add(image);

            var first = await camera.CaptureAsync();
            var second = await camera.CaptureAsync();

            Assert.Equal((1280, 1024, 1, 8, "cam1"), (first.Width, first.Height, first.Channels, first.BitsPerPixel, first.CameraId));
            // 1280 by 1024 at one byte per pixel gives 1,310,720 bytes.
            Assert.Equal(1280 * 1024, first.Data.Length);
            // The bounds are inclusive, so every byte must lie within 80..179.
            Assert.All(first.Data, pixel => Assert.InRange(pixel, 80, 179));
            Assert.NotEqual(default, first.Timestamp);
            Assert.Equal(first.FrameNumber + 1, second.FrameNumber);
            // The event hands out the same image objects that CaptureAsync returns, in capture
            // order.
            Assert.Equal(new[] { first, second }, raised);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ContinuousRaisesAboutTenFramesASecondUntilStoppedOrCancelled(bool cancel)
        {
            var camera = NewCamera();
            // An 8x8 ROI keeps each frame at 64 bytes, so frame size does not slow the timing
            // check.
            camera.SetImageRoi(new CameraRoi { Width = 8, Height = 8 });
            await camera.ConnectAsync();
            var frames = 0;
            camera.ImageCaptured += (_, _) => Interlocked.Increment(ref frames);
            using var cts = new CancellationTokenSource();
            var started = DateTime.Now;

            // The start call returns an already completed task, so frames arrive in the background
            // rather than inside the awaited call.
            Assert.True(camera.StartContinuousAsync(cts.Token).IsCompleted);
            await Task.Delay(1000);
            // The range allows about one frame per 100 ms, plus two. For example, 1005 ms elapsed
            // gives 10.05 + 2, so at most 12 frames are allowed; the lower bound of 3 tolerates a
            // slow start.
            Assert.InRange(frames, 3, (DateTime.Now - started).TotalMilliseconds / 100 + 2);

            if (cancel)
            {
                // Cancelling the token given to StartContinuousAsync must end delivery by itself,
                // without a call to StopContinuousAsync.
                cts.Cancel();
            }
            else
            {
                await camera.StopContinuousAsync();
            }
            // After a 300 ms grace period for any frame still in progress, the count must stay the
            // same for another 500 ms.
            await Task.Delay(300);
            var stopped = Volatile.Read(ref frames);
            await Task.Delay(500);
            Assert.Equal(stopped, Volatile.Read(ref frames));
        }

        [Fact]
        public void SettingsAreReadBackWithFixedRanges()
        {
            var camera = NewCamera();
            camera.SetExposure(5000);
            camera.SetGain(3.5);
            Assert.True(camera.SetFrameRate(30));
            Assert.True(camera.SetImageRoi(new CameraRoi { OffsetX = 16, OffsetY = 8, Width = 320, Height = 240 }));
            Assert.True(camera.SetTriggerMode(new CameraTriggerSettings { Mode = "On", Source = "Line1", Activation = "RisingEdge" }));

            var p = camera.GetParams();

            Assert.Equal((5000.0, 3.5, 30.0), (p.ExposureUs, p.Gain, p.FrameRate));
            // WidthMax and HeightMax report the current ROI size, 320 and 240, not the 1280x1024
            // default.
            Assert.Equal((16, 8, 320, 240, 320, 240), (p.OffsetX, p.OffsetY, p.Width, p.Height, p.WidthMax, p.HeightMax));
            Assert.Equal(("On", "Line1", "RisingEdge"), (p.TriggerMode, p.TriggerSource, p.TriggerActivation));
            // These limits stay fixed whatever values were set before GetParams.
            Assert.Equal((100.0, 1_000_000.0, 0.0, 24.0, 1.0, 120.0), (p.ExposureMinUs, p.ExposureMaxUs, p.GainMin, p.GainMax, p.FrameRateMin, p.FrameRateMax));
            Assert.Equal((true, false, false), (p.SupportsRoi, p.SupportsFeaturePersistence, p.SupportsLineOutput));
        }

        private class ListLog(List<string> warnings) : ILogService
        {
            public void Warn(string message) => warnings.Add(message);
        }
    }
}
