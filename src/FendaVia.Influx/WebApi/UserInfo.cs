/*
 * A serializable description of the current user: login and display names, feature switches for
 * alarms, toolbar items, synoptic editing, scenario creation and flux diagrams, and lists of
 * permission and role names.
 */
namespace FendaVia.Influx.WebApi;

using System.Runtime.Serialization;

public class UserInfo
{
    [DataMember]
    public string LoginName { get; set; }

    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public bool EnableAlarms { get; set; }

    [DataMember]
    public bool EnableAlarmsManagement { get; set; }

    [DataMember]
    public bool EnableToolbarScenarios { get; set; }

    [DataMember]
    public bool EnableToolbarOnlineValidation { get; set; }

    [DataMember]
    public bool EnableToolbarTasks { get; set; }

    [DataMember]
    public bool EnableSynopticEdition { get; set; }

    [DataMember]
    public bool EnableOperatorScenarioCreation { get; set; }

    [DataMember]
    public string[] Permissions { get; set; }

    [DataMember]
    public string[] Roles { get; set; }

    [DataMember]
    public bool EnableFluxDiagramManagment { get; set; }
}
