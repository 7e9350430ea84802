// Example: the sign-in client. Usage: SignIn [AUTH_URL] [USER] [PASSWORD]
using System;
using System.Threading.Tasks;

/// <summary>
/// Calls each method of the authentication client in turn. It signs in with the command-line
/// arguments or the defaults, then reuses the returned token to check it, fetch the password
/// policy, membership and user details. On a failed sign-in it prints the error code and stops.
/// </summary>
static class SignIn
{
    static async Task Main(string[] args)
    {
        var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5000/AuthenticationService";
        // Because of the using declaration, the client is disposed when Main ends, including
        // through the early return below.
        using var client = new AuthenticationClient.AuthenticationClient(url);
        var auth = await client.authenticate(args.Length > 1 ? args[1] : "alice", args.Length > 2 ? args[2] : "Alice#123");
        if (!auth.success)
        {
            Console.WriteLine("sign-in failed: " + auth.errorCode);
            return;
        }
        Console.WriteLine("signed in, token valid until " + auth.expiryTime);
        // The token from the sign-in above is what every later call is made with.
        var check = await client.authenticateToken(auth.token);
        Console.WriteLine("token check: " + check.success + ", user " + check.userName);
        var policy = await client.getPasswordPolicy();
        Console.WriteLine($"password policy: {policy.minPasswordLength}, {policy.minPasswordLengthNoSymbols} without symbols, {policy.minPasswordLengthNoNumbers} without numbers, {policy.minPasswordLengthUnrestricted} without mixed case");
        var membership = await client.getUserMembership(auth.token);
        Console.WriteLine("groups: " + string.Join(", ", membership.groups) + "; contracts: " + string.Join(", ", membership.contracts));
        foreach (var app in membership.applications)
            Console.WriteLine("application: " + app.applicationIdentifier + " (" + app.name + ")");
        var details = await client.getUserDetails(auth.token);
        Console.WriteLine($"details: {details.firstName} {details.lastName} <{details.email}>");
    }
}
