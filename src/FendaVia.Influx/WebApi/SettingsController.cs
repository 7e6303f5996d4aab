/*
 * Serves GET api/offline/settings/startInfo, which gathers what the client needs at startup into
 * one ApplicationStartInfo. That object holds the user's identity, permission names and feature
 * flags, the unit preferences, the quantity formats, the merged application configuration, the
 * time zone and the activated module names. Units and quantities are read from a configuration
 * repository opened for the last version listed by the offline simulation repository. Stored
 * display-unit choices come from a service resolved in a scope created for each call. Preferences
 * must be built before the quantity formats, because the formats are looked up from the ids of the
 * unit configurations.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx.Client;
using FendaVia.Influx.HydraulicEvent;
using FendaVia.Influx.Model.Hydraulic;
using FendaVia.Influx.OfflineSimulation;
using FendaVia.Influx.Security;
using FendaVia.Influx.Users;

using Lordetro.Em2s.Application.Authorization;
using Lordetro.Em2s.Application.Settings;
using Lordetro.Em2s.Application.Web.API.Configuration;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IServiceProvider = System.IServiceProvider;

namespace FendaVia.Influx.WebApi;

[Route("api/offline/settings")]
[NewtonsoftJsonConvention]
[ApiExplorerSettings(GroupName = "OfflineSimulation")]
public class SettingsController : ControllerBase
{
    public const string ClientFolderName = "Client";
    public const string UserPreferencesSettingKey = "UserPreferences";

    private readonly IOfflineSimulationRepository offlineSimulationRepository;
    private readonly IConfigurationRepositoriesFactory configurationRepositoriesFactory;
    /// <summary>
    /// Used only to create a short-lived scope from which the user settings service is resolved.
    /// </summary>
    private readonly IServiceProvider serviceProvider;
    private readonly IApplicationConfigurationProvider applicationConfigurationProvider;
    private readonly IUserManagementService userManagementService;
    private readonly IModelMetadata modelMetadata;
    private readonly IAuthorizationChecker authorizationChecker;
    private readonly IAuthorizationProvider authorizationProvider;
    private readonly WebAppSettings webAppSettings;

    public SettingsController(
        IServiceProvider serviceProvider,
        IApplicationConfigurationProvider applicationConfigurationProvider,
        IUserManagementService userManagementService,
        IAuthorizationChecker authorizationChecker,
        IAuthorizationProvider authorizationProvider,
        IModelMetadata modelMetadata,
        IOptions<RequestLocalizationOptions> options,
        IOfflineSimulationRepository offlineSimulationRepository,
        IConfigurationRepositoriesFactory configurationRepositoriesFactory,
        IOptions<WebAppSettings> webAppSettings
    )
    {
        // Only these three arguments are checked. The localization options are validated but never
        // stored.
        ValidationHelper.IsNotNull(applicationConfigurationProvider, nameof(applicationConfigurationProvider));
        ValidationHelper.IsNotNull(options, nameof(options));
        ValidationHelper.IsNotNull(webAppSettings.Value, nameof(webAppSettings));

        this.serviceProvider = serviceProvider;
        this.applicationConfigurationProvider = applicationConfigurationProvider;
        this.userManagementService = userManagementService;
        this.authorizationChecker = authorizationChecker;
        this.authorizationProvider = authorizationProvider;
        this.offlineSimulationRepository = offlineSimulationRepository;
        this.configurationRepositoriesFactory = configurationRepositoriesFactory;
        this.modelMetadata = modelMetadata;
        this.webAppSettings = webAppSettings.Value;
    }

    [HttpGet]
    [Route("startInfo")]
    public async Task<ApplicationStartInfo> StartInfo()
    {
        var currentUser = await userManagementService.GetCurrentUserAsync();
        // Role objects are resolved from the user's role names, and profiles from the flattened
        // profile lists of the user's profile groups.
        var userRoles = await authorizationProvider.GetRolesAsync(currentUser.Roles);
        var userProfiles = await authorizationProvider.GetProfilesAsync(
            currentUser.Profiles.SelectMany(x => x.Profiles).ToArray());

        var userRolesPermissions = userRoles.SelectMany(x => x.Permissions).Select(x => x.Name);
        var userProfilesPermissions = userProfiles.SelectMany(x => x.Permissions).Select(x => x.Name);

        // The flags are awaited one after another. EnableToolbarTasks comes from the admin check
        // rather than from a permission.
        var userInfo = new UserInfo()
        {
            LoginName = currentUser.UserName,
            Name = currentUser.FirstName,
            Roles = currentUser.Roles,
            EnableAlarms = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.Alarms),
            EnableAlarmsManagement = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.AlarmsManager),
            EnableToolbarScenarios = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.ScenarioViewer),
            EnableToolbarOnlineValidation = await authorizationChecker.HasProfilePermission(
                PlatformHierarchicalPermissions.DataValidation),
            EnableToolbarTasks = await authorizationChecker.IsCurrentUserAdmin(),
            EnableSynopticEdition = await authorizationChecker.HasProfilePermission(
                InfluxHierarchicalPermissions.SynopticManager),
            EnableFluxDiagramManagment = await authorizationChecker.HasProfilePermission(
                InfluxHierarchicalPermissions.FluxDiagramManager)
        };

        // Concat keeps duplicates, so a permission granted by both a role and a profile appears
        // twice.
        userInfo.Permissions = userRolesPermissions.Concat(userProfilesPermissions).ToArray();

        var userPreferences = GetUserPreferences(currentUser.UserName);

        // Uses the unit configurations just built, so one format is produced for each
        // configuration and in the same order.
        var quantityFormats = GetQuantityFormats(userPreferences.Units);

        var startInfo = new ApplicationStartInfo
        {
            UserInfo = userInfo,
            UserPreferences = userPreferences,
            QuantityFormats = quantityFormats
        };

        // Settings from the provider are merged onto defaults, and Merge returns early when the
        // provider gives null.
        var applicationConfiguration = GetDefaultApplicationConfiguration();
        var settings = applicationConfigurationProvider.GetApplicationConfiguration();
        applicationConfiguration.Merge(currentUser, settings, authorizationChecker);
        startInfo.ApplicationConfiguration = applicationConfiguration;

        startInfo.ExecutionConfiguration = new ApplicationExecutionConfiguration()
        {
            TimeZone = webAppSettings?.Time?.TimeZone
        };

        startInfo.ActivatedModules = ModuleRegistrationMediator.ClientModulesNames.ToArray();

        return startInfo;
    }

    /// <summary>
    /// Builds one unit configuration for each quantity in the latest configuration version, then
    /// replaces a display unit wherever the user's stored DisplayUnitsUserSettings supply one. A
    /// user with no stored settings entity, or no display-unit settings, gets the configured
    /// defaults unchanged.
    /// </summary>
    internal IUserPreferences GetUserPreferences(string loginName)
    {
        // Disposing the scope at method exit also disposes the scoped user settings service.
        using var scope = serviceProvider.CreateScope();
        var userSettingsService = scope.ServiceProvider.GetRequiredService<IUserSettingsService>();
        var userSettingsEntity = userSettingsService.GetUserSettings(loginName, UserPreferencesSettingKey);

        var userPreferences = new UserPreferences();
        // LastOrDefault gives the type's default value when no versions exist, and that value is
        // passed on as is.
        var configVersion = offlineSimulationRepository.GetVersions().LastOrDefault();

        using (var configRepo = configurationRepositoriesFactory.CreateConfigurationRepository(configVersion))
        {
            var dimensions = configRepo.GetEntities<Dimension>(modelMetadata).ToList();

            var allUnits = configRepo.GetEntities<Unit>(modelMetadata).ToList();
            var quantities = configRepo.GetEntities<Quantity>(modelMetadata).ToList();

            userPreferences.Units = this.BuildClientUnitConfiguration(allUnits, quantities);
        }

        var displayUnitsSettings = userSettingsEntity?.GetSettings<DisplayUnitsUserSettings>();
        
        if (displayUnitsSettings == null)
        {
            return userPreferences;
        }

        foreach (var unitConfiguration in userPreferences.Units)
        {
            var configuredDisplayUnit = displayUnitsSettings?.GetDisplayUnit(unitConfiguration);
            if (configuredDisplayUnit != null)
            {
                unitConfiguration.DisplayUnit = configuredDisplayUnit;
            }
        }

        return userPreferences;
    }

    /// <summary>
    /// Throws NotSupportedException listing every unit without a dimension, for example "m,kg" when
    /// two units lack one. Each quantity with a unit then yields its base unit, its default display
    /// unit and all units sharing the base unit's dimension id, which includes the base unit
    /// itself. Quantities without a unit are skipped, and the result is sorted by Name.
    /// </summary>
    private ClientUnitConfiguration[] BuildClientUnitConfiguration(
        List<Unit> allUnits,
        List<Quantity> quantities)
    {
        var ret = new List<ClientUnitConfiguration>();
        var unitsHavingNoDimension = allUnits.Where(u => u.Dimension == null).ToArray();

        if (unitsHavingNoDimension.Any())
        {
            throw new NotSupportedException(
                $"Invalid units configuration: '{string.Join(",", unitsHavingNoDimension.Select(a => a.Name))}', dimension is missing");
        }

        var displayConfigurationProperty = this.GetDisplayConfigurationProperty(quantities);

        foreach (var quantity in quantities.Where(e => e.Unit != null))
        {
            var configuredUnits = new List<Unit>();

            if (quantity.Unit?.Dimension != null)
            {
                // The null-forgiving operator relies on the throw above, which leaves every unit
                // in allUnits with a dimension.
                configuredUnits = allUnits.Where(u => u.Dimension!.Id == quantity.Unit.Dimension.Id).ToList();
            }

            // Found once for the whole list, then applied to each quantity.
            var defaultDisplayUnit = GetConfigurationDisplayUnit(quantity, displayConfigurationProperty);

            ret.Add(
                new ClientUnitConfiguration(
                    quantity,
                    new ClientUnit(quantity.Unit),
                    new ClientUnit(defaultDisplayUnit),
                    configuredUnits.Select(u => new ClientUnit(u)))
            );
        }

        return ret.OrderBy(e => e.Name).ToArray();
    }

    private ApplicationConfiguration GetDefaultApplicationConfiguration()
    {
        return new ApplicationConfiguration
        {
            Map = new MapConfiguration(),
            Chart = ChartConfiguration.CreateFromCurrent(),
            MenuItems = new ClientMainMenuItem[0]
        };
    }

    /// <summary>
    /// Returns null for an empty list. Otherwise it returns the single persistable Quantity
    /// property whose data member name is DisplayConfiguration, or null when there is none, and
    /// SingleOrDefault throws if two properties match.
    /// </summary>
    private PropertyMetadata? GetDisplayConfigurationProperty(List<Quantity> quantities)
    {
        var metadata = this.modelMetadata.GetTypeMetadata(typeof(Quantity));
        if (quantities.Count == 0)
        {
            return null;
        }

        return metadata.Properties.SingleOrDefault(p => p.IsConfigurationPersistable && p.DataMemberName == "DisplayConfiguration");
    }

    /// <summary>
    /// Falls back to the quantity's own unit when the property is absent, when its value is not a
    /// QuantityDisplayConfiguration, or when that configuration has no DisplayUnit.
    /// </summary>
    private static Unit? GetConfigurationDisplayUnit(Quantity quantity, PropertyMetadata? displayConfigurationProperty)
    {
        return displayConfigurationProperty is null
            ? quantity.Unit
            : (displayConfigurationProperty.GetValue(quantity) as QuantityDisplayConfiguration)?.DisplayUnit ?? quantity.Unit;
    }

    /// <summary>
    /// Opens its own repository for the latest version and loads each quantity by the unit
    /// configuration's Id, so those ids must be quantity ids.
    /// </summary>
    private QuantityFormat[] GetQuantityFormats(ClientUnitConfiguration[] units)
    {
        var configVersion = offlineSimulationRepository.GetVersions().LastOrDefault();

        using var configRepo = configurationRepositoriesFactory.CreateConfigurationRepository(configVersion);
        var quantityFormatList = new List<QuantityFormat>();
        foreach (var unit in units)
        {
            var quantity = configRepo.GetEntity<Quantity>(unit.Id, modelMetadata);
            var quantityFormat = QuantityFormat.GetQuantityFormat(quantity);

            quantityFormatList.Add(quantityFormat);
        }

        return quantityFormatList.ToArray();
    }
}
