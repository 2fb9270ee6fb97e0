// Stand-in for Xamarin.Essentials on the device stand-in (the served package throws off a phone):
// called members only. Secure storage persists in the data folder, connectivity follows the
// shell's `network on|off`, permissions are granted when requested, geocoding has no address data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PhoneStandIn;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        private static string FilePath => Path.Combine(Phone.DataFolder, "securestorage.json");

        private static Dictionary<string, string> Load() => File.Exists(FilePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();

        /// <summary>
        /// Reads off the UI thread, as a phone's key store does, so the page has come on screen
        /// before the value arrives.
        /// </summary>
        public static Task<string> GetAsync(string key) => Task.Run(() =>
        {
            lock (typeof(SecureStorage))
                return Load().TryGetValue(key, out var value) ? value : null;
        });

        public static Task SetAsync(string key, string value)
        {
            lock (typeof(SecureStorage))
            {
                var values = Load();
                values[key] = value;
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(values));
            }
            return Task.CompletedTask;
        }
    }

    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access) { NetworkAccess = access; }
        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess => Phone.NetworkOn ? NetworkAccess.Internet : NetworkAccess.None;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        internal static void RaiseChanged() => ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(NetworkAccess));
    }

    public readonly struct DevicePlatform
    {
        private readonly string name;
        private DevicePlatform(string name) { this.name = name; }
        public static DevicePlatform Create(string name) => new DevicePlatform(name);
        public override string ToString() => name ?? string.Empty;
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Gives the OS architecture name, not a maker name as Xamarin.Essentials does.
        /// </summary>
        public static string Manufacturer => System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
        public static string Model => Environment.MachineName;
        /// <summary>
        /// Carries the OS description text, not one of the Xamarin.Essentials platform values such
        /// as Android or iOS.
        /// </summary>
        public static DevicePlatform Platform => DevicePlatform.Create(System.Runtime.InteropServices.RuntimeInformation.OSDescription);
        public static string VersionString => Environment.OSVersion.Version.ToString();
        public static Version Version => Environment.OSVersion.Version;
    }

    public enum EnergySaverStatus { Unknown, On, Off }

    public static class Battery
    {
        /// <summary>
        /// Always Off here, whereas Xamarin.Essentials reports the device's actual energy saver
        /// state.
        /// </summary>
        public static EnergySaverStatus EnergySaverStatus => EnergySaverStatus.Off;
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        public abstract class BasePermission { }
        public class Camera : BasePermission { }
        public class StorageRead : BasePermission { }
        public class StorageWrite : BasePermission { }
        public class LocationWhenInUse : BasePermission { }
        public class LocationAlways : BasePermission { }

        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission, new() =>
            Task.FromResult(Phone.IsGranted(typeof(T).Name) ? PermissionStatus.Granted : PermissionStatus.Unknown);

        public static Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new()
        {
            Phone.Grant(typeof(T).Name);
            return Task.FromResult(PermissionStatus.Granted);
        }
    }

    public class Placemark
    {
        public string Thoroughfare { get; set; }
        public string Locality { get; set; }
        public string CountryCode { get; set; }
    }

    public static class Geocoding
    {
        public static Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude) =>
            Task.FromResult<IEnumerable<Placemark>>(new Placemark[0]);
    }
}
