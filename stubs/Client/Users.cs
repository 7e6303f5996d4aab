// Stand-in for the Influx users service (sign-in host program): users read from the "Users" configuration
// section, the current user taken from the HTTP request or, without one, the built-in system user.
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using FendaVia.Em2s.Sql;
using FendaVia.Influx.Client;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace FendaVia.Influx.Users
{
    public class User
    {
        public string UserName { get; set; }

        public string FirstName { get; set; }

        public string[] Roles { get; set; } = Array.Empty<string>();

        public UserProfileAssignment[] Profiles { get; set; } = Array.Empty<UserProfileAssignment>();
    }

    public class UserProfileAssignment
    {
        public string[] Profiles { get; set; } = Array.Empty<string>();
    }

    public static class BuiltinUsers
    {
        public static readonly IPrincipal Em2sSystem =
            new GenericPrincipal(new GenericIdentity("Em2sSystem", "Builtin"), Array.Empty<string>());
    }

    public interface IUserManagementService
    {
        Task<User> GetCurrentUserAsync();
    }

    public class ConfigurationUserManagementService : IUserManagementService
    {
        private readonly IConfiguration configuration;
        private readonly IHttpContextAccessor httpContextAccessor;

        public ConfigurationUserManagementService(IConfiguration configuration, IHttpContextAccessor httpContextAccessor)
        {
            this.configuration = configuration;
            this.httpContextAccessor = httpContextAccessor;
        }

        public Task<User> GetCurrentUserAsync()
        {
            var identity = httpContextAccessor.HttpContext?.User?.Identity;
            var userName = identity is { IsAuthenticated: true } ? identity.Name : BuiltinUsers.Em2sSystem.Identity!.Name;
            var user = configuration.GetSection("Users").Get<User[]>()?
                .FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));

            return Task.FromResult(user ?? new User { UserName = userName, FirstName = userName });
        }
    }

    public interface IUserPreferences
    {
        ClientUnitConfiguration[] Units { get; set; }
    }

    public class UserPreferences : IUserPreferences
    {
        public ClientUnitConfiguration[] Units { get; set; } = Array.Empty<ClientUnitConfiguration>();
    }

    public class UserSettings
    {
        public string Value { get; set; }

        public T GetSettings<T>()
        {
            return string.IsNullOrEmpty(Value) ? default : JsonConvert.DeserializeObject<T>(Value);
        }
    }

    public class DisplayUnitsUserSettings
    {
        public System.Collections.Generic.Dictionary<Guid, Guid> DisplayUnits { get; set; } = new();

        public ClientUnit GetDisplayUnit(ClientUnitConfiguration unitConfiguration)
        {
            return DisplayUnits.TryGetValue(unitConfiguration.Id, out var unitId)
                ? unitConfiguration.Units.FirstOrDefault(u => u.Id == unitId)
                : null;
        }
    }

    public interface IUserSettingsService
    {
        UserSettings GetUserSettings(string loginName, string key);
    }

    public class SqlUserSettingsService : IUserSettingsService
    {
        private readonly string connectionString;

        public SqlUserSettingsService(IConfiguration configuration)
        {
            connectionString = configuration.GetConnectionString("DefaultEm2sRepository");
        }

        public UserSettings GetUserSettings(string loginName, string key)
        {
            using var connection = SqliteDatabase.Open(connectionString);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Value FROM UserSettings WHERE LoginName = $login COLLATE NOCASE AND SettingKey = $key";
            command.Parameters.AddWithValue("$login", loginName ?? string.Empty);
            command.Parameters.AddWithValue("$key", key);
            var value = command.ExecuteScalar() as string;

            return value == null ? null : new UserSettings { Value = value };
        }
    }
}
