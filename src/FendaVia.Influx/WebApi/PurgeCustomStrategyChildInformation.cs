/*
 * A serializable copy of one custom purge strategy child. The internal constructor copies the name
 * and the scalar and spatial purge items, and wraps each applicable model in a ClientEntity.
 */
namespace FendaVia.Influx.WebApi;

using System.Collections.ObjectModel;
using System.Runtime.Serialization;

public class PurgeCustomStrategyChildInformation
{
    /// <summary>
    /// Leaves ApplicableModels null. Only the converting constructor creates the collection.
    /// </summary>
    public PurgeCustomStrategyChildInformation()
    {        
    }

    internal PurgeCustomStrategyChildInformation(PurgeCustomStrategyChild original)
    {
        this.Name = original.Name;
        this.ScalarData = original.ScalarData;
        this.SpatialData = original.SpatialData;
        // A new collection is always created, so an empty source gives an empty collection, not
        // null. Items keep the source's enumeration order.
        this.ApplicableModels = new Collection<ClientEntity>();

        foreach (var item in original.ApplicableModels)
        {
            this.ApplicableModels.Add(new ClientEntity(item));
        }
    }

    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public PurgeStrategyItem ScalarData { get; set; }

    [DataMember]
    public PurgeStrategyItem SpatialData { get; set; }

    [DataMember]
    public Collection<ClientEntity> ApplicableModels { get; set; }
}
