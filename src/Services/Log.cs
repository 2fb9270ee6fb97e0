/*
 * Builds log records from the current session and device and sends them to a remote logging
 * service through ServiceManager.LogAppEntry, along with the session token. The three entry points
 * differ only in the message source and level: an exception's full text at ERROR, a free message
 * at a chosen level or TRACKING, and a device message at DEVICE. Nothing is sent unless
 * Session.LoggedUser is set. The methods are async void, so callers cannot await them or observe
 * when sending completes.
 */
using System;

using MeltaNor.Model;
using Xamarin.Essentials;

namespace MeltaNor.Services
{
    public static class Log
    {
        
        /// <summary>
        /// Sends ex.ToString(), which includes the exception type, message and stack trace.
        /// DeviceModel here holds the model alone, without the manufacturer prefix that the other
        /// two methods add.
        /// </summary>
        public static async void AddErrorEntry(Exception ex, string methodName= "")
        {
            if(Session.LoggedUser!=null)
            {
                LogAppObj log = new LogAppObj();
                System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName(System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(App)).Assembly.FullName);
                log.AppCountry = Session.APP_COUNTRY;
                log.AppVersion = String.Format("{0} - {1}", Session.APP_CURRENT_VERSION.ToString(), assemblyName.Version);
                // A missing driver or dossier is recorded as the literal "NOT_SELECTED" rather
                // than left null.
                log.DriverName = Session.CurrentRelatedMember != null ? Session.CurrentRelatedMember.Name : "NOT_SELECTED";
                log.DossierCode = Session.CurrentDossier != null ? Session.CurrentDossier.Code : "NOT_SELECTED";
                log.Section = methodName;
                log.UserGuid = Session.LoggedUser.Guid;
                log.Username = Session.LoggedUser.Username;
                log.Exception = ex.ToString();
                log.DeviceModel = DeviceInfo.Model;
                log.DevicePlatform = DeviceInfo.Platform.ToString();
                log.DeviceVersion = DeviceInfo.VersionString;
                log.DeviceVersionNumber = DeviceInfo.Version.ToString();
                log.Level = "ERROR";
                await ServiceManager.LogAppEntry(Session.Token, log);
            }
        }

        /// <summary>
        /// The message is stored in the Exception field of the record, so every entry uses the same
        /// record shape.
        /// </summary>
        public static async void AddErrorEntry(string message, string methodName= "", bool isInfo = false, string level= "ERROR")
        {
            try
            {
                if (Session.LoggedUser != null)
                {
                    // Non-info messages are always sent; info messages are sent only when the
                    // logged user has EnableLog set.
                    if (!isInfo || (isInfo && Session.LoggedUser.EnableLog))
                    {
                        LogAppObj log = new LogAppObj();
                        System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName(System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(App)).Assembly.FullName);
                        log.AppCountry = Session.APP_COUNTRY;
                        log.AppVersion = String.Format("{0} - {1}", Session.APP_CURRENT_VERSION.ToString(), assemblyName.Version);
                        log.DriverName = Session.CurrentRelatedMember != null ? Session.CurrentRelatedMember.Name : "NOT_SELECTED";
                        log.DossierCode = Session.CurrentDossier != null ? Session.CurrentDossier.Code : "NOT_SELECTED";
                        log.Section = methodName;
                        log.UserGuid = Session.LoggedUser.Guid;
                        log.Username = Session.LoggedUser.Username;
                        log.Exception = message;
                        log.DeviceModel = DeviceInfo.Manufacturer + " " + DeviceInfo.Model;
                        log.DevicePlatform = DeviceInfo.Platform.ToString();
                        log.DeviceVersion = DeviceInfo.VersionString;
                        log.DeviceVersionNumber = DeviceInfo.Version.ToString();
                        // isInfo takes priority over level. For example, isInfo true with level
                        // "WARN" gives "TRACKING", and isInfo false with level "" gives "ERROR".
                        log.Level = isInfo ? "TRACKING" : !string.IsNullOrEmpty(level) ? level : "ERROR";
                        await ServiceManager.LogAppEntry(Session.Token, log);
                    }
                }

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Sends the record at the fixed level DEVICE, regardless of the message content.
        /// </summary>
        public static async void AddDeviceLog(string message, string methodName = "")
        {
            if (Session.LoggedUser != null)
            {
                LogAppObj log = new LogAppObj();
                System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName(System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(App)).Assembly.FullName);
                log.AppCountry = Session.APP_COUNTRY;
                log.AppVersion = String.Format("{0} - {1}", Session.APP_CURRENT_VERSION.ToString(), assemblyName.Version);
                log.DriverName = Session.CurrentRelatedMember != null ? Session.CurrentRelatedMember.Name : "NOT_SELECTED";
                log.DossierCode = Session.CurrentDossier != null ? Session.CurrentDossier.Code : "NOT_SELECTED";
                log.Section = methodName;
                log.UserGuid = Session.LoggedUser.Guid;
                log.Username = Session.LoggedUser.Username;
                log.Exception = message;
                log.DeviceModel = DeviceInfo.Manufacturer + " " + DeviceInfo.Model;
                log.DevicePlatform = DeviceInfo.Platform.ToString();
                log.DeviceVersion = DeviceInfo.VersionString;
                log.DeviceVersionNumber = DeviceInfo.Version.ToString();
                log.Level = "DEVICE";
                await ServiceManager.LogAppEntry(Session.Token, log);
            }
        }

       
    }
}
