// Stand-in for the Influx environment (data directory, trace sources, URL paths) and the web service
// argument validation helper.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

[assembly: AssemblyCopyright("Copyright (c) FendaVia")]

namespace FendaVia.Influx
{
    public static class InfluxEnvironment
    {
        public static string DataDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "Data");
    }

    public static class PathHelper
    {
        public static string CombineUrl(string baseUrl, string relativeUrl)
        {
            return baseUrl.TrimEnd('/') + "/" + relativeUrl.TrimStart('/');
        }
    }

    public static class TraceSourceExtensions
    {
        public static TraceSource Create(string name)
        {
            return new TraceSource(name);
        }

        public static void TraceError(this TraceSource traceSource, string message)
        {
            traceSource.TraceEvent(TraceEventType.Error, 0, message);
        }
    }
}

namespace FendaVia.Influx.Client
{
    public static class WebServiceValidationHelper
    {
        public static void IsNotNull(object value, string parameterName)
        {
            FendaVia.Em2s.ValidationHelper.IsNotNull(value, parameterName);
        }
    }
}
