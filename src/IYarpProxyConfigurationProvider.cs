/*
 * Extends YARP's proxy config provider with an Update call that takes a new set of routes and
 * clusters.
 */
using System.Collections.Generic;
using Yarp.ReverseProxy.Configuration;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IYarpProxyConfigurationProvider : IProxyConfigProvider
    {
        void Update(IReadOnlyList<RouteConfig> routes, IReadOnlyList<ClusterConfig> clusters);
    }
}
