using System;
using System.Threading.Tasks;
using FendaVia.Em2s;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Extensions methods for <see cref="INotificationService" />.
    /// </summary>
    public static class NotificationServiceExtensions
    {
        /// <summary>
        /// Notifies all clients of a notification.
        /// Determine automatically the thread name from the current notification type.
        /// </summary>
        public static Task NotifyAsync(this INotificationService service, Notification notification)
        {
            var threadName = string.Empty;
            // This compares exact runtime types, so a subclass of these notifications does not
            // match and falls through to the exception.
            if (notification.GetType() == typeof(SimulationChangedNotification) || notification.GetType() == typeof(SimulationsChangedNotification))
            {
                threadName = "Simulations";
            }
            else if (notification.GetType() == typeof(TaskChangedNotification))
            {
                threadName = "Tasks";
            }
            else
            {
                // Any other notification type throws, so the empty thread name set above is never
                // sent.
                throw new NotSupportedException($"Invalid notification {notification.GetType()}");
            }

            return service.NotifyAsync(threadName, notification);
        }

        /// <summary>
        /// Notifies all clients of a notification, synchronously.
        /// </summary>
        public static void Notify(this INotificationService service, Notification notification)
        {
            AsyncHelper.RunSynchronously(() => service.NotifyAsync(notification));
        }
    }
}
