/*
 * Carries five boolean feature switches serialized as data members, each false on a new instance
 * until set.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi;

public class ApplicationConfigurationEnabledFeatures
{
    public ApplicationConfigurationEnabledFeatures()
    { }

    [DataMember]
    public bool HasSQLReports { get; set; }

    [DataMember]
    public bool UserReports { get; set; }

    [DataMember]
    public bool HasDataImport { get; set; }

    [DataMember]
    public bool HasSandreExport { get; set; }

    [DataMember]
    public bool HasDataEditForms { get; set; }
}
