/*
 * Converts a raw SQL column value to double by a direct unboxing cast.
 */
using System;

namespace FendaVia.Influx.OfflineSimulation.Sql
{
    internal class DataSampleDoubleConverter : IDataSampleConverter<double>
    {
        public double Convert(object value)
        {
            return (double)value;
        }
    }
}
