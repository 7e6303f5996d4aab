// Stand-in registration of the users, authorization, user settings, client and identity services of the
// Influx web platform (the sign-in host program and the identity server are read from configuration).
using FendaVia.Influx.Client;
using FendaVia.Influx.Users;
using FendaVia.Influx.WebApi;
using Lordetro.Em2s.Application.Authorization;
using Lordetro.Em2s.Identity;
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class WebStandInServiceCollectionExtensions
    {
        public static IServiceCollection AddUsersStandIn(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            services.AddSingleton<IUserManagementService, ConfigurationUserManagementService>();
            services.AddSingleton<IAuthorizationProvider, ConfigurationAuthorizationProvider>();
            services.AddSingleton<IAuthorizationChecker, AuthorizationChecker>();
            services.AddSingleton<IClientService, ConfigurationClientService>();
            services.AddScoped<IUserSettingsService, SqlUserSettingsService>();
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
