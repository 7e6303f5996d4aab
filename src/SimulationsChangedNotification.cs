namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Notification to commit a simulation list update.
    /// </summary>
    public class SimulationsChangedNotification : Notification
    {
    }
}
