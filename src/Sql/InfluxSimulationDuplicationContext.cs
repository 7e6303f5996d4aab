/*
 * Holds the settings for duplicating simulation time series of one value type: the start and end
 * times, the converter for stored values, and the list of series collected.
 */
using System;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.OfflineSimulation.Sql
{
    internal class InfluxSimulationDuplicationContext<T>
    {
        public InfluxSimulationDuplicationContext(
            DateTime start,
            DateTime end,
            IDataSampleConverter<T> converter)
        {
            Start = start;
            End = end;
            Converter = converter;
            Series = new System.Collections.Generic.List<TimeSeriesBase<T>>();
        }

        public DateTime Start { get; private set; }

        public DateTime End { get; private set; }

        public IDataSampleConverter<T> Converter { get; private set; }

        public System.Collections.Generic.List<TimeSeriesBase<T>> Series { get; private set; }

        /// <summary>
        /// The only setting that can change after construction; it is false unless set.
        /// </summary>
        public bool CopyForecastDataSamples { get; set; }
    }
}
