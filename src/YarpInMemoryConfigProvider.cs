/*
 * Serves the current YARP routes and clusters from memory and swaps in a new snapshot on each
 * update. Every snapshot carries its own change token. Replacing a snapshot cancels the old token,
 * which prompts the proxy to fetch the new configuration through GetConfig.
 */
using Microsoft.Extensions.Primitives;
using Yarp.ReverseProxy.Configuration;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// In memory wiring configuration of reverse proxy with yarp
    /// </summary>
    public sealed class YarpInMemoryConfigProvider : IProxyConfigProvider, IYarpProxyConfigurationProvider, IDisposable
    {
        /// <summary>
        /// Volatile so that GetConfig, called from proxy threads, sees the latest snapshot
        /// reference without locking.
        /// </summary>
        private volatile InMemoryConfig config;

        public YarpInMemoryConfigProvider()
        {
            config = new InMemoryConfig(new List<RouteConfig>(), new List<ClusterConfig>());
        }

        /// <inheritdoc />
        public IProxyConfig GetConfig() => config;

        /// <inheritdoc />
        public void Update(IReadOnlyList<RouteConfig> routes, IReadOnlyList<ClusterConfig> clusters)
        {
            var oldConfig = config;
            // The new snapshot is published before the old token fires, so a reload triggered by
            // the signal already reads the new routes.
            config = new InMemoryConfig(routes, clusters);
            oldConfig.SignalChange();
        }

        public void Dispose()
        {
            config?.Dispose();
        }

        private class InMemoryConfig : IProxyConfig, IDisposable
        {
            /// <summary>
            /// Each snapshot owns its token source, which is cancelled when a newer snapshot
            /// replaces it.
            /// </summary>
            private readonly CancellationTokenSource cancellationChangeToken = new CancellationTokenSource();

            public InMemoryConfig(IReadOnlyList<RouteConfig> routes, IReadOnlyList<ClusterConfig> clusters)
            {
                Routes = routes;
                Clusters = clusters;
                ChangeToken = new CancellationChangeToken(cancellationChangeToken.Token);
            }

            public IReadOnlyList<RouteConfig> Routes { get; }
            public IReadOnlyList<ClusterConfig> Clusters { get; }
            public IChangeToken ChangeToken { get; }

            public void Dispose()
            {
                cancellationChangeToken?.Dispose();
            }

            internal void SignalChange()
            {
                cancellationChangeToken.Cancel();
            }
        }
    }
}
