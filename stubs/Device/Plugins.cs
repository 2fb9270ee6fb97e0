// Stand-ins for the device plugins the app calls, which no package registry here serves:
// Plugin.Permissions, Plugin.Geolocator, Plugin.Media and Plugin.FirebasePushNotification.
// Called members only; the device shell answers the camera and sets the GPS position.
using System;
using System.IO;
using System.Threading.Tasks;
using PhoneStandIn;

namespace Plugin.Permissions.Abstractions
{
    public enum PermissionStatus { Denied, Disabled, Granted, Restricted, Unknown }

    public abstract class BasePermission { }

    public interface IPermissions
    {
        Task<PermissionStatus> CheckPermissionStatusAsync<T>() where T : BasePermission, new();
        Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission, new();
        bool OpenAppSettings();
    }
}

namespace Plugin.Permissions
{
    using Plugin.Permissions.Abstractions;

    public class CameraPermission : BasePermission { }
    public class StoragePermission : BasePermission { }
    public class LocationPermission : BasePermission { }
    public class LocationAlwaysPermission : BasePermission { }
    public class LocationWhenInUsePermission : BasePermission { }

    public static class CrossPermissions
    {
        public static IPermissions Current { get; } = new PhonePermissions();

        private class PhonePermissions : IPermissions
        {
            public Task<PermissionStatus> CheckPermissionStatusAsync<T>() where T : BasePermission, new() =>
                Task.FromResult(Phone.IsGranted(typeof(T).Name) ? PermissionStatus.Granted : PermissionStatus.Unknown);

            public Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission, new()
            {
                // Grants with no prompt and always returns Granted, whereas the plugin asks the
                // user and can return Denied.
                Phone.Grant(typeof(T).Name);
                return Task.FromResult(PermissionStatus.Granted);
            }

            public bool OpenAppSettings()
            {
                // Only prints a line and returns true; the plugin opens the app's settings screen.
                Phone.Print("APP SETTINGS opened");
                return true;
            }
        }
    }
}

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public Position() { }
        public Position(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position) { Position = position; }
        public Position Position { get; }
    }

    public interface IGeolocator
    {
        bool IsGeolocationAvailable { get; }
        bool IsGeolocationEnabled { get; }
        bool IsListening { get; }
        event EventHandler<PositionEventArgs> PositionChanged;
        Task<Position> GetLastKnownLocationAsync();
        Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance);
        Task<bool> StopListeningAsync();
    }
}

namespace Plugin.Geolocator
{
    using Plugin.Geolocator.Abstractions;

    public static class CrossGeolocator
    {
        public static IGeolocator Current => Phone.Geolocator;
    }
}

namespace PhoneStandIn
{
    using Plugin.Geolocator.Abstractions;

    /// <summary>
    /// The phone's GPS: its position is the one the shell's `gps` command last set.
    /// </summary>
    public class PhoneGeolocator : IGeolocator
    {
        private Position last;

        public bool IsGeolocationAvailable => true;
        public bool IsGeolocationEnabled => true;
        public bool IsListening { get; private set; }
        public event EventHandler<PositionEventArgs> PositionChanged;

        public Task<Position> GetLastKnownLocationAsync() => Task.FromResult(last);

        /// <summary>
        /// Ignores minimumTime and minimumDistance, so every gps command raises PositionChanged
        /// while listening, however soon or near it comes; the plugin passes these limits to the
        /// platform's location updates.
        /// </summary>
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance)
        {
            IsListening = true;
            return Task.FromResult(true);
        }

        public Task<bool> StopListeningAsync()
        {
            IsListening = false;
            return Task.FromResult(true);
        }

        public void SetPosition(double latitude, double longitude)
        {
            last = new Position(latitude, longitude);
            if (IsListening)
                PositionChanged?.Invoke(this, new PositionEventArgs(last));
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Small, Medium, Large, Full, MaxWidthHeight, Custom }
    public enum CameraDevice { Rear, Front }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public bool RotateImage { get; set; }
        public CameraDevice DefaultCamera { get; set; }
        public bool SaveToAlbum { get; set; }
        public int CompressionQuality { get; set; }
    }

    /// <summary>
    /// A taken picture; each GetStream() gives a new stream over its bytes.
    /// </summary>
    public class MediaFile
    {
        private readonly byte[] bytes;
        public MediaFile(string path, byte[] bytes) { Path = path; this.bytes = bytes; }
        public string Path { get; }
        public Stream GetStream() => new MemoryStream(bytes, false);
    }

    public interface IMedia
    {
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
    }
}

namespace Plugin.Media
{
    using Plugin.Media.Abstractions;

    public static class CrossMedia
    {
        public static IMedia Current { get; } = new PhoneCamera();

        /// <summary>
        /// Waits for the shell's `photo <file>` (the picture) or `cancel` (null), then keeps the
        /// picture under the data folder's pictures/<Directory>/<Name>.
        /// </summary>
        private class PhoneCamera : IMedia
        {
            public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
            {
                // Of the options, only Directory and Name are used; PhotoSize, RotateImage,
                // DefaultCamera, SaveToAlbum and CompressionQuality, which the plugin applies,
                // change nothing here, and the bytes are kept as the shell gave them.
                var bytes = await Phone.OpenCamera(options.Name);
                if (bytes == null)
                    return null;
                var folder = System.IO.Path.Combine(Phone.DataFolder, "pictures", options.Directory ?? string.Empty);
                System.IO.Directory.CreateDirectory(folder);
                var path = System.IO.Path.Combine(folder, options.Name);
                File.WriteAllBytes(path, bytes);
                return new MediaFile(path, bytes);
            }
        }
    }
}

namespace Plugin.FirebasePushNotification
{
    public class FirebasePushNotificationTokenEventArgs : EventArgs
    {
        public FirebasePushNotificationTokenEventArgs(string token) { Token = token; }
        public string Token { get; }
    }

    public delegate void FirebasePushNotificationTokenEventHandler(object source, FirebasePushNotificationTokenEventArgs e);

    public interface IFirebasePushNotification
    {
        event FirebasePushNotificationTokenEventHandler OnTokenRefresh;
        void Subscribe(string topic);
    }

    public static class CrossFirebasePushNotification
    {
        public static IFirebasePushNotification Current { get; } = new PhonePush();

        /// <summary>
        /// Issues this device its token (kept in the data folder) once a listener is added, as
        /// the push service does after the app starts, and records the subscribed topics.
        /// </summary>
        private class PhonePush : IFirebasePushNotification
        {
            private FirebasePushNotificationTokenEventHandler handlers;

            public event FirebasePushNotificationTokenEventHandler OnTokenRefresh
            {
                add
                {
                    handlers += value;
                    // Each added handler schedules a token event that goes to every handler
                    // attached at that moment, so earlier handlers receive it again; the plugin
                    // raises this event only when a token is issued or refreshed.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() => handlers?.Invoke(this, new FirebasePushNotificationTokenEventArgs(Token())));
                }
                remove { handlers -= value; }
            }

            /// <summary>
            /// Only prints the topic; nothing is subscribed at a push service.
            /// </summary>
            public void Subscribe(string topic) => Phone.Print("PUSH SUBSCRIBED " + topic);

            private static string Token()
            {
                var path = System.IO.Path.Combine(Phone.DataFolder, "pushtoken.txt");
                if (!File.Exists(path))
                    File.WriteAllText(path, "device-" + Guid.NewGuid().ToString("N"));
                return File.ReadAllText(path);
            }
        }
    }
}
