// Stand-in for the Em2s platform's service provider abstraction (FendaVia.Em2s.IServiceProvider) and its
// adapter over the host's dependency injection container.
using System;

namespace FendaVia.Em2s
{
    public interface IServiceProvider : System.IServiceProvider
    {
        object TryGetService(Type serviceType);

        object System.IServiceProvider.GetService(Type serviceType) => TryGetService(serviceType);
    }

    public static class ServiceProviderExtensions
    {
        public static T TryGetService<T>(this IServiceProvider serviceProvider)
        {
            return (T)serviceProvider.TryGetService(typeof(T));
        }
    }

    internal sealed class Em2sServiceProvider : IServiceProvider
    {
        private readonly System.IServiceProvider inner;

        public Em2sServiceProvider(System.IServiceProvider inner)
        {
            this.inner = inner;
        }

        public object TryGetService(Type serviceType) => inner.GetService(serviceType);
    }
}
