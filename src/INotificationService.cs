/*
 * Sends a notification asynchronously to a thread identified by name.
 */
using System.Threading.Tasks;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface INotificationService
    {
        Task NotifyAsync(string threadName, Notification notification);
    }
}
