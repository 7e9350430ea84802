/*
 * Supplies the service endpoints, app identifier and credentials, each read from an environment
 * variable when one is set and otherwise from a built-in default, alongside fixed photo and
 * update-check constants.
 */
namespace Observations
{
    /// <summary>
    /// The service settings can be pointed elsewhere by environment variables: AUTH_SERVICE_URL,
    /// MDT_SERVICE_URL, MDT_APP_ID, SERVICE_USER and SERVICE_PASSWORD.
    /// </summary>
    static class Settings
    {
        /// <summary>
        /// These properties are expression-bodied, so the environment is re-read on every access
        /// rather than captured once at startup.
        /// </summary>
        public static string AuthenticationServiceURL => System.Environment.GetEnvironmentVariable("AUTH_SERVICE_URL") ?? @"https://services.example/AuthenticationService";
        public static string MDTServiceURL => System.Environment.GetEnvironmentVariable("MDT_SERVICE_URL") ?? @"https://services.example/MobileDataTransferV2";
        public static string MDTAppIdentifier => System.Environment.GetEnvironmentVariable("MDT_APP_ID") ?? @"YOUR_MDT_APP_ID";
        public const int MDTDataUpdateCheckInterval = 60;
        /// <summary>
        /// The photo limits are compile-time constants and, unlike the values above, cannot be
        /// overridden from the environment.
        /// </summary>
        public const int MaxPhotoRes = 2880;
        public const int JpegQuality = 85;
        public static string UserName => System.Environment.GetEnvironmentVariable("SERVICE_USER") ?? "YOUR_SERVICE_USER";
        public static string Password => System.Environment.GetEnvironmentVariable("SERVICE_PASSWORD") ?? @"YOUR_SERVICE_PASSWORD";
    }
}
