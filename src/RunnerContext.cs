using FendaVia.Influx.Execution;

namespace FendaVia.Influx.OfflineSimulation;
/// <summary>
/// Carries the cancellation token and progress of one simulation run.
/// </summary>
public class RunnerContext
{
    /// <summary>
    /// Both values are kept as given and cannot be replaced later.
    /// </summary>
    public RunnerContext(CancellationToken token, TaskProgress progress)
    {
        CancellationToken = token;
        Progress = progress;
    }

    /// <summary>
    /// Token used to cancel the simulation
    /// </summary>
    public CancellationToken CancellationToken { get; }


    /// <summary>
    /// Progression of the task
    /// </summary>
    public TaskProgress Progress { get; }
}
