/*
 * Turns the current row of a SqlDataReader into a data sample, converting the value column through
 * the supplied converter.
 */
using System;
using Microsoft.Data.SqlClient;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.OfflineSimulation.Sql
{
    internal class DataSampleReader<T>
    {
        public DataSampleReader(IDataSampleConverter<T> converter)
        {
            this.converter = converter;
        }

        public DataSample<T> ReadObservedSample(SqlDataReader reader)
        {
            object value = reader.GetValue(1);
            T newValue = converter.Convert(value);
            // The stored timestamp is relabelled as UTC from its ticks, with no time zone shift.
            DateTime timestamp = new DateTime(reader.GetDateTime(0).Ticks, DateTimeKind.Utc);
            DateTime forecastTimestamp = new DateTime(reader.GetDateTime(3).Ticks, DateTimeKind.Utc);
            // Columns read: 0 is the timestamp, 1 the value, 4 a byte cast to DataSampleQuality
            // and 5 a boolean flag.
            return InfluxDataSampleHelper.CreateRaw(DateTime.SpecifyKind(timestamp, DateTimeKind.Utc), newValue, reader.GetBoolean(5), (DataSampleQuality)reader.GetByte(4));
        }

        public ForecastDataSample<T> ReadForecastSample(SqlDataReader reader)
        {
            throw new NotImplementedException("Em2s 3.0 migration.");
        }

        private readonly IDataSampleConverter<T> converter;
    }
}
