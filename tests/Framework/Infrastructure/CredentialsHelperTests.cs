/*
 * Checks that the credential kinds made by CredentialsHelper, machine, user with password, user
 * with password hash, user token and service, can be told apart and read back from the Basic
 * identity a server sees. Identity turns each NetworkCredential from a Create...NetworkCredentials
 * call into an HttpListenerBasicIdentity with the same user name and password, so the tests use
 * only what survives a Basic login. The second test expects ArgumentException when an identity of
 * one kind is read as another kind.
 */
using System;
using System.Net;
using SiteRemoteNG.Framework.Communication.Net;
using Xunit;

namespace Dralevio.Tests.Framework
{
    public class CredentialsHelperTests
    {
        /// <summary>What a server sees of the credentials: a Basic identity with their user name and password.</summary>
        private static HttpListenerBasicIdentity Identity(ICredentials credentials)
        {
            // The cast throws InvalidCastException if the helper returns any ICredentials other
            // than NetworkCredential.
            var nc = (NetworkCredential)credentials;
            return new HttpListenerBasicIdentity(nc.UserName, nc.Password);
        }

        [Fact]
        public void CredentialsAreReadBackByKind()
        {
            var guid = Guid.NewGuid();
            var machine = Identity(CredentialsHelper.CreateMachineNetworkCredentials(guid, new byte[] { 1, 2, 3 }));
            Assert.True(CredentialsHelper.IsMachineCredentials(machine));
            Assert.False(CredentialsHelper.IsUserCredentials(machine));
            var m = CredentialsHelper.CreateMachineCredentials(machine);
            Assert.Equal(guid, m.Guid);
            Assert.Equal(new byte[] { 1, 2, 3 }, m.RegistrationToken);

            var user = Identity(CredentialsHelper.CreateNetworkCredentials("bob", "secret"));
            Assert.True(CredentialsHelper.IsUserCredentials(user));
            var u = CredentialsHelper.CreateUserCredentials(user);
            Assert.Equal(("bob", "secret", null, null), (u.Name, u.Password, u.PasswordHash, u.Token));

            // Passing bytes instead of a string makes a hash credential: the bytes come back as
            // PasswordHash and Password stays null.
            var hash = CredentialsHelper.CreateUserCredentials(Identity(CredentialsHelper.CreateNetworkCredentials("ann", new byte[] { 9, 8 })));
            Assert.Equal(("ann", null, null), (hash.Name, hash.Password, hash.Token));
            Assert.Equal(new byte[] { 9, 8 }, hash.PasswordHash);

            // A call with a single string makes a token credential, still counted as user
            // credentials, whose value comes back as Token with no Name.
            var token = Identity(CredentialsHelper.CreateNetworkCredentials("tok-123"));
            Assert.True(CredentialsHelper.IsUserCredentials(token));
            var t = CredentialsHelper.CreateUserCredentials(token);
            Assert.Equal(("tok-123", null, null), (t.Token, t.Name, t.Password));

            var service = Identity(CredentialsHelper.CreateServiceNetworkCredentials("svc", "pw"));
            Assert.True(CredentialsHelper.IsServiceCredentials(service));
            Assert.False(CredentialsHelper.IsMachineCredentials(service));
            var s = CredentialsHelper.CreateServiceCredentials(service);
            Assert.Equal(("svc", "pw"), (s.Name, s.Password));
        }

        [Fact]
        public void IdentityOfAnotherKindIsRejected()
        {
            var service = Identity(CredentialsHelper.CreateServiceNetworkCredentials("svc", "pw"));
            var user = Identity(CredentialsHelper.CreateNetworkCredentials("bob", "secret"));
            Assert.Throws<ArgumentException>(() => CredentialsHelper.CreateMachineCredentials(service));
            Assert.Throws<ArgumentException>(() => CredentialsHelper.CreateUserCredentials(service));
            Assert.Throws<ArgumentException>(() => CredentialsHelper.CreateServiceCredentials(user));
        }
    }
}
