/*
 * Calls the authentication service of the ServicesRunner fixture through AuthenticationClient and
 * checks each answer. It covers sign-in and token checks, the error codes of failed sign-ins and
 * password changes, the password policy, and the groups, contracts, applications and details kept
 * for a user. A refusal comes back as a result whose errorCode names the cause, while a reply with
 * a failed status throws RequestFailedException.
 */
using System;
using System.Threading.Tasks;
using AuthenticationClient;
using AuthenticationServiceTypes;
using Xunit;

namespace Observations.Tests
{
    public class AuthenticationClientTests : IClassFixture<ServicesRunner>
    {
        readonly ServicesRunner services;
        readonly AuthenticationClient.AuthenticationClient client;

        public AuthenticationClientTests(ServicesRunner services)
        {
            this.services = services;
            client = new AuthenticationClient.AuthenticationClient(services.AuthUrl);
        }

        [Fact]
        public async Task SignInAndCheckToken()
        {
            var auth = await client.authenticate("alice", "Alice#123");
            Assert.True(auth.success);
            Assert.Null(auth.errorCode);
            Assert.True(auth.expiryTime > DateTime.UtcNow);
            var check = await client.authenticateToken(auth.token);
            Assert.True(check.success);
            Assert.Equal("alice", check.userName);
            Assert.False((await client.authenticateToken("not-a-token")).success);
        }

        [Theory]
        [InlineData("alice", "wrong", ErrorCode.INCORRECT_PASSWORD)]
        [InlineData("nobody", "Alice#123", ErrorCode.INVALID_USERNAME)]
        [InlineData("carol", "Carol#123", ErrorCode.ACCOUNT_DISABLED)]
        public async Task SignInFailuresNameTheirError(string user, string password, ErrorCode expected)
        {
            var auth = await client.authenticate(user, password);
            Assert.False(auth.success);
            Assert.Equal(expected, auth.errorCode);
            Assert.Null(auth.token);
        }

        [Fact]
        public async Task BlankInputIsRefusedWithoutTheService()
        {
            // No service answers at this address, so INVALID_INPUT for a blank user name or an
            // empty old password can only come from the client's own check before it sends
            // anything.
            var offline = new AuthenticationClient.AuthenticationClient("http://127.0.0.1:1/none");
            Assert.Equal(ErrorCode.INVALID_INPUT, (await offline.authenticate(" ", "x")).errorCode);
            Assert.Equal(ErrorCode.INVALID_INPUT, (await offline.changePassword("bob", "", "x")).errorCode);
        }

        [Fact]
        public async Task PasswordPolicyAndChange()
        {
            // This test uses its own runner because changing bob's password would break the other
            // tests of this class. They share the fixture and sign bob in with Bob#1234.
            using var own = new ServicesRunner();
            var client = new AuthenticationClient.AuthenticationClient(own.AuthUrl);
            var policy = await client.getPasswordPolicy();
            Assert.Equal(new[] { 8, 10, 12, 14 }, new[] { policy.minPasswordLength, policy.minPasswordLengthNoSymbols, policy.minPasswordLengthNoNumbers, policy.minPasswordLengthUnrestricted });
            // Both refusals fit the policy read above: "Ab#1" has 4 characters, fewer than 8, and
            // "Abcdefgh1" has 9 characters and no symbol, fewer than the 10 of
            // minPasswordLengthNoSymbols.
            Assert.Equal(ErrorCode.PASSWORD_INSUFFICIENT, (await client.changePassword("bob", "Bob#1234", "Ab#1")).errorCode);
            Assert.Equal(ErrorCode.PASSWORD_INSUFFICIENT, (await client.changePassword("bob", "Bob#1234", "Abcdefgh1")).errorCode);
            Assert.Equal(ErrorCode.INCORRECT_PASSWORD, (await client.changePassword("bob", "Wrong#1234", "Better#4321")).errorCode);
            Assert.Equal(ErrorCode.PASSWORD_NOT_DIFFERENT, (await client.changePassword("bob", "Bob#1234", "Bob#1234")).errorCode);
            // The refused attempts left the password as Bob#1234, which this change still needs as
            // the old password. Afterwards the new password signs in and the old one no longer
            // does.
            var change = await client.changePassword("bob", "Bob#1234", "Better#4321");
            Assert.True(change.success);
            Assert.True((await client.authenticate("bob", "Better#4321")).success);
            Assert.False((await client.authenticate("bob", "Bob#1234")).success);
        }

        [Fact]
        public async Task RightsComeFromTheUserData()
        {
            Assert.True((await client.isUserInGroup("alice", "Observers")).value);
            Assert.False((await client.isUserInGroup("alice", "Admins")).value);
            Assert.Equal(ErrorCode.INVALID_USERNAME, (await client.isUserInGroup("nobody", "Staff")).errorCode);

            // canUseApplication, getUserMembership and getUserDetails take a token from a sign-in,
            // not a user name; bob's membership lists no application, and he may not use
            // OBSERVATIONS.
            var alice = (await client.authenticate("alice", "Alice#123")).token;
            var bob = (await client.authenticate("bob", "Bob#1234")).token;
            Assert.True((await client.canUseApplication(alice, "OBSERVATIONS")).value);
            Assert.False((await client.canUseApplication(bob, "OBSERVATIONS")).value);

            var membership = await client.getUserMembership(alice);
            Assert.Equal(new[] { "Observers", "Staff" }, membership.groups);
            Assert.Equal(new[] { "C100", "C200" }, membership.contracts);
            Assert.Equal("OBSERVATIONS", Assert.Single(membership.applications).applicationIdentifier);
            Assert.Empty((await client.getUserMembership(bob)).applications);

            var details = await client.getUserDetails(alice);
            Assert.Equal(("alice", "Alice", "Smith", "alice@example.com"), (details.userName, details.firstName, details.lastName, details.email));
            // A string that is not a token is refused as invalid input.
            Assert.Equal(ErrorCode.INVALID_INPUT, (await client.getUserDetails("bad")).errorCode);
        }

        [Fact]
        public async Task FailedStatusThrowsRequestFailed()
        {
            // This is an endpoint the fixture does not serve, so the client throws instead of
            // returning an errorCode.
            var wrong = new AuthenticationClient.AuthenticationClient(services.Url + "/NoSuchService");
            await Assert.ThrowsAsync<RequestFailedException>(() => wrong.getPasswordPolicy());
        }
    }
}
