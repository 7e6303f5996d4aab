namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Base class for a notification.
    /// </summary>
    public abstract class Notification
    {
    }
}
