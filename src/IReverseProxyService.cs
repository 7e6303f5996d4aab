/*
 * Adds a reverse-proxy endpoint for a URL and returns its option, which is later passed back to
 * remove it.
 */
namespace FendaVia.Influx.OfflineSimulation
{
    public interface IReverseProxyService
    {
        ReverseProxyOption AddReverseProxyEndPoint(string url);
        void RemoveReverseProxyEndPoint(ReverseProxyOption option);
    }
}
