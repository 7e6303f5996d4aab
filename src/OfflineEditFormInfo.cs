/*
 * Flattens a data edit form into serializable info objects. The constructor walks each group and
 * its items in order, copying names and, for time series items, the minimum, the maximum and a
 * reference that holds the series id and owner id. The owner id is read by reflection from the
 * item's reference. The group, item and series classes are plain DataMember containers filled only
 * by that constructor.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx;

namespace FendaVia.Influx.OfflineSimulation
{
    public class OfflineEditFormInfo : EntityInfo
    {
        public OfflineEditFormInfo(DataEditForm entity, IModelMetadata metadata)
            :
            base(entity, metadata)
        {
            Groups = new System.Collections.Generic.List<OfflineEditFormGroupInfo>();
            foreach (DataEditFormGroup group in entity.Groups)
            {
                OfflineEditFormGroupInfo groupInfo = new OfflineEditFormGroupInfo();
                groupInfo.Name = group.Name;
                foreach (DataEditFormItem item in group.Items)
                {
                    // Every item yields an entry, but only time series items get limits and a
                    // series reference; other items keep just the name, with TimeSeries, Minimum
                    // and Maximum left null.
                    OfflineEditFormTimeSeriesInfo itemInfo = new OfflineEditFormTimeSeriesInfo();
                    itemInfo.Name = item.Name;
                    DataEditFormTimeSeriesItem timeSeriesItem = item as DataEditFormTimeSeriesItem;
                    if (timeSeriesItem != null)
                    {
                        itemInfo.Minimum = timeSeriesItem.Minimum;
                        itemInfo.Maximum = timeSeriesItem.Maximum;
                        itemInfo.TimeSeries = new ScalarTimeSeriesInfo();
                        itemInfo.TimeSeries.Id = timeSeriesItem.TimeSeriesReference.Id.Value;
                        itemInfo.TimeSeries.OwnerId = GetOwnerId(timeSeriesItem);
                    }
                    groupInfo.Series.Add(itemInfo);
                }
                Groups.Add(groupInfo);
            }
        }

        private Guid? GetOwnerId(DataEditFormTimeSeriesItem dataEditFormItem)
        {
            // Reads the non-public instance field ownerId of the EntityReference by name; a null
            // or non-Guid value becomes Guid.Empty, so the result is never null.
            return typeof(EntityReference).GetField("ownerId", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dataEditFormItem.TimeSeriesReference) as Guid? ?? Guid.Empty;
        }

        [DataMember]
        public System.Collections.Generic.List<OfflineEditFormGroupInfo> Groups { get; set; }
    }

    public class OfflineEditFormGroupInfo
    {

        public OfflineEditFormGroupInfo()
        {
            // Created here so the form constructor can add items to the list directly.
            Series = new System.Collections.Generic.List<OfflineEditFormTimeSeriesInfo>();
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public System.Collections.Generic.List<OfflineEditFormTimeSeriesInfo> Series { get; set; }
    }

    public class OfflineEditFormTimeSeriesInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public double? Minimum { get; set; }

        [DataMember]
        public double? Maximum { get; set; }

        [DataMember]
        public ScalarTimeSeriesInfo TimeSeries { get; set; }
    }

    public class ScalarTimeSeriesInfo
    {
        [DataMember]
        public Guid? Id { get; set; }

        [DataMember]
        public Guid? OwnerId { get; set; }
    }
}
