/*
 * Checks GPS tracking between claiming a case file and reaching the vehicle. The app must relay
 * positions to the server as STARTED, RUNNING, ARRIVED or CANCELLED events, and hold a failed
 * start until the next position. Without a connection it must show a sign and an alert.
 * StartTracking brings each test to the tracking page. Positions are given with gps commands, and
 * the events are read back from the PROD GpsTracking list, polled because they are sent in the
 * background.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeltaNor.Tests
{
    public class TrackingTests
    {
        /// <summary>
        /// Event types in the order the server stored them.
        /// </summary>
        private static string[] Events(Server server) =>
            server.State()["PROD"]["GpsTracking"].Select(e => (string)e["EventType"]).ToArray();

        private static void StartTracking(AppRun app, string code)
        {
            app.Login();
            app.ChooseDriver();
            app.Claim(code, "Pronto a partire");
            // Confirming the claim answered "Pronto a partire" opens the page with arrivedButton,
            // where positions are sent.
            app.Until("arrivedButton", "tap confirmButton");
        }

        [Fact]
        public void TrackingRelaysPositionsAndGoesOnToPhotos()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            StartTracking(app, "D103");
            app.Send("gps 45.4642 9.19");
            // Each position is awaited on the server before the next is given, so the first
            // becomes STARTED and the second RUNNING.
            Steps.Eventually(() => Events(server).Length == 1);
            app.Send("gps 45.47 9.2");
            Steps.Eventually(() => Events(server).Length == 2);
            // Arriving asks for confirmation, then the "presente" question; confirming both opens
            // step 1.
            app.Until("Confermi", "tap arrivedButton");
            app.Until("presente", "tap confirmButton");
            app.Until("== DataEntryStep1 ==", "tap confirmButton");
            var events = server.State()["PROD"]["GpsTracking"].Cast<JObject>().ToList();
            Assert.Equal(new[] { "STARTED", "RUNNING", "ARRIVED" }, events.Select(e => (string)e["EventType"]));
            // All events must share the dossier, mission, driver and the first event's transaction
            // id.
            Assert.All(events, e => Assert.Equal((103, "D103", "Marco Verdi", (string)events[0]["TransactionId"]),
                ((int)e["DossierId"], (string)e["MissionCode"], (string)e["DriverCode"], (string)e["TransactionId"])));
            Assert.Equal((45.4642, 9.19), ((double)events[0]["Latitude"], (double)events[0]["Longitude"]));
            // The ARRIVED event carries the last position given, 45.47 9.2.
            Assert.Equal((45.47, 9.2), ((double)events[2]["Latitude"], (double)events[2]["Longitude"]));
            Assert.Equal("DataEntryStep1", Assert.Single(LocalRow.All(app.Data)).Page);
        }

        [Fact]
        public void AFailedStartIsSentWithTheNextPosition()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            StartTracking(app, "D103");
            server.Down = true;
            app.Send("gps 45.4642 9.19");
            // The server is down when the first position goes out; its address in the log shows
            // the request was attempted.
            Steps.Eventually(() => server.Addresses.Contains("LogGPSTracking"));
            app.Until("arrivedButton", "wait 1");
            server.Down = false;
            app.Send("gps 45.47 9.2");
            // Since the first position never arrived, the next must go out as STARTED and the one
            // after as RUNNING.
            Steps.Eventually(() => Events(server).Length == 1);
            app.Send("gps 45.48 9.21");
            Steps.Eventually(() => Events(server).Length == 2);
            Assert.Equal(new[] { "STARTED", "RUNNING" }, Events(server));
        }

        [Fact]
        public void VehicleNotFoundCancelsAndClosesTheCaseFile()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            StartTracking(app, "D101");
            app.Send("gps 45.4642 9.19");
            Steps.Eventually(() => Events(server).Length == 1);
            app.Until("Confermi", "tap arrivedButton");
            app.Until("presente", "tap confirmButton");
            // Cancelling at the "presente" question must close D101: it leaves the list, CANCELLED
            // follows STARTED, and it is closed on the server with VehicleFounded false and the
            // local row marked Close.
            var screen = app.Until("row 1: D102", "tap cancelButton");
            Assert.DoesNotContain("D101", screen);
            Assert.Equal(new[] { "STARTED", "CANCELLED" }, Events(server));
            var dossier = server.Dossier("D101");
            Assert.Equal(("Closed", false), ((string)dossier["Status"], (bool)dossier["VehicleFounded"]));
            Assert.Equal("Close", Assert.Single(LocalRow.All(app.Data)).Status);
        }

        [Fact]
        public void NoConnectionShowsItsSignAndArrivedItsAlert()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            StartTracking(app, "D101");
            // Turning the network off must show the imgNoConnection sign on the tracking page.
            app.Until("imgNoConnection", "network off");
            var alert = app.Until("== Alert ==", "tap arrivedButton");
            Assert.Contains("Verifica la tua connessione internet", alert);
            // After dismissing the alert and turning the network back on, the sign must disappear.
            var screen = app.Until("arrivedButton", "tap Ok", "network on");
            Assert.DoesNotContain("imgNoConnection", screen);
        }
    }
}
