/*
 * Rebuilds a SpatialField from a SQL column holding compressed bytes; the bytes are decompressed
 * first, then deserialized by the binary serializer.
 */
using System;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.Sql;

namespace FendaVia.Influx.OfflineSimulation.Sql
{
    internal class DataSampleSpatialFieldConverter : IDataSampleConverter<SpatialField>
    {
        public SpatialField Convert(object value)
        {
            return SpatialFieldBinarySerializer.Instance.Deserialize(CompressionHelper.DecompressBytes((byte[])value));
        }
    }
}
