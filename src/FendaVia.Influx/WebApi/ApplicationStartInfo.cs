/*
 * A serializable container for everything a client gets at start-up: quantity formats, application
 * and execution configuration, user info and preferences, activated module names, and the
 * simulations selected for multi-display.
 */
namespace FendaVia.Influx.WebApi;

using System.Runtime.Serialization;
using FendaVia.Influx.Simulation;
using FendaVia.Influx.Users;

public class ApplicationStartInfo
{
    [DataMember]
    public QuantityFormat[] QuantityFormats { get; set; } = Array.Empty<QuantityFormat>();

    [DataMember]
    public ApplicationConfiguration ApplicationConfiguration { get; set; }

    [DataMember]
    public ApplicationExecutionConfiguration ExecutionConfiguration { get; set; }

    [DataMember]
    public UserInfo UserInfo { get; set; }

    [DataMember]
    public IUserPreferences UserPreferences { get; set; }

    [DataMember]
    public string[] ActivatedModules { get; set; }

    [DataMember]
    public SimulationInfo[] SelectedSimulationsForMultiDisplay { get; set; }
}
