// Stand-in for the Influx web API convention that makes a controller answer with Newtonsoft JSON: its object
// results are written by a Newtonsoft.Json output formatter, whatever the application's default formatter is.
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Formatters;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace FendaVia.Influx.WebApi
{
    [AttributeUsage(AttributeTargets.Class)]
    public class NewtonsoftJsonConventionAttribute : Attribute, IResultFilter
    {
        private static readonly NewtonsoftOutputFormatter Formatter = new();

        public void OnResultExecuting(ResultExecutingContext context)
        {
            if (context.Result is ObjectResult result)
            {
                result.Formatters.Clear();
                result.Formatters.Add(Formatter);
            }
        }

        public void OnResultExecuted(ResultExecutedContext context)
        {
        }

        private sealed class NewtonsoftOutputFormatter : TextOutputFormatter
        {
            private static readonly JsonSerializerSettings Settings = new()
            {
                ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() }
            };

            public NewtonsoftOutputFormatter()
            {
                SupportedMediaTypes.Add("application/json");
                SupportedEncodings.Add(Encoding.UTF8);
            }

            public override Task WriteResponseBodyAsync(OutputFormatterWriteContext context, Encoding selectedEncoding)
            {
                return context.HttpContext.Response.WriteAsync(JsonConvert.SerializeObject(context.Object, Settings), selectedEncoding);
            }
        }
    }
}
