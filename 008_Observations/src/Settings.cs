namespace Observations
{
    static class Settings
    {
        public const string AuthenticationServiceURL = @"https://services.example/AuthenticationService";
        public const string MDTServiceURL = @"https://services.example/MobileDataTransferV2";
        public const string MDTAppIdentifier = @"YOUR_MDT_APP_ID";
        public const int MDTDataUpdateCheckInterval = 60;
        /// <summary>
        /// Upper bound on a photo's longer side, in pixels.
        /// </summary>
        public const int MaxPhotoRes = 2880;
        /// <summary>
        /// JPEG quality percentage passed when photos are resized.
        /// </summary>
        public const int JpegQuality = 85;
        public const string UserName = "YOUR_SERVICE_USER";
        public const string Password = @"YOUR_SERVICE_PASSWORD";
    }
}
