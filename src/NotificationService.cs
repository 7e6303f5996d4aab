using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Base class of a collection of notification to send to clients.
    /// </summary>
    public class NotificationService : INotificationService
    {
        private readonly IHubContext<NotificationHub> hubContext;

        /// <summary>
        /// Instantiates a new <see cref="NotificationService" /> instance.
        /// </summary>
        public NotificationService(IHubContext<NotificationHub> hubContext)
        {
            this.hubContext = hubContext;
        }

        /// <inheritdoc />
        public async Task NotifyAsync(string threadName, Notification notification)
        {
            // Sends to every connected client. threadName is the client-side method name, so
            // clients only get the message if they listen on that exact name.
            await this.hubContext.Clients.All.SendAsync(threadName, notification);
        }
    }
}
