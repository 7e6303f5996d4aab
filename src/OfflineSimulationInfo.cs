/*
 * Presents an offline simulation for display by reading most values straight from the wrapped
 * OfflineSimulation and adding running-operation state. Each of the three constructors fills that
 * state from a different source. A bare simulation leaves it empty, a visualization derives it
 * from its load state, and a simulation task marks the simulation busy with the task's name and
 * progress. VisualizationUrl reads and writes through to the wrapped simulation, so setting it
 * changes that shared object.
 */
using System;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;

namespace FendaVia.Influx.OfflineSimulation
{
  public class OfflineSimulationInfo
  {
    private readonly OfflineSimulation offlineSimulation;

    /// <summary>
    /// With a bare simulation, HasRunningOperations is false and both RunningTaskName and
    /// SimulationTaskInfo stay null.
    /// </summary>
    public OfflineSimulationInfo(OfflineSimulation offlineSimulation) => this.offlineSimulation = offlineSimulation;

    public OfflineSimulationInfo(VisualizationSimulation visualizationSimulation)
    {
      this.offlineSimulation = visualizationSimulation.Simulation;
      // Any state other than Loaded counts as running. Only Loading and Unloading get a task name,
      // and every other state gets an empty string.
      this.HasRunningOperations = visualizationSimulation.State != VisualizationSimulationState.Loaded;
      switch (visualizationSimulation.State)
      {
        case VisualizationSimulationState.Loading:
          this.RunningTaskName = OfflineSimulationResource.LoadingSimulation;
          break;
        case VisualizationSimulationState.Unloading:
          this.RunningTaskName = OfflineSimulationResource.UnloadingSimulation;
          break;
        default:
          this.RunningTaskName = string.Empty;
          break;
      }
      // This writes the visualization's URL into the wrapped simulation itself.
      this.VisualizationUrl = visualizationSimulation.Url;
    }

    public OfflineSimulationInfo(SimulationTaskInfo task)
    {
      this.offlineSimulation = task.Simulation;
      this.SimulationTaskInfo = task;
      // Progress is shown only while the task runs, formatted as P1 in the current culture, so a
      // Percentage of 0.456 shows as about 45.6 %. A task that is not running shows its name
      // alone, yet still counts as a running operation.
      this.RunningTaskName = task.IsRunning ? $"{task.Name} - {task.Progress.Percentage:P1}" : task.Name;
      this.HasRunningOperations = true;
    }

    public SimulationTaskInfo SimulationTaskInfo { get; set; }

    public int Id => this.offlineSimulation.Id;

    public string Name => this.offlineSimulation.Name;

    public string Description => this.offlineSimulation.Description;

    public DateTime Start => this.offlineSimulation.Start;

    public DateTime? End => this.offlineSimulation.End;

    public DateTime CreationDate => this.offlineSimulation.CreationDate;

    public bool IsArchived => this.offlineSimulation.IsArchived;

    public bool IsLocked => this.offlineSimulation.IsLocked;

    public bool IsInError => this.offlineSimulation.IsInError;

    public string ErrorMessage => this.offlineSimulation.ErrorMessage;

    public string SimulationTemplateIdentifier => this.offlineSimulation.SimulationTemplateIdentifier;

    public string SimulationTemplateName => this.offlineSimulation.SimulationTemplateName;

    /// <summary>
    /// Loading for visualization is allowed exactly when the simulation has been simulated.
    /// </summary>
    public bool CanBeLoadedForVisualization => this.offlineSimulation.IsSimulated;

    public bool ReferenceRainfall => this.offlineSimulation.ReferenceRainfall;

    public bool HasRunningOperations { get; }

    public string RunningTaskName { get; }

    public string VisualizationUrl
    {
      get => this.offlineSimulation.VisualizationUrl;
      set => this.offlineSimulation.VisualizationUrl = value;
    }

    public bool IsInitialized => this.offlineSimulation.IsInitialized;

    public bool Deleted => this.offlineSimulation.Deleted;

    public bool IsSimulated => this.offlineSimulation.IsSimulated;

    public int ConfigurationVersionId => this.offlineSimulation.ConfigurationVersionId;

    public string ConfigurationVersionName => this.offlineSimulation.ConfigurationVersionName;

    public SimulationType SimulationType => this.offlineSimulation.SimulationType;

    public Guid? HydraulicEventId => this.offlineSimulation.HydraulicEventId;
  }
}
