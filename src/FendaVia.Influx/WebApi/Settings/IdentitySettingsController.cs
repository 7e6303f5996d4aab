/*
 * Exposes an anonymous GET endpoint at api/identity/settings that tells a client how to reach the
 * identity server. It builds the response from the injected resource options and the application
 * info looked up by application name. Without options it answers 404.
 */
namespace FendaVia.Influx.WebApi.Settings;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Lordetro.Em2s.Identity;

[Route("api/identity")]
[AllowAnonymous]
[NewtonsoftJsonConvention]
[ApiExplorerSettings(GroupName = "UrbanDrainage")]
public class IdentitySettingsController : ControllerBase
{
    private readonly IdentityServerResourceOptions identityServerResourceOptions;

    /// <summary>
    /// With this constructor the options field stays null, and GetIdentitySettings then returns
    /// NotFound.
    /// </summary>
    public IdentitySettingsController()
    {
    }

    public IdentitySettingsController(
        IdentityServerResourceOptions identityServerResourceOptions)
    {
        this.identityServerResourceOptions = identityServerResourceOptions;
    }

    [HttpGet("settings")]
    public ActionResult<IdentityServerClientOptions> GetIdentitySettings()
    {
        if (this.identityServerResourceOptions == null)
        {
            return this.NotFound();
        }

        // The client id, scope name and application id all come from the application info
        // registered under the configured application name.
        var identityApplicationInfo = IdentityApplicationInfo.Get(this.identityServerResourceOptions.ApplicationName);

        return new IdentityServerClientOptions
        {
            Authority = this.identityServerResourceOptions.Authority.ToString(),
            ClientId = identityApplicationInfo.ApplicationClientId,
            ScopeClaim = identityApplicationInfo.ApiResourceScopeName,
            Secret = this.User?.Identity?.IsAuthenticated == true ? this.identityServerResourceOptions.ApplicationSecret : null,
            ApplicationId = identityApplicationInfo.Name
        };
    }
}
