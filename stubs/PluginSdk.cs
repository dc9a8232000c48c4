// Stand-in for the host's plug-in SDK (not served here): called members only.
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;

namespace SDM.Plugin.SDK
{
    public class AutoRegisterAttribute : Attribute
    {
    }
}

namespace SDM.Plugin.SDK.Registration
{
    public class SingletonAttribute<TService> : Attribute
    {
    }

    public class NamedAttribute<TService> : Attribute
    {
        public NamedAttribute(string name)
        {
        }
    }

    public static class RegistrationExtensions
    {
        // Exposes the TImpl singleton already registered as TService, so both share one instance.
        public static IServiceCollection AddSingletonAlias<TService, TImpl>(this IServiceCollection services)
            where TService : class
            where TImpl : class, TService
            => services.AddSingleton<TService>(provider => provider.GetRequiredService<TImpl>());

        public static IServiceCollection AddKeyedSingletonAlias<TService, TImpl>(this IServiceCollection services, object key)
            where TService : class
            where TImpl : class, TService
            => services.AddKeyedSingleton<TService>(key, (provider, _) => provider.GetRequiredService<TImpl>());

        public static void Populate(this IContainerExtension container, IServiceCollection services)
        {
            foreach (var descriptor in services)
            {
                container.Services.Add(descriptor);
            }
        }
    }
}

namespace SDM.Plugin.SDK.Diagnostics
{
    public interface ISimulationAware
    {
        bool IsSimulated { get; }

        string? SimulationReason { get; }
    }
}

namespace SDM.Core.Abstractions
{
    public interface ILogService
    {
        void Warn(string message);
    }
}
