namespace FendaVia.Influx.OfflineSimulation
{
    // Queue of the data tasks: creation, duplication, load and unload of simulations.
    public interface IDataManagementTaskManager : ITaskManager
    {
    }

    // Queue of the simulation runs.
    public interface ISimulationExecutionTaskManager : ITaskManager
    {
    }
}
