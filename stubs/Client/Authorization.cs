// Stand-in for the Em2s authorization service: roles and profiles (with their permissions) read from the
// "Roles" and "Profiles" configuration sections, checked against the current user's roles and profiles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FendaVia.Influx.Users;
using Microsoft.Extensions.Configuration;

namespace Lordetro.Em2s.Application.Authorization
{
    public class Permission
    {
        public string Name { get; set; }
    }

    public class Role
    {
        public string Name { get; set; }

        public bool IsAdministrator { get; set; }

        public Permission[] Permissions { get; set; } = Array.Empty<Permission>();
    }

    public class Profile
    {
        public string Name { get; set; }

        public Permission[] Permissions { get; set; } = Array.Empty<Permission>();
    }

    public class HierarchicalPermission
    {
        public HierarchicalPermission(string name, HierarchicalPermission parent = null)
        {
            Name = parent == null ? name : parent.Name + "." + name;
            Parent = parent;
        }

        public string Name { get; }

        public HierarchicalPermission Parent { get; }
    }

    public static class PlatformHierarchicalPermissions
    {
        public static readonly HierarchicalPermission Platform = new("Platform");
        public static readonly HierarchicalPermission DataValidation = new("DataValidation", Platform);
        public static readonly HierarchicalPermission Workspace = new("Workspace", Platform);
        public static readonly HierarchicalPermission WorkspacePublicViewsEdition = new("PublicViewsEdition", Workspace);
    }

    public interface IAuthorizationProvider
    {
        Task<IReadOnlyList<Role>> GetRolesAsync(string[] names);

        Task<IReadOnlyList<Profile>> GetProfilesAsync(string[] names);
    }

    public interface IAuthorizationChecker
    {
        Task<bool> HasProfilePermission(HierarchicalPermission permission);

        Task<bool> IsCurrentUserAdmin();
    }

    public class ConfigurationAuthorizationProvider : IAuthorizationProvider
    {
        private readonly IConfiguration configuration;

        public ConfigurationAuthorizationProvider(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public Task<IReadOnlyList<Role>> GetRolesAsync(string[] names)
        {
            var roles = configuration.GetSection("Roles").Get<Role[]>() ?? Array.Empty<Role>();
            return Task.FromResult<IReadOnlyList<Role>>(roles.Where(r => names.Contains(r.Name, StringComparer.OrdinalIgnoreCase)).ToList());
        }

        public Task<IReadOnlyList<Profile>> GetProfilesAsync(string[] names)
        {
            var profiles = configuration.GetSection("Profiles").Get<Profile[]>() ?? Array.Empty<Profile>();
            return Task.FromResult<IReadOnlyList<Profile>>(profiles.Where(p => names.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList());
        }
    }

    public class AuthorizationChecker : IAuthorizationChecker
    {
        private readonly IUserManagementService userManagementService;
        private readonly IAuthorizationProvider authorizationProvider;

        public AuthorizationChecker(IUserManagementService userManagementService, IAuthorizationProvider authorizationProvider)
        {
            this.userManagementService = userManagementService;
            this.authorizationProvider = authorizationProvider;
        }

        public async Task<bool> HasProfilePermission(HierarchicalPermission permission)
        {
            var user = await userManagementService.GetCurrentUserAsync();
            var profiles = await authorizationProvider.GetProfilesAsync(user.Profiles.SelectMany(p => p.Profiles).ToArray());
            var granted = profiles.SelectMany(p => p.Permissions).Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

            for (var current = permission; current != null; current = current.Parent)
            {
                if (granted.Contains(current.Name))
                {
                    return true;
                }
            }

            return false;
        }

        public async Task<bool> IsCurrentUserAdmin()
        {
            var user = await userManagementService.GetCurrentUserAsync();
            var roles = await authorizationProvider.GetRolesAsync(user.Roles);
            return roles.Any(r => r.IsAdministrator);
        }
    }
}

namespace FendaVia.Influx.Security
{
    using Lordetro.Em2s.Application.Authorization;

    public static class InfluxHierarchicalPermissions
    {
        public static readonly HierarchicalPermission Influx = new("Influx");
        public static readonly HierarchicalPermission Alarms = new("Alarms", Influx);
        public static readonly HierarchicalPermission AlarmsManager = new("Manager", Alarms);
        public static readonly HierarchicalPermission ScenarioViewer = new("ScenarioViewer", Influx);
        public static readonly HierarchicalPermission SynopticManager = new("SynopticManager", Influx);
        public static readonly HierarchicalPermission FluxDiagramManager = new("FluxDiagramManager", Influx);
    }
}
