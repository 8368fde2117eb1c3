using System;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public static class ServiceCollectionLazyExtensions
    {
        /// <summary>
        /// Registers a <see cref="Lazy{T}"/> of a service that is resolved from the Ioc container on first use,
        /// so a service can take a registration that is built only after the provider is configured.
        /// </summary>
        public static IServiceCollection RegisterLazy<T>(this IServiceCollection services, Ioc container) where T : class
        {
            services.AddSingleton(_ => new Lazy<T>(() => container.GetService<T>()));
            return services;
        }
    }
}
