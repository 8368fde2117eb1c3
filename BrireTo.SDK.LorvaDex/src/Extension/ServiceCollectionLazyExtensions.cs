using System;
using CommunityToolkit.Mvvm.DependencyInjection;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Extensions.DependencyInjection;

namespace BrireTo.SDK.LorvaDex.Extension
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

        /// <summary>
        /// The same for the services' SimpleIoc containers: the Lazy resolves <typeparamref name="T"/> on first use.
        /// </summary>
        public static void RegisterLazy<T>(this SimpleIoc container) where T : class
        {
            container.Register(() => new Lazy<T>(() => container.GetInstance<T>()));
        }
    }
}
