/*
 * Collects stateless helpers: they turn authentication error codes into user-facing text, scale
 * image dimensions to a bound, check e-mail syntax, and measure and format the great-circle
 * distance between coordinates. The only shared state is the platform service, fetched once when
 * the class is first used. Only the password-insufficient message needs a network call, which is
 * why the message method is async.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AuthenticationClient;
using AuthenticationServiceTypes;
using Xamarin.Essentials;

namespace Observations
{
    public static class Utils
    {
        /// <summary>
        /// Codes with the same meaning share one message, and any code not listed falls to the
        /// default, which appends the enum name so unexpected codes can still be identified.
        /// </summary>
        public static async Task<string> GetLoginErrorMessage(ErrorCode errorCode, AuthenticationClient.AuthenticationClient authClient)
        {
            string message = null;
            switch (errorCode)
            {
                case ErrorCode.INTERNAL_ERROR:
                    message = "An internal error occurred in the authentication service.";
                    break;
                case ErrorCode.ACCOUNT_DISABLED:
                case ErrorCode.AD_DISABLED:
                case ErrorCode.AD_LOCKED:
                case ErrorCode.AD_RESTRICTED:
                case ErrorCode.AD_OUTSIDE_HOURS:
                    message = "Your account is disabled or locked out.";
                    break;
                case ErrorCode.INVALID_USERNAME:
                    message = "Invalid User Name";
                    break;
                case ErrorCode.TOO_MANY_ATTEMPTS:
                    message = "Too many attempts to log in to this account have been made recently.";
                    break;
                case ErrorCode.INCORRECT_PASSWORD:
                    message = "Incorrect Password";
                    break;
                case ErrorCode.PASSWORD_CHANGE_REQUIRED:
                    message = "The password on your account needs updating.";
                    break;
                case ErrorCode.AD_PASSWORD_CHANGE_REQUIRED:
                    message = "The password on your account needs updating.";
                    break;
                case ErrorCode.AD_UNKNOWN_ERROR:
                    message = "An unknown error occurred while authenticating your account against active directory.";
                    break;
                case ErrorCode.PASSWORD_INSUFFICIENT:
                    message = "The new password was not sufficiently complex.\n\n";
                    try
                    {
                        // Fetching the policy lets the message quote the server's current length
                        // limits instead of fixed numbers.
                        var pwPolicy = await authClient.getPasswordPolicy();
                        message += "The password must be at least " + pwPolicy.minPasswordLength.ToString() +
                                   " characters long,\nor " + pwPolicy.minPasswordLengthNoSymbols.ToString() +
                                   " if it contains no symbols,\nor " + pwPolicy.minPasswordLengthNoNumbers.ToString() +
                                   " if it contains no numbers,\nor " + pwPolicy.minPasswordLengthUnrestricted.ToString() +
                                   " if does not contains both upper and lower case letters.";
                    }
                    catch (Exception)
                    {
                        // If the lookup fails, the caller still gets the first sentence plus this
                        // note rather than an exception.
                        message += "There was a problem downloading the details of the password complexity requirements";
                    }
                    break;
                case ErrorCode.PASSWORD_USED_RECENTLY:
                    message = "This password has already been used for this account recently.";
                    break;

                default:
                    message = "An unknown error occurred: " + errorCode.ToString();
                    break;
            }

            return message;
        }

        /// <summary>
        /// The implementation registered with Xamarin.Forms DependencyService is fetched once by
        /// the static initializer and shared by every caller.
        /// </summary>
        public static IPlatformUtils Platform { get; } = Xamarin.Forms.DependencyService.Get<IPlatformUtils>();

        public static Tuple<int, int> CalculateThumbnailDimensions(int maxRes, int width, int height) 
        {
            // Capping maxRes at the longer side prevents upscaling. A 1000x800 image with maxRes
            // 2880 gets a multiple of 1 and stays 1000x800. A 4000x3000 image gets 2880/4000 =
            // 0.72 and becomes 2880x2160.
            maxRes = Math.Min(maxRes, Math.Max(width, height));
            
            float resizeMultiple = 1.0f;

            // Square images take the else branch, which gives the same factor because both sides
            // are equal.
            if (width > height)
            {
                resizeMultiple = (float) maxRes / width;
            }
            else
            {
                resizeMultiple = (float) maxRes / height;
            }
            
            // The int cast truncates, so a product that lands just below a whole number loses one
            // pixel.
            width = (int)(width * resizeMultiple);
            height = (int)(height * resizeMultiple);

            return new Tuple<int, int>(width, height);
        }

        public static bool IsValidEmailAddress(string strIn)
        {
            if (String.IsNullOrEmpty(strIn))
            {
                return false;
            }

            // The pattern accepts a quoted or dot-separated local part, then either a bracketed
            // four-number address or dotted domain labels ending in a label of 2 to 24 characters.
            // The 250 ms timeout bounds backtracking, and a timeout counts as invalid.
            try
            {
                // Return true if strIn is in valid e-mail format.
                return Regex.IsMatch(strIn,
                    @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
                    @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
                    RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the haversine formula on a sphere of radius 6,371,000 m, taking degrees and
        /// returning meters. For example, one degree of latitude along a meridian gives about
        /// 111,195 m.
        /// </summary>
        public static double CoordDistance(double lat1, double long1, double lat2, double long2)
        {
            Func<double, double> square = (x) => x*x;

            lat1  *= (Math.PI / 180);
            long1 *= (Math.PI / 180);
            lat2  *= (Math.PI / 180);
            long2 *= (Math.PI / 180);

            double a = square(System.Math.Sin((lat2 - lat1) / 2)) + Math.Cos(lat1) * Math.Cos(lat2) * square(Math.Sin((long2 - long1) / 2));
            return 6371000 * 2 * Math.Asin(Math.Sqrt(a));
        }

        public static string formatDistance(double dist) {
            /*Less than half a mile: Display unit measured in meters rounded to the meter
              More than half a mile but less than 10 miles: Display unit measured in miles rounded to the tenth of a mile
              More than 10 miles: Display unit measured in miles rounded to the mile.*/
            string distString;
            // The bounds are half a mile (804.672 m) and ten miles (16093.44 m), at 1609.344 m per
            // mile. So 500 gives "500 meters", 5000 gives "3.1 miles" and 20000 gives "12 miles".
            // The N formats use the current culture's separators.
            if (dist < 804.672) {
                distString = string.Format("{0:N0} meters", dist);
            } else if (dist < 16093.44) {
                distString = string.Format("{0:N1} miles", dist / 1609.344);
            } else {
                distString = string.Format("{0:N0} miles", dist / 1609.344);
            }
            return distString;
        }
    }
}
