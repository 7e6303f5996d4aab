/*
 * Holds namespace-wide constants: a trace source named after this namespace and the tag string for
 * spatial rain series.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s;

namespace FendaVia.Influx
{
    [ExcludeFromCodeCoverage
    ]
    internal static class Consts
    {
        public static TraceSource CreateTraceSource()
        {
            return TraceSourceExtensions.Create(typeof(Consts).Namespace);
        }

        public static readonly string SpatialRainSeriesTag = "OfflineRainInput";
    }
}
