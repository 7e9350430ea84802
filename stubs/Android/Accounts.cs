// Stand-in for the accounts of a device (Mono.Android): AccountManager keeps accounts, their
// passwords and user data in memory for as long as the device runs.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;

namespace Android.Accounts
{
    /// <summary>
    /// Keeps device accounts in a process-wide in-memory dictionary, so nothing persists between
    /// runs.
    /// </summary>
    public class Account
    {
        public Account(string name, string type) { Name = name; Type = type; }
        public string Name { get; }
        public string Type { get; }
        public override bool Equals(object obj) => obj is Account a && a.Name == Name && a.Type == Type;
        public override int GetHashCode() => (Name, Type).GetHashCode();
    }

    public class AccountManager
    {
        static readonly AccountManager instance = new AccountManager();
        readonly Dictionary<Account, (string password, Dictionary<string, string> data)> accounts = new Dictionary<Account, (string, Dictionary<string, string>)>();

        public static AccountManager FromContext(Context context) => instance;

        internal static bool Exists(Account account)
        {
            lock (instance.accounts) return instance.accounts.ContainsKey(account);
        }

        public Account[] GetAccountsByType(string type)
        {
            lock (accounts) return accounts.Keys.Where(a => a.Type == type).ToArray();
        }

        /// <summary>
        /// The userdata bundle is ignored in this stub, so a new account always starts with empty
        /// user data. Android stores the bundle's entries with the account.
        /// </summary>
        public bool AddAccountExplicitly(Account account, string password, Bundle userdata)
        {
            lock (accounts)
            {
                if (accounts.ContainsKey(account)) return false;
                accounts[account] = (password, new Dictionary<string, string>());
                return true;
            }
        }

        /// <summary>
        /// In this stub the removal is immediate and the callback is never invoked. Android removes
        /// asynchronously and reports through the callback.
        /// </summary>
        public void RemoveAccount(Account account, object callback, object handler)
        {
            lock (accounts) accounts.Remove(account);
        }

        public void SetPassword(Account account, string password)
        {
            lock (accounts)
                if (accounts.TryGetValue(account, out var a)) accounts[account] = (password, a.data);
        }

        public string GetPassword(Account account)
        {
            lock (accounts) return accounts.TryGetValue(account, out var a) ? a.password : null;
        }

        public void SetUserData(Account account, string key, string value)
        {
            lock (accounts)
                if (accounts.TryGetValue(account, out var a)) a.data[key] = value;
        }

        public string GetUserData(Account account, string key)
        {
            lock (accounts) return accounts.TryGetValue(account, out var a) && a.data.TryGetValue(key, out var v) ? v : null;
        }
    }

    public class AccountAuthenticatorResponse { }

    public abstract class AbstractAccountAuthenticator
    {
        protected AbstractAccountAuthenticator(Context context) { IBinder = new Binder(); }

        public IBinder IBinder { get; }

        public abstract Bundle AddAccount(AccountAuthenticatorResponse response, string accountType, string authTokenType, string[] requiredFeatures, Bundle options);
        public abstract Bundle ConfirmCredentials(AccountAuthenticatorResponse response, Account account, Bundle options);
        public abstract Bundle EditProperties(AccountAuthenticatorResponse response, string accountType);
        public abstract Bundle GetAuthToken(AccountAuthenticatorResponse response, Account account, string authTokenType, Bundle options);
        public abstract string GetAuthTokenLabel(string authTokenType);
        public abstract Bundle HasFeatures(AccountAuthenticatorResponse response, Account account, string[] features);
        public abstract Bundle UpdateCredentials(AccountAuthenticatorResponse response, Account account, string authTokenType, Bundle options);

        sealed class Binder : IBinder { }
    }
}
