// Stand-in registration of what the Influx web platform's users, authorization, user settings and client
// services need (their classes are registered by AddPlatformStandIns): the HTTP context, the web application
// settings and the identity-server options (from configuration).
using FendaVia.Influx.WebApi;
using Lordetro.Em2s.Identity;
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class WebStandInServiceCollectionExtensions
    {
        public static IServiceCollection AddUsersStandIn(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            services.AddOptions<WebAppSettings>().BindConfiguration("WebAppSettings");
            services.AddSingleton(provider =>
            {
                var section = provider.GetRequiredService<IConfiguration>().GetSection("IdentityServer");
                return section.Exists() ? section.Get<IdentityServerResourceOptions>() : null;
            });

            return services;
        }
    }
}
