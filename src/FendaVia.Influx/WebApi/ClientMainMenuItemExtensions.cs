/*
 * Tells which navigation targets a menu item carries. Each check treats null, empty and
 * whitespace-only text as absent, and more than one check can be true for the same item.
 */
namespace FendaVia.Influx.WebApi;

public static class ClientMainMenuItemExtensions
{
    public static bool IsRouterLink(this ClientMainMenuItem clientMenuItem)
    {
        return !string.IsNullOrWhiteSpace(clientMenuItem.RouterLink);
    }

    public static bool IsExternalUrl(this ClientMainMenuItem clientMenuItem)
    {
        return !string.IsNullOrWhiteSpace(clientMenuItem.ExternalUrl);
    }

    public static bool HasViewId(this ClientMainMenuItem clientMenuItem)
    {
        return !string.IsNullOrWhiteSpace(clientMenuItem.ViewId);
    }
}
