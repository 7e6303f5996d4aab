/*
 * Allocates a local TCP port for each public path and keeps the YARP routing table in step with
 * those allocations. Adding scans the configured range for the first free port, records the path
 * under it and pushes a fully rebuilt route and cluster set to the configuration provider.
 * Removing drops the port and pushes the set again. Both run under one lock, so the allocation
 * table and the published configuration change together.
 */
using Microsoft.Extensions.Options;
using Yarp.ReverseProxy.Configuration;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Gestione reversed proxy di una simulazione
    /// </summary>
    public class ReverseProxyOption
    {
        /// <summary>
        /// Costruttore per la classe <see cref="ReverseProxyOption"/>
        /// </summary>
        public ReverseProxyOption(int tcpPort, string publicEndpoint)
        {
            TcpPort = tcpPort;
            PublicEndpoint = publicEndpoint;
        }

        /// <summary>
        /// porta fisica del server
        /// </summary>
        public int TcpPort { get; }

        /// <summary>
        /// termine dell'url pubblico da mappare
        /// </summary>
        public string PublicEndpoint { get; }
    }

    /// <inheritdoc />
    public class ReverseProxyService : IReverseProxyService
    {
        /// <summary>
        /// Caps how many candidate ports a single allocation examines, independently of the
        /// configured range.
        /// </summary>
        private const int MaximumAllocations = 1000;

        private readonly OfflineApplicationSettings settings;
        private readonly IYarpProxyConfigurationProvider proxyConfigurationProvider;

        private readonly object sync = new object(); // lockable object instance

        /// <summary>
        /// Keyed by TCP port, so a port cannot be handed out twice while it is allocated.
        /// </summary>
        private readonly Dictionary<int, ReverseProxyOption> instances = new Dictionary<int, ReverseProxyOption>();

        /// <summary>
        /// Costruttore per la classe <see cref="ReverseProxyService"/>
        /// </summary>
        public ReverseProxyService(IOptions<OfflineApplicationSettings> settings, IYarpProxyConfigurationProvider proxyConfigurationProvider)
        {
            this.settings = settings.Value;
            this.proxyConfigurationProvider = proxyConfigurationProvider;
        }

        /// <inheritdoc />
        public ReverseProxyOption AddReverseProxyEndPoint(string url)
        {
            lock (sync)
            {
                for (var i = 0; i < MaximumAllocations; i++)
                {
                    // Candidates start one past TcpPortStartRange, and TcpPortEndRange itself is
                    // still usable: with a start of 5000 and an end of 5002, only 5001 and 5002
                    // can be allocated.
                    var port = settings.TcpPortStartRange + 1 + i;
                    if (port > settings.TcpPortEndRange)
                        throw new InvalidOperationException(OfflineSimulationResource.NoPortAvailable);
                    // Skips taken ports, so a port freed by removal is reused before any higher
                    // one.
                    if (instances.ContainsKey(port)) continue;
                    var result = new ReverseProxyOption(port, url);
                    instances.Add(port, result);
                    // Publishes the routes while still holding the lock, so the proxy already
                    // knows the port when the caller receives the option.
                    ApplyChanges();

                    return result;
                }

                // Reached only when all 1000 candidates are taken without passing the range end.
                throw new InvalidOperationException("Unable to allocate reverse proxy for the simulation");
            }
        }

        /// <inheritdoc />
        public void RemoveReverseProxyEndPoint(ReverseProxyOption option)
        {
            lock (sync)
            {
                // Removing a port that is not allocated leaves the table unchanged but still
                // republishes the configuration.
                instances.Remove(option.TcpPort);
                ApplyChanges();
            }
        }

        private void ApplyChanges()
        {
            var clusters = instances.Values.Select(i =>
            {
                var destinations = new Dictionary<string, DestinationConfig>
                {
                    { $"dest_{i.TcpPort}", new DestinationConfig { Address = $"http://localhost:{i.TcpPort}" } }
                };
                return new ClusterConfig
                {
                    ClusterId = $"cluster_{i.TcpPort}",
                    Destinations = destinations
                };
            });

            var routesList = instances.Values.Select(i =>
            {
                return new RouteConfig
                {
                    RouteId = $"route_{i.TcpPort}",
                    ClusterId = $"cluster_{i.TcpPort}",
                    Match = new RouteMatch
                    {
                        Path = i.PublicEndpoint + "/{**remainder}"
                    }
                };
            }).ToList();

            // The lazily built cluster sequence is materialized here, after the route list.
            proxyConfigurationProvider.Update(routesList, clusters.ToList());
        }
    }
}
