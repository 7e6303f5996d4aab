/*
 * Passes event adds and deletes straight to the repository. It also reports that an event was
 * archived for a simulation by sending an HTTP POST to the configured Influx endpoint. The
 * notification puts the simulation id into a small JSON body and builds the URL from the base URL
 * plus a path that contains the event id. It sends the request with the configured API key header.
 * A response outside 200–299 that comes back without an exception is only logged. A thrown
 * exception is logged and rethrown to the caller.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;

namespace FendaVia.Influx.OfflineSimulation
{
    public class HydraulicEventService : IHydraulicEventService
    {
        /// <summary>
        /// {0} receives the event Guid in its default hyphenated format.
        /// </summary>
        private const string NotifyHydraulicEventArchivedRelativeUri = "external/hydraulicEvents/{0}";

        private readonly IHydraulicEventRepository hydraulicEventRepository;
        private readonly OfflineApplicationSettings offlineApplicationSettings;
        private readonly ILogger<HydraulicEventService> logger;

        [ExcludeFromCodeCoverage]
        public HydraulicEventService(IHydraulicEventRepository hydraulicEventRepository,
            IOptions<OfflineApplicationSettings> offlineApplicationSettings, ILogger<HydraulicEventService> logger)
        {
            this.hydraulicEventRepository = hydraulicEventRepository;
            // Settings are read once here, and this instance keeps using that snapshot.
            this.offlineApplicationSettings = offlineApplicationSettings.Value;
            this.logger = logger;
        }

        public void AddHydraulicEvent(HydraulicEvent hydraulicEvent)
        {
            hydraulicEventRepository.AddHydraulicEvent(hydraulicEvent);
        }

        public void DeleteHydraulicEvent(Guid hydraulicEventId)
        {
            hydraulicEventRepository.DeleteHydraulicEvent(hydraulicEventId);
        }


        [ExcludeFromCodeCoverage]
        public void NotifyHydraulicEventArchived(Guid hydraulicEventId, int simulationId)
        {
            // For simulationId 42 the body is {"SimulationId":42}, since the anonymous type's
            // property name becomes the JSON key.
            var jsonModel = JsonConvert.SerializeObject(new { SimulationId = simulationId });

            var content = System.Text.Encoding.UTF8.GetBytes(jsonModel);
            var relativePath = string.Format(NotifyHydraulicEventArchivedRelativeUri, hydraulicEventId);

            InvokeApi(relativePath, content);
        }
        
        [ExcludeFromCodeCoverage]
        private void InvokeApi(string relativePath, byte[] content)
        {
            var uriBuilder = new UriBuilder(offlineApplicationSettings.InfluxBaseUrl);
            // The relative path is appended to whatever path the base URL already has, rather than
            // replacing it.
            uriBuilder.Path = Path.Combine(uriBuilder.Path, relativePath);

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri.AbsoluteUri);
                request.ContentType = "application/json; charset=utf-8";
                request.Method = HttpMethod.Post.ToString();
                request.Headers.Add("X-Api-Key", offlineApplicationSettings.InfluxApiKey);
                // ContentLength must equal the number of bytes written to the request stream
                // below. The whole array is written in one call, so the two agree.
                request.ContentLength = content.Length;

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(content, 0, content.Length);
                }

                // GetResponse sends the request and waits for the reply. The using block releases
                // the response and its connection.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (!IsSuccessStatusCode(response.StatusCode))
                    {
                        logger.LogError($"Hydraulic Event : Error when invoking api url '{uriBuilder.Uri.AbsoluteUri}'. Response status code = '{(int)response.StatusCode}'.");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Hydraulic Event : Error when calling UD App when notifying that the hydraulic event is archived.  URL :'" + uriBuilder.Uri.AbsoluteUri + "'.");
                // A bare throw keeps the original stack trace, so the caller decides what a failed
                // notification means.
                throw;
            }
        }

        [ExcludeFromCodeCoverage]
        private static bool IsSuccessStatusCode(HttpStatusCode statusCode)
        {
            var statusCodeAsInt = (int)statusCode;
            // The range is inclusive: 200 and 299 count as success, 300 does not.
            return statusCodeAsInt >= 200 && statusCodeAsInt <= 299;
        }
    }
}
