using System;
using System.IO;
using MeltaNor.Model;
using MeltaNor.Services;
using PhoneStandIn;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using SQLite;
using Xamarin.Forms;

namespace MeltaNor.Console
{
    /// <summary>
    /// The app's start on this machine: what a phone head does, on the device stand-in.
    /// Options: --server &lt;base URL&gt; (the back end), --data &lt;folder&gt; (the device's storage).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string data = "data", server = null;
            // Reads args in pairs: a flag with no value after it is ignored, and an unknown flag
            // skips its value too, so --data d --server u/ gives data "d" and server "u".
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--server") server = args[i + 1].TrimEnd('/');
            }

            Phone.Init(Path.GetFullPath(data));
            DependencyService.RegisterSingleton<IDatabaseConnection>(new DatabaseConnection());
            DependencyService.RegisterSingleton<IGetToast>(new Toast());
            DependencyService.RegisterSingleton<IOrientationHandler>(new Orientation());
            LocationRelay.Register();

            Session.ScreenWidth = Phone.ScreenWidth;
            Session.ScreenHeight = Phone.ScreenHeight;
            if (server != null)
            {
                Session.WebServicesURL = server;
                // The slash trimmed earlier keeps the join to one slash: a server of u/ becomes
                // u/v1/recognize.
                Session.PlateRecognitionURL = server + "/v1/recognize";
            }

            var app = new App();
            var shell = new DeviceShell(app);
            app.SendStart();
            shell.Run();
        }

        private class DatabaseConnection : IDatabaseConnection
        {
            public SQLiteConnection DbConnection() => new SQLiteConnection(Path.Combine(Phone.DataFolder, "MeltaNor.db3"));
        }

        private class Toast : IGetToast
        {
            /// <summary>
            /// The title is dropped; only the message is printed.
            /// </summary>
            public void GetToast(string message, string title) => Phone.Print("TOAST " + message);
        }

        private class Orientation : IOrientationHandler
        {
            public void ForcePortrait() => Phone.Print("ORIENTATION portrait");
            public void ForceLandscape() => Phone.Print("ORIENTATION landscape");
        }

        /// <summary>
        /// The location service: between the tracking page's start and stop messages it sends
        /// each position of the geolocator to the page.
        /// </summary>
        private static class LocationRelay
        {
            private static readonly object relay = new object();

            public static void Register()
            {
                MessagingCenter.Subscribe<object>(relay, "GPS_LOCATION_START_REGISTRATION", async sender =>
                {
                    // Removing first keeps a repeated start message from attaching Send twice.
                    CrossGeolocator.Current.PositionChanged -= Send;
                    CrossGeolocator.Current.PositionChanged += Send;
                    await CrossGeolocator.Current.StartListeningAsync(TimeSpan.FromSeconds(5), 10);
                });
                MessagingCenter.Subscribe<object>(relay, "GPS_LOCATION_STOP_REGISTRATION", async sender =>
                {
                    CrossGeolocator.Current.PositionChanged -= Send;
                    await CrossGeolocator.Current.StopListeningAsync();
                });
            }

            private static void Send(object sender, PositionEventArgs e) =>
                MessagingCenter.Send<object, PositionCustom>(relay, "SEND_GPS_LOCATION_REGISTRATION",
                    new PositionCustom { Latitude = e.Position.Latitude, Longitude = e.Position.Longitude });
        }
    }
}
