/*
 * Carries the identity server settings that IdentitySettingsController returns to clients.
 */
namespace FendaVia.Influx.WebApi.Settings;

public class IdentityServerClientOptions
{
    public string Authority { get; set; }

    public string ClientId { get; set; }

    public string ScopeClaim { get; set; }

    public string Secret { get; set; }

    public string ApplicationId { get; set; }
}
