using Microsoft.AspNetCore.SignalR;

namespace FendaVia.Influx.OfflineSimulation
{
    // Clients listen on the "Simulations" and "Tasks" methods sent by NotificationService.
    public class NotificationHub : Hub
    {
        /// <summary>
        /// Relative path clients connect to. It must match the route the hub is mapped on.
        /// </summary>
        public const string Path = "/hubs/notifications";
    }
}
