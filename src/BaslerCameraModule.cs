/*
 * Registers the Basler camera factory with the Prism container by filling a Microsoft DI service
 * collection and populating the container from it. The factory is added once as a concrete
 * singleton, then exposed as ICameraFactory and under the key "Basler". OnInitialized does
 * nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Vision.Camera.Basler.Services;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;

namespace Plugin.Vision.Camera.Basler
{
    /// <summary>
    /// Basler 相机插件模块。
    /// 工厂类型由相机工厂自动注册发现。
    /// </summary>
    [AutoRegister]
    public class BaslerCameraModule : IModule
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            var services = new ServiceCollection();
            services.AddSingleton<BaslerCameraFactory>();
            services.AddSingletonAlias<ICameraFactory, BaslerCameraFactory>();
            // The key matches CameraType in BaslerCameraFactory.
            services.AddKeyedSingletonAlias<ICameraFactory, BaslerCameraFactory>("Basler");
            ((IContainerExtension)containerRegistry).Populate(services);
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // 工厂通过相机管理器/类型发现机制使用，无需手动连接
        }
    }
}
