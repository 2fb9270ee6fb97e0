/*
 * Holds app-wide state as static members: configuration values, the service addresses, the
 * logged-in user and current related member, and the dossier being edited with its step images and
 * cache. ClearSession wipes the user-specific values and then calls RemoveCurrentDossier.
 * GetLogDevice assembles a one-line device and permission report. Nothing here is synchronized, so
 * each value is simply whatever the last writer set.
 */
using MeltaNor.Helpers;
using MeltaNor.Model;
using MeltaNor.Pages;
using Newtonsoft.Json;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace MeltaNor.Services
{
    public static class Session
    {
        public const string APP_COUNTRY = "ITALY";

        #region configurations keys
        public const string APP_ID = "YOUR_APP_ID";
        public const int APP_CURRENT_VERSION = 20201222;
        public const string APP_MIN_VERSION = "APP_MIN_VERSION";
        #endregion
        public static string Environment { get; set; }
        public static string EndpointURL { get; set; }
        public static string SenderID { get; set; }
        public static string Token { get; set; }
        // Addresses of the company web services and of the plate-recognition service; the start
        // may point them elsewhere.
        public static string WebServicesURL { get; set; } = "https://webservices.example";
        public static string PlateRecognitionURL { get; set; } = "https://api.openalpr.com/v1/recognize";
        public static string OpenALPRKey { get; set; }
        public const int MAJOR_VERSION = 3;
        public const int MINOR_VERSION = 14;
        /// <summary>
        /// Read by APP_MIN_VERSION_REQUIRED through the APP_MIN_VERSION key, whose value must
        /// render as an integer.
        /// </summary>
        public static Dictionary<string, object> ConfigurationSettings { get; set; }

        public static string ALPRCarLicense { get; set; }
        public static UserObj LoggedUser { get; set; }
        public static RelatedMember CurrentRelatedMember { get; set; }
        public static DossierObj CurrentDossier { get; set; }
        public static double ScreenWidth { get; set; }
        public static double ScreenHeight { get; set; }
        public static Position LastKnownPosition { get; set; }
        public static List<DossierImage> DossierFilesStep1 { get; set; }
        public static List<DossierImage> DossierFilesStep2 { get; set; }
        public static DataEntryStep2 DataEntryStep2Cache { get; set; }
        public static bool IsGpsTrackingEnabled { get; set; } = false;
        public static bool JustLogout { get; set; } = false;
        public static string DeviceIdForPushNotification { get; set; }

        /// <summary>
        /// Sets the token and keys to empty strings rather than null, drops the user and related
        /// member, and sets JustLogout to true; the dossier state is reset last through
        /// RemoveCurrentDossier.
        /// </summary>
        public static void ClearSession()
        {
            Token = ""; ALPRCarLicense = ""; OpenALPRKey = ""; LoggedUser = null; CurrentRelatedMember = null; JustLogout = true;
            RemoveCurrentDossier();
        }

        /// <summary>
        /// Clears the current dossier and its step-two cache but gives both image lists fresh empty
        /// instances, so callers can add to them without a null check.
        /// </summary>
        public static void RemoveCurrentDossier()
        {
            CurrentDossier = null;
            DataEntryStep2Cache = null;
            DossierFilesStep1 = new List<DossierImage>();
            DossierFilesStep2 = new List<DossierImage>();
        }

        public static int APP_MIN_VERSION_REQUIRED
        {
            get
            {
                if (ConfigurationSettings != null)
                {
                    // A missing key throws KeyNotFoundException and a non-integer value throws
                    // FormatException; neither is caught here.
                    return int.Parse(ConfigurationSettings[APP_MIN_VERSION].ToString());
                }
                // Fallback used only while ConfigurationSettings is null.
                return 21003112;
            }
        }


        #region Translations
        /// <summary>
        /// Starts as an empty dictionary, so Translations is not null unless a caller assigns null.
        /// </summary>
        private static Dictionary<string, string> translations = new Dictionary<string, string>();
        public static Dictionary<string, string> Translations { get { return translations; } set { translations = value; } }
        #endregion

        public static async System.Threading.Tasks.Task<string> GetLogDevice()
        {
            // The three permission checks run one after another, each awaited before the next
            // starts.
            Plugin.Permissions.Abstractions.PermissionStatus cameraPermissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync<CameraPermission>();
            string cameraPermission = string.Format("CAMERA: {0}", cameraPermissionStatus);

            Plugin.Permissions.Abstractions.PermissionStatus locationPermissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync<LocationPermission>();
            string locationPermission = string.Format("LOCATION: {0}", locationPermissionStatus);


            Plugin.Permissions.Abstractions.PermissionStatus storagePermissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync<StoragePermission>();
            string storagePermission = string.Format("STORAGE: {0}", storagePermissionStatus);

            // With versions 3 and 14 the app part reads "V. app: 3.14", and each permission part
            // looks like "CAMERA: Granted".
            return string.Format("{0} - {1} - {2} - {3} - Battery saver: {4} - V. app: {5}.{6} - PERMISSIONS: {7}, {8}, {9}", Xamarin.Essentials.DeviceInfo.Manufacturer, Xamarin.Essentials.DeviceInfo.Model, Xamarin.Essentials.DeviceInfo.Platform, Xamarin.Essentials.DeviceInfo.VersionString, Xamarin.Essentials.Battery.EnergySaverStatus, Session.MAJOR_VERSION, Session.MINOR_VERSION, cameraPermission, locationPermission, storagePermission);
        }
    }
}
