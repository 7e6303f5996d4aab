using System;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Base class representing a <see cref="DataSample{T}" />.
    /// </summary>
    public class DataSampleItem<T> : DataSample<T>
    {
        /// <summary>
        /// Instantiates a new <see cref="DataSampleItem{T}" /> instance.
        /// </summary>
        public DataSampleItem()
            : base(DateTimeHelper.UtcMinValueInSeconds, default!)
        {
        }

        /// <summary>
        /// Instantiates a new <see cref="DataSampleItem{T}" /> instance from another <see cref="DataSample{T}" />.
        /// </summary>
        /// <param name="input">The input <see cref="DataSample{T}" />.</param>
        public DataSampleItem(DataSample<T> input)
            : base(input.Time, input.Value, input.Status)
        {
            // The new properties hide the base ones, so they are filled separately; code using a
            // DataSample reference reads the base values, which later assignments here do not
            // change.
            Time = input.Time;
            Value = input.Value;
        }

        /// <inheritdoc />
        public new DateTime Time { get; set; }

        /// <inheritdoc />
        public new T? Value { get; set; }
    }
}
