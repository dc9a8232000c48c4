/*
 * Creates Basler camera drivers for the vision framework under the camera type "Basler". Every
 * created camera shares the factory's logger. Enumeration finds no devices and returns an empty
 * list after logging a warning.
 */
using Plugin.Vision.Camera.Basler.Drivers;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;

namespace Plugin.Vision.Camera.Basler.Services
{
    /// <summary>
    /// Basler 相机工厂。
    /// </summary>
    [Singleton<ICameraFactory>]
    [Named<ICameraFactory>("Basler")]
    public class BaslerCameraFactory : ICameraFactory
    {
        private readonly ILogService _logger;

        /// <summary>
        /// 相机类型标识。
        /// </summary>
        public string CameraType => "Basler";

        public BaslerCameraFactory(ILogService logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// 创建相机实例。
        /// </summary>
        public ICamera CreateCamera(string id, string connectionString, string name)
        {
            // The connection string is stored as the camera's serial number.
            return new BaslerCamera(_logger, id, connectionString);
        }

        /// <summary>
        /// 枚举可用相机。
        /// </summary>
        public IReadOnlyList<CameraEnumInfo> EnumerateCameras()
        {
            // Callers get an empty list, not null.
            _logger.Warn("Basler SDK未安装，无法枚举相机");
            return new List<CameraEnumInfo>();
        }
    }
}
