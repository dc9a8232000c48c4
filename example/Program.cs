// Does the host's part: loads the module into the container and drives one camera.
using Microsoft.Extensions.DependencyInjection;
using Plugin.Vision.Camera.Basler;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Diagnostics;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

var container = new ServiceCollectionContainer();
container.Services.AddSingleton<ILogService, ConsoleLog>();
var module = new BaslerCameraModule();
module.RegisterTypes(container);
container.FinalizeExtension();
// OnInitialized runs after FinalizeExtension because it receives the container as a provider that
// can already resolve.
module.OnInitialized(container);

// A keyed lookup under "Basler"; GetRequiredKeyedService throws if nothing is registered under
// that key.
var factory = (ICameraFactory)container.Resolve(typeof(ICameraFactory), "Basler");
Console.WriteLine($"Camera type: {factory.CameraType}; cameras found: {factory.EnumerateCameras().Count}");

// The connection string becomes the camera's SerialNo, as the tests check.
var camera = factory.CreateCamera("cam1", "SN-0001", "Left");
await camera.ConnectAsync();
// ICamera does not declare the simulation flags, so the camera is cast to reach them; this throws
// if the camera does not implement ISimulationAware.
var simulation = (ISimulationAware)camera;
Console.WriteLine($"Connected {camera.Id} ({camera.SerialNo}); simulated: {simulation.IsSimulated}, {simulation.SimulationReason}");

camera.SetExposure(5000);
camera.SetGain(2.5);
camera.SetFrameRate(30);
camera.SetImageRoi(new CameraRoi { OffsetX = 16, OffsetY = 8, Width = 640, Height = 480 });
camera.SetTriggerMode(new CameraTriggerSettings { Mode = "Off", Source = "Software", Activation = "RisingEdge" });
var p = camera.GetParams();
Console.WriteLine($"Params: ROI {p.OffsetX},{p.OffsetY} {p.Width}x{p.Height}, exposure {p.ExposureUs} us, gain {p.Gain}, "
    + $"{p.FrameRate} fps, trigger {p.TriggerMode}/{p.TriggerSource}/{p.TriggerActivation}");

// In simulation the frame is 8-bit mono and the tests keep every pixel within 80..179, so Min and
// Max print values in that range.
var image = await camera.CaptureAsync();
Console.WriteLine($"Captured frame {image.FrameNumber}: {image.Width}x{image.Height}, {image.Data.Length} bytes, "
    + $"pixels {image.Data.Min()}..{image.Data.Max()}");

var frames = 0;
// The handler is attached before starting so that the first continuous frame is counted;
// Interlocked keeps each increment whole.
camera.ImageCaptured += (_, _) => Interlocked.Increment(ref frames);
await camera.StartContinuousAsync();
await Task.Delay(1000);
// Stopping before DisconnectAsync ends frame delivery first; the tests expect roughly ten frames
// in a second.
await camera.StopContinuousAsync();
Console.WriteLine($"Continuous: {frames} frames in about one second");
await camera.DisconnectAsync();
Console.WriteLine("Disconnected");

internal class ConsoleLog : ILogService
{
    public void Warn(string message) => Console.WriteLine("WARN " + message);
}
