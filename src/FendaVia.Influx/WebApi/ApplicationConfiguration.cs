/*
 * Builds the application configuration sent to the client by overlaying an optional settings
 * object onto an existing instance. Branding strings are replaced only by non-blank values, and
 * the map's background layers and the chart are replaced when supplied. Supplied menu items are
 * filtered by the user's roles, given sequential orders where none is set, appended to the current
 * items and sorted. Role filtering is skipped for users holding the public views edition profile
 * permission. Merge needs Map and MenuItems to be non-null when the settings carry those parts.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Client;
using FendaVia.Influx.HydraulicEvent;
using FendaVia.Influx.Model.Hydraulic;
using FendaVia.Influx.Users;

using Lordetro.Em2s.Application.Authorization;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi;

public class ApplicationConfiguration
{
    /// <summary>
    /// Seeds the suite and brand names, so they survive a Merge whose settings leave those fields
    /// blank.
    /// </summary>
    public ApplicationConfiguration()
    {
        ProductSuiteName = "Aquadvanced";
        ProductBrandName = "Urban Drainage";
    }

    [DataMember]
    public string ProductSuiteName { get; set; }

    [DataMember]
    public string ProductBrandName { get; set; }

    [DataMember]
    public string ProductLogo { get; set; }

    [DataMember]
    public MapConfiguration Map { get; set; }

    [DataMember]
    public ChartConfiguration Chart { get; set; }

    [DataMember]
    public ClientMainMenuItem[] MenuItems { get; set; }

    [DataMember]
    public ClientColorScale[] ColorScales { get; set; }

    /// <summary>
    /// Null settings leave the instance unchanged. A branding string is taken from settings only
    /// when it is not null, empty or whitespace, so a settings ProductLogo of " " keeps the current
    /// logo.
    /// </summary>
    public void Merge(User user, ApplicationConfiguration? settings, IAuthorizationChecker authorizationChecker)
    {
        if (settings == null)
        {
            return;
        }

        this.ProductLogo = !string.IsNullOrWhiteSpace(settings.ProductLogo) ? settings.ProductLogo : this.ProductLogo;
        this.ProductSuiteName = !string.IsNullOrWhiteSpace(settings.ProductSuiteName) ? settings.ProductSuiteName : this.ProductSuiteName;
        this.ProductBrandName = !string.IsNullOrWhiteSpace(settings.ProductBrandName) ? settings.ProductBrandName : this.ProductBrandName;

        if (settings.Map?.BackgroundLayers != null)
        {
            // Only the background layers are copied, so this.Map must already exist, and the other
            // map fields keep their current values.
            this.Map.BackgroundLayers = settings.Map.BackgroundLayers;
        }

        if (settings.Chart != null)
        {
            // The chart is replaced as a whole, not merged field by field.
            this.Chart = settings.Chart;
        }

        if (settings.MenuItems != null)
        {
            this.MenuItems = this.PrepareMainMenuItems(settings.MenuItems, user, authorizationChecker);
        }
    }

    /// <summary>
    /// Returns fresh copies of the items that pass the role rule, filtering children first, so a
    /// child list is filtered even when its parent is then dropped. An item is kept when the user
    /// has the public views edition permission, when it declares no roles, or when any of its roles
    /// equals one of the user's roles. The result is built eagerly into a list, so a caller's
    /// changes to the copies' Order persist across later enumerations.
    /// </summary>
    internal static IEnumerable<ClientMainMenuItem> FilterUsingUserRoles(
        User user, ClientMainMenuItem[] items, IAuthorizationChecker authorizationChecker)
    {
        var ret = new List<ClientMainMenuItem>();

        foreach (var item in items)
        {
            var menuItem = new ClientMainMenuItem
            {
                Id = item.Id,
                Description = item.Description,
                ExternalUrl = item.ExternalUrl,
                IconName = item.IconName,
                LocalizableTitle = item.LocalizableTitle,
                Order = item.Order,
                Roles = item.Roles,
                RouterLink = item.RouterLink,
                Title = item.Title,
                ViewId = item.ViewId
            };

            if (item.Children != null)
            {
                menuItem.Children = FilterUsingUserRoles(user, item.Children, authorizationChecker).ToArray();
            }

            // The permission check is awaited synchronously and repeated for every item at every
            // nesting level.
            if (!authorizationChecker.HasProfilePermission(PlatformHierarchicalPermissions.WorkspacePublicViewsEdition)
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult() &&
                item.Roles != null && item.Roles.Length > 0)
            {
                if (!item.Roles.Any(itemRole => user.Roles.Any(userRole => userRole == itemRole)))
                {
                    continue;
                }
            }

            ret.Add(menuItem);
        }

        return ret;
    }

    /// <summary>
    /// Reads menu items from the client service, passing true, and returns those that pass the role
    /// filter as an array.
    /// </summary>
    internal static ClientMainMenuItem[] GetMainMenuItems(
        IClientService clientService, User user, IAuthorizationChecker authorizationChecker)
    {
        var items = clientService.GetMenuItems(true);

        return FilterUsingUserRoles(user, items, authorizationChecker).ToArray();
    }

    /// <summary>
    /// Lazy variant for MainMenuItem input with the same keep rule. Each enumeration builds new
    /// ClientMainMenuItem copies and runs the permission check again, so changes made to yielded
    /// items do not carry over to a later enumeration.
    /// </summary>
    private static IEnumerable<ClientMainMenuItem> FilterUsingUserRoles(
        User user, MainMenuItem[] items, IAuthorizationChecker authorizationChecker)
    {
        foreach (var item in items)
        {
            var menuItem = new ClientMainMenuItem(item);

            if (item.Children != null)
            {
                menuItem.Children = FilterUsingUserRoles(user, item.Children, authorizationChecker).ToArray();
            }

            if (authorizationChecker.HasProfilePermission(PlatformHierarchicalPermissions.WorkspacePublicViewsEdition)
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult() ||
                item.Roles == null || item.Roles.Length == 0)
            {
                yield return menuItem;
            }
            else
            {
                if (item.Roles.Any(menuRole => user.Roles.Any(userRole => userRole == menuRole)))
                {
                    yield return menuItem;
                }
            }
        }
    }

    /// <summary>
    /// Throws when any supplied item is null. Otherwise it filters the remaining items, fills in
    /// missing orders and merges them with the current MenuItems.
    /// </summary>
    private ClientMainMenuItem[] PrepareMainMenuItems(
        ClientMainMenuItem[] settingsMainMenuItems, User user, IAuthorizationChecker authorizationChecker)
    {
        if (settingsMainMenuItems.Any(item => item == null))
        {
            throw new InvalidOperationException("No menu item can be null in application settings file.");
        }

        var filteredItems = FilterUsingUserRoles(user, settingsMainMenuItems, authorizationChecker);

        // An item with Order 0 gets the number after the last order seen, and an explicit order
        // resets the counter. For example, orders 0, 0, 5, 0 become 1, 2, 5, 6.
        var menuOrderCounter = 0;
        foreach (var filteredItem in filteredItems)
        {
            if (filteredItem.Order == 0)
            {
                filteredItem.Order = menuOrderCounter + 1;
                menuOrderCounter++;
            }
            else
            {
                menuOrderCounter = filteredItem.Order;
            }
        }

        // MenuItems must be non-null here. The default configuration built in SettingsController
        // supplies an empty array.
        var menuItems = MenuItems.ToList();
        menuItems.AddRange(filteredItems);

        // The second OrderBy sorts the whole sequence again by Order. Because LINQ ordering is
        // stable, items with equal Order stay in Title order.
        return menuItems.OrderBy(i => i.Title).OrderBy(i => i.Order).ToArray();
    }
}
