/*
 * Converts an untyped value into T. The interface is internal to its assembly.
 */
namespace FendaVia.Influx.OfflineSimulation
{
    internal interface IDataSampleConverter<T>
    {
        T Convert(object value);
    }
}
