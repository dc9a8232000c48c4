// Stand-in for Prism (not served here): called members, and a plain container that hands its
// work to Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc
{
    /// <summary>
    /// Empty here, unlike Prism's IContainerRegistry, which declares registration methods such as
    /// Register and RegisterSingleton.
    /// </summary>
    public interface IContainerRegistry
    {
    }

    public interface IContainerProvider
    {
        object Resolve(Type type);

        object Resolve(Type type, string name);
    }

    public interface IContainerExtension : IContainerRegistry, IContainerProvider
    {
        IServiceCollection Services { get; }

        void FinalizeExtension();
    }

    public class ServiceCollectionContainer : IContainerExtension
    {
        private IServiceProvider? _provider;

        public IServiceCollection Services { get; } = new ServiceCollection();

        public void FinalizeExtension() => _provider = Services.BuildServiceProvider();

        public object Resolve(Type type) => _provider!.GetRequiredService(type);

        public object Resolve(Type type, string name) => _provider!.GetRequiredKeyedService(type, name);
    }
}

namespace Prism.Modularity
{
    using Prism.Ioc;

    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }
}
