using Microsoft;
using System;
using System.Net;

namespace SiteRemoteNG.Framework.Communication.Net
{
    /// <summary>
    /// A helper class to create user, service and machine credentials.
    /// </summary>
    public class CredentialsHelper
    {
        const string MachinePrefix = "machine@";
        const string ServicePrefix = "service@";
        const string UserPrefix = "user@";
        /// <summary>
        /// "user@" is not a prefix of this one or of "user_token@", so the user checks can be tried
        /// in any order without one shadowing another.
        /// </summary>
        const string UserPwHashPrefix = "user_pw_hash@";
        const string UserTokenPrefix = "user_token@";

        /// <summary>
        /// Create a new set of Machine network credentials.
        /// </summary>
        /// <param name="machineGuid">The Machine GUID.</param>
        /// <param name="registrationTocken">The registration token as an array of bytes.</param>
        /// <returns>An instance of <see cref="NetworkCredential" /> as <see cref="ICredentials" /></returns>
        public static ICredentials CreateMachineNetworkCredentials(Guid machineGuid, byte[] registrationTocken)
        {
            // The GUID is written in its default "D" form and the token as Base64;
            // CreateMachineCredentials reverses both with Guid.Parse and Convert.FromBase64String.
            return new NetworkCredential(MachinePrefix + machineGuid.ToString(), Convert.ToBase64String(registrationTocken));
        }

        /// <summary>
        /// Creates a new User Credentials based on the User Name and its password.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="password">The user password.</param>
        /// <returns>An instance of <see cref="NetworkCredential" /> as <see cref="ICredentials" /></returns>
        public static ICredentials CreateNetworkCredentials(string userName, string password)
        {
            return new NetworkCredential(UserPrefix + userName, password);
        }

        /// <summary>
        /// Creates a new User Credentials based on the token issued for the User.
        /// </summary>
        /// <param name="userToken">The user token.</param>
        /// <returns>An instance of <see cref="NetworkCredential" /> as <see cref="ICredentials" /></returns>
        public static ICredentials CreateNetworkCredentials(string userToken)
        {
            // A token login sends an empty password; only the prefix and the name carry the token.
            return new NetworkCredential(UserTokenPrefix + userToken, string.Empty);
        }

        /// <summary>
        /// Creates a new User Credentials based on the User Name and its password hash.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="passwordHash">The user password hash.</param>
        /// <returns>An instance of <see cref="NetworkCredential" /> as <see cref="ICredentials" /></returns>
        public static ICredentials CreateNetworkCredentials(string userName, byte[] passwordHash)
        {
            // The hash is sent as Base64 so the raw bytes fit in a Basic password string.
            return new NetworkCredential(UserPwHashPrefix + userName, Convert.ToBase64String(passwordHash));
        }

        /// <summary>
        /// Creates a new network credentials for a mesh service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="password">The service password.</param>
        /// <returns>An instance of <see cref="NetworkCredential" /> as <see cref="ICredentials" /></returns>
        public static ICredentials CreateServiceNetworkCredentials(string serviceName, string password)
        {
            return new NetworkCredential(CredentialsHelper.ServicePrefix + serviceName, password);
        }

        /// <summary>Checks if an specific instance of a <see cref="HttpListenerBasicIdentity"/> represents a Machine credentials.</summary>
        /// <param name="identity">The identity.</param>
        /// <returns>Returns true if it's Machine credentials; otherwise is false.</returns>
        public static bool IsMachineCredentials(HttpListenerBasicIdentity identity)
        {
            Requires.NotNull(identity, nameof(identity));
            return identity.Name.StartsWith(MachinePrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Checks if an specific instance of a <see cref="HttpListenerBasicIdentity"/> represents a user credentials.</summary>
        /// <param name="identity">The identity.</param>
        /// <returns>Returns true if it's user credentials; otherwise is false.</returns>
        public static bool IsUserCredentials(HttpListenerBasicIdentity identity)
        {
            Requires.NotNull(identity, nameof(identity));
            return identity.Name.StartsWith(CredentialsHelper.UserPrefix, StringComparison.OrdinalIgnoreCase) ||
                   identity.Name.StartsWith(CredentialsHelper.UserPwHashPrefix, StringComparison.OrdinalIgnoreCase) ||
                   identity.Name.StartsWith(CredentialsHelper.UserTokenPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Checks if an specific instance of a <see cref="HttpListenerBasicIdentity"/> represents a service credentials.</summary>
        /// <param name="identity">The identity.</param>
        /// <returns>Returns true if it's service credentials; otherwise is false.</returns>
        public static bool IsServiceCredentials(HttpListenerBasicIdentity identity)
        {
            Requires.NotNull(identity, nameof(identity));
            return identity.Name.StartsWith(ServicePrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Creates an instance of <see cref="MachineCredentials" /> from an specific instance of a <see cref="HttpListenerBasicIdentity"/>.</summary>
        /// <param name="identity">The identity.</param>
        /// <returns>A <see cref="MachineCredentials"> containing the data.</see></returns>
        public static MachineCredentials CreateMachineCredentials(HttpListenerBasicIdentity identity)
        {
            Requires.NotNull(identity, nameof(identity));
            // Anything after the prefix must parse as a GUID and the password must be valid
            // Base64, or Guid.Parse or FromBase64String throws a FormatException rather than the
            // ArgumentException below.
            if (identity.Name.StartsWith(MachinePrefix, StringComparison.OrdinalIgnoreCase))
            {
                var guid = identity.Name.Substring(MachinePrefix.Length);
                var registrationTocken = Convert.FromBase64String(identity.Password);
                return new MachineCredentials(Guid.Parse(guid), registrationTocken);
            }
            else
            {
                throw new ArgumentException("It's not a machine identity");
            }
        }

        /// <summary>Creates an instance of <see cref="ServiceCredentials" /> from an specific instance of a <see cref="HttpListenerBasicIdentity"/>.</summary>
        /// <param name="identity">The identity.</param>
        /// <returns>A <see cref="ServiceCredentials">containing the data.</see></returns>
        public static ServiceCredentials CreateServiceCredentials(HttpListenerBasicIdentity identity)
        {
            Requires.NotNull(identity, nameof(identity));
            if (identity.Name.StartsWith(ServicePrefix, StringComparison.OrdinalIgnoreCase))
            {
                // ServiceCredentials rejects an empty name or password, so "service@" with no name
                // throws here.
                return new ServiceCredentials(
                    identity.Name.Substring(ServicePrefix.Length),
                    identity.Password);
            }
            else
            {
                throw new ArgumentException("It's not a service identity");
            }
        }

        /// <summary>Creates an instance of <see cref="UserCredentials" /> from an specific instance of a <see cref="HttpListenerBasicIdentity"/>.</summary>
        /// <param name="identity">The identity.</param>
        /// <returns>A <see cref="UserCredentials">containing the data.</see></returns>
        public static UserCredentials CreateUserCredentials(HttpListenerBasicIdentity identity)
        {
            Requires.NotNull(identity, nameof(identity));

            // its a regular user credentials
            if (identity.Name.StartsWith(UserPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return new UserCredentials(
                    identity.Name.Substring(UserPrefix.Length),
                    identity.Password);
            }

            // its a user with a hash
            if (identity.Name.StartsWith(UserPwHashPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var userName = identity.Name.Substring(UserPwHashPrefix.Length);
                // The password must be valid Base64, otherwise FromBase64String throws a
                // FormatException.
                var passwordHash = Convert.FromBase64String(identity.Password);
                return new UserCredentials(userName, passwordHash);
            }

            // its a user with a token
            if (identity.Name.StartsWith(UserTokenPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return new UserCredentials(identity.Name.Substring(UserTokenPrefix.Length));
            }

            throw new ArgumentException("It's not a user identity");
        }

        /// <summary>
        /// Built from a Basic identity by CreateServiceCredentials; both fields are required to be
        /// non-empty.
        /// </summary>
        public struct ServiceCredentials
        {
            public ServiceCredentials(string name, string password)
            {
                Requires.NotNullOrEmpty(name, nameof(name));
                Requires.NotNullOrEmpty(password, nameof(password));

                this.Name = name;
                this.Password = password;
            }

            public string Name { get; private set; }
            public string Password { get; private set; }
        }

        /// <summary>
        /// Exactly one login form is filled: either Token alone, Name with Password, or Name with
        /// PasswordHash; the fields of the other forms are left null.
        /// </summary>
        public struct UserCredentials
        {
            public UserCredentials(string token)
            {
                // A token made only of whitespace is rejected, while the name and password
                // constructors reject only null or empty.
                Requires.NotNullOrWhiteSpace(token, nameof(token));

                this.Name = null;
                this.Password = null;
                this.PasswordHash = null;
                this.Token = token;
            }

            public UserCredentials(string name, string password)
            {
                Requires.NotNullOrEmpty(name, nameof(name));
                Requires.NotNullOrEmpty(password, nameof(password));

                this.PasswordHash = null;
                this.Token = null;
                this.Name = name;
                this.Password = password;
            }

            public UserCredentials(string name, byte[] passwordHash)
            {
                Requires.NotNullOrEmpty(name, nameof(name));
                Requires.NotNullOrEmpty(passwordHash, nameof(passwordHash));

                this.Password = null;
                this.Token = null;
                this.Name = name;
                this.PasswordHash = passwordHash;
            }

            public string Name { get; private set; }
            public string Password { get; private set; }
            public byte[] PasswordHash { get; private set; }
            public string Token { get; private set; }
        }

        /// <summary>
        /// No checks are made here, so a default GUID or a null token can be stored.
        /// </summary>
        public struct MachineCredentials
        {
            public MachineCredentials(Guid machineGuid, byte[] registrationToken)
            {
                this.Guid = machineGuid;
                this.RegistrationToken = registrationToken;
            }

            public Guid Guid { get; private set; }
            public byte[] RegistrationToken { get; private set; }
        }
    }
}
