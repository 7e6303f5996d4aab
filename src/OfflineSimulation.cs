/*
 * Holds one offline simulation's record: its period, creation time, status flags, configuration
 * version, template link, visualization address, simulation type and rainfalls. The three date
 * properties pass every incoming value through the same two ValidationHelper checks before storing
 * it in their backing field, while the other properties are plain storage. The template is kept as
 * a nullable Guid, and SimulationTemplateIdentifier is a string view over that same value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.Simulation;
using FendaVia.Em2s.Sql;
using FendaVia.Influx.Sql;

namespace FendaVia.Influx.OfflineSimulation
{
  public class OfflineSimulation
  {
    private DateTime start;
    private DateTime? end;
    private DateTime creationDate;

    public int Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public DateTime Start
    {
      get => this.start;
      set
      {
        ValidationHelper.HasNoMillisecond(value);
        ValidationHelper.IsUtcDateTime(value);
        this.start = value;
      }
    }

    public DateTime? End
    {
      get => this.end;
      set
      {
        ValidationHelper.HasNoMillisecond(value);
        ValidationHelper.IsUtcDateTime(value);
        this.end = value;
      }
    }

    public DateTime CreationDate
    {
      get => this.creationDate;
      // Only code in this assembly can set the creation time, and it goes through the same checks
      // as Start and End.
      internal set
      {
        ValidationHelper.HasNoMillisecond(value);
        ValidationHelper.IsUtcDateTime(value);
        this.creationDate = value;
      }
    }

    public bool IsArchived { get; set; }

    public bool IsOnline { get; set; }

    public int ConfigurationVersionId { get; set; }

    public string ConfigurationVersionName { get; set; }

    public bool IsInError { get; set; }

    public bool IsSimulated { get; set; }

    public bool IsInitialized { get; set; }

    public bool IsLocked { get; set; }

    public bool Deleted { get; set; }

    public string ErrorMessage { get; set; }

    [DataMember]
    public string SimulationTemplateName { get; set; }

    public Guid? SimulationTemplateId { get; set; }

    [DataMember]
    public string VisualizationUrl { get; set; }

    /// <summary>
    /// String form of SimulationTemplateId. Null, empty or whitespace text clears the id, and any
    /// other text goes to Guid.Parse, which throws FormatException if it is not a Guid. Reading
    /// returns the Guid's default hyphenated form, or null when no template is set.
    /// </summary>
    public string SimulationTemplateIdentifier
    {
      get => this.SimulationTemplateId?.ToString();
      set
      {
        if (!string.IsNullOrWhiteSpace(value))
          this.SimulationTemplateId = Guid.Parse(value);
        else
          this.SimulationTemplateId = null;
      }
    }

    [DataMember]
    public bool ReferenceRainfall { get; set; }

    [DataMember]
    public SimulationType SimulationType { get; set; }

    [DataMember]
    public Guid? HydraulicEventId { get; set; }

    public IReadOnlyCollection<SimulationRainfall> Rainfalls { get; set; }

    public override string ToString() => this.Name;
  }
}
