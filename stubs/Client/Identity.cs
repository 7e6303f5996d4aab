// Stand-in for the Em2s identity-server client settings: the resource options come from the "IdentityServer"
// configuration section; an application's client id and API scope are derived from its name.
using System;

namespace Lordetro.Em2s.Identity
{
    public class IdentityServerResourceOptions
    {
        public string ApplicationName { get; set; }

        public Uri Authority { get; set; }

        public string ApplicationSecret { get; set; }
    }

    public class IdentityApplicationInfo
    {
        public string Name { get; private set; }

        public string ApplicationClientId { get; private set; }

        public string ApiResourceScopeName { get; private set; }

        public static IdentityApplicationInfo Get(string applicationName)
        {
            return new IdentityApplicationInfo
            {
                Name = applicationName,
                ApplicationClientId = applicationName + ".Client",
                ApiResourceScopeName = applicationName + ".Api"
            };
        }
    }
}
