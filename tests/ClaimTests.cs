using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeltaNor.Tests
{
    public class ClaimTests
    {
        [Fact]
        public void MembersAreFilteredAndForwardOpensTheCaseFileList()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.Login();
            // The filter text is typed in upper case with padding spaces. The test expects Luca
            // Neri to still match and Marco Verdi to drop out.
            var screen = app.Until("row 1: Luca Neri", "until Anna Gialli", "type userFilter  NERI ");
            Assert.DoesNotContain("Marco Verdi", screen);
            // A filter of spaces alone is expected to bring the whole list back, and with no
            // member chosen yet Avanti stays disabled.
            screen = app.Until("Anna Gialli", "type userFilter  ");
            Assert.Contains("avantiButton Button \"Avanti\" (disabled)", screen);
            // With the filter cleared, row 2 is Luca Neri, as the userLabel assertion below
            // confirms.
            screen = app.Until("row 1: D101", "row soccorritoriList 2", "tap avantiButton");
            Assert.Contains("userLabel Label \"(Luca Neri)\"", screen);
            Assert.Contains("row 4: D105 - QR345ST", screen);
            Assert.DoesNotContain("D104", screen);
            // BackEnd prefixes each printed line with the environment, so these lines show the app
            // fetched configuration and key from PROD after a member was chosen.
            Assert.Contains("PROD GetConfiguration", server.Log);
            Assert.Contains("PROD GetOpenALPRKey", server.Log);
        }

        [Fact]
        public void MemberNameWithBracesStillLoadsTheList()
        {
            // The label must show the braces exactly as stored in the seed.
            using var server = new Server(seed => seed["Company"]["RelatedMembers"][0]["Name"] = "Marco {Verdi}");
            using var app = new AppRun(server);
            app.Login();
            var screen = app.Until("row 1: D101", "until Anna Gialli", "row soccorritoriList 1", "tap avantiButton");
            Assert.Contains("userLabel Label \"(Marco {Verdi})\"", screen);
        }

        [Fact]
        public void MinimumVersionAboveTheAppsShowsItsPopup()
        {
            // A minimum version far above any real one is meant to trigger the obsolete-version
            // popup right after login.
            using var server = new Server(seed => seed["Configuration"]["APP_MIN_VERSION"] = "20991231");
            using var app = new AppRun(server);
            // The credentials are typed here rather than through Login because the popup is
            // expected to appear in place of the normal next screen.
            var screen = app.Until("Versione obsoleta", "until loginButton", "type usernameEntry mrossi", "type passwordEntry Soccorso1", "tap loginButton");
            Assert.Contains("confirmButton Button \"Aggiorna\"", screen);
            // Only an update button is offered; no cancel button lets the user go on.
            Assert.DoesNotContain("cancelButton", screen);
        }

        [Fact]
        public void ListIsFilteredAndRefreshedEvery30Seconds()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.Login();
            app.ChooseDriver();
            // "ef4" matches only D102, whose plate is EF456GH.
            var screen = app.Until("row 1: D102", "type dossierFilter ef4");
            Assert.DoesNotContain("D101", screen);
            // After clearing the filter, row 2 is D102; selecting it lets the refresh check that
            // the selection survives.
            app.Until("row 4: D105", "type dossierFilter  ", "row dossiersList 2");
            CloseOnServer(server, "D101");
            // Waiting 31 s passes one 30-second refresh. D101 was closed on the server, so D102
            // moves from row 2 to row 1 and keeps its selection.
            screen = app.Until("row 1: D102 - EF456GH (selected)", "wait 31");
            Assert.DoesNotContain("D101", screen);
        }

        [Fact]
        public void ComingBackFromTheHistoryKeepsOneRefreshLoop()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.Login();
            app.ChooseDriver();
            app.Until("row 1: D101", "tap STORICO DOSSIER", "wait 15", "back", "wait 20");
            // Split yields n+1 pieces for n matches. Exactly two GetOpenDossiers calls over
            // roughly 35 s fits one load plus one 30-second refresh; a second refresh loop started
            // on coming back would add calls.
            Assert.Equal(2, server.Log.Split("GetOpenDossiers").Length - 1);
        }

        /// <summary>
        /// Logs in as another seeded user, then posts the dossier from server state with Status set
        /// to Closed. UpdateDossierState copies only Status into the stored dossier.
        /// </summary>
        private static void CloseOnServer(Server server, string code)
        {
            using var http = new System.Net.Http.HttpClient();
            var login = new System.Net.Http.MultipartFormDataContent { { new System.Net.Http.StringContent("lbianchi"), "Username" }, { new System.Net.Http.StringContent("Soccorso2"), "Password" } };
            // Login answers with a JSON string, so the token arrives wrapped in quotes; Trim
            // strips them before the token goes in the header.
            var token = http.PostAsync(server.Url + "/PROD/PublicApi/Login", login).Result.Content.ReadAsStringAsync().Result.Trim('"');
            var dossier = server.Dossier(code);
            dossier["Status"] = "Closed";
            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, server.Url + "/PROD/PublicApi/UpdateDossierState");
            request.Headers.Add("token", token);
            // The form field name must be dossierJson, the field the back end parses for dossier
            // calls.
            request.Content = new System.Net.Http.MultipartFormDataContent { { new System.Net.Http.StringContent(dossier.ToString()), "dossierJson" } };
            Assert.True(http.SendAsync(request).Result.IsSuccessStatusCode);
        }

        [Fact]
        public void ClaimShowsTheFeaturesAndAssignsTheCaseFile()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.Login();
            app.ChooseDriver();
            // Row 3 is D103, as the server assertions below confirm; tapping Avanti opens the
            // features popup.
            var popup = app.Until("cancelButton", "row dossiersList 3", "tap avantiButton");
            Assert.Contains("labelTracking Label \"Tracking\"", popup);
            Assert.Contains("labelInfoPhoto Label \"Foto + informazioni rapporto\"", popup);
            var screen = app.Until("dossiersList", "tap cancelButton");
            // Carriage returns are removed so the newline check also holds on Windows. A line
            // ending right after the quote means Avanti is enabled.
            Assert.Contains("avantiButton Button \"Avanti\"\n", screen.Replace("\r", ""));
            // Confirming calls AssignDossierToUser, which sets Status to InWorking and AssignedTo
            // to the driver chosen earlier.
            app.Until("Pronto a partire", "tap avantiButton", "until confirmButton", "tap confirmButton");
            var dossier = server.Dossier("D103");
            Assert.Equal("InWorking", (string)dossier["Status"]);
            Assert.Equal("Marco Verdi", (string)dossier["AssignedTo"]);
            // The claim also leaves exactly one local row in the app's data folder, still Pending.
            var row = Assert.Single(LocalRow.All(app.Data));
            Assert.Equal(("D103 - IJ789KL", "Pending"), (row.DossierCode, row.Status));
            app.Until("== GpsLocatorTracking ==", "tap confirmButton");
        }

        [Fact]
        public void VehicleNotPresentClosesTheCaseFile()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.Login();
            app.ChooseDriver();
            app.Claim("D102", "presente");
            // Cancel answers no to the vehicle-present question, so VehicleFounded is expected
            // false and the dossier is closed.
            var screen = app.Until("row 3: D105", "tap cancelButton");
            var dossier = server.Dossier("D102");
            Assert.Equal(("Closed", false), ((string)dossier["Status"], (bool)dossier["VehicleFounded"]));
            Assert.DoesNotContain("D102", screen);
            Assert.Equal("Close", Assert.Single(LocalRow.All(app.Data)).Status);
        }

        [Fact]
        public void VehiclePresentWithoutPhotosClosesTheCaseFile()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.Login();
            app.ChooseDriver();
            app.Claim("D105", "presente");
            // Confirm answers yes; with no photos taken, the dossier is still expected to close,
            // with VehicleFounded true.
            Assert.DoesNotContain("D105", app.Until("row 3: D103", "tap confirmButton"));
            var dossier = server.Dossier("D105");
            Assert.Equal(("Closed", true), ((string)dossier["Status"], (bool)dossier["VehicleFounded"]));
            Assert.Equal("Close", Assert.Single(LocalRow.All(app.Data)).Status);
        }

        [Fact]
        public void MissingClaimTextLeavesTheAppRunning()
        {
            // Dropping this translation key must not crash the app. The claim attempt ends back on
            // the list with nothing UNHANDLED printed.
            using var server = new Server(seed => ((JObject)seed["Translations"]).Remove("SelectDossier_Dialog_text"));
            using var app = new AppRun(server);
            app.Login();
            app.ChooseDriver();
            Assert.Contains("== Dossiers ==", app.Until("dossiersList", "row dossiersList 1", "tap avantiButton"));
            Assert.DoesNotContain("UNHANDLED", app.Output);
        }

        [Fact]
        public void FailedUpdateShowsThePopupAgain()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.Login();
            app.ChooseDriver();
            app.Claim("D105", "presente");
            // While Down is set, every connection is aborted, so the update fails. The server
            // keeps the InWorking status from the claim, and the question popup is expected again.
            server.Down = true;
            app.WaitFor("TOAST Errore, riprova", "tap confirmButton");
            Assert.Contains("Il veicolo è presente?", app.Until("presente"));
            Assert.Equal("InWorking", (string)server.Dossier("D105")["Status"]);
        }

        [Fact]
        public void LogEntriesReachTheBackEnd()
        {
            // Without APP_MIN_VERSION, the app is expected to report a KeyNotFoundException as the
            // one ERROR entry, and still carry on.
            using var server = new Server(seed => ((JObject)seed["Configuration"]).Remove("APP_MIN_VERSION"));
            using var app = new AppRun(server);
            app.Login();
            app.ChooseDriver();
            app.Claim("D105", "presente");
            // LogAppEntry appends each sent entry to the PROD AppLog array; State() returns it
            // along with the rest of the in-memory state.
            var log = server.State()["PROD"]["AppLog"].Cast<JObject>().ToList();
            var error = log.Single(e => (string)e["Level"] == "ERROR");
            Assert.Equal("ActiveUsers - getConfiguration", (string)error["Section"]);
            Assert.Contains("KeyNotFoundException", (string)error["Exception"]);
            Assert.Equal(("mrossi", Steps.UserGuid), ((string)error["Username"], (string)error["UserGuid"]));
            var device = log.Single(e => (string)e["Level"] == "DEVICE");
            Assert.Contains("PERMISSIONS: CAMERA: Granted", (string)device["Exception"]);
            Assert.Equal("Marco Verdi", (string)device["DriverName"]);
            Assert.False(string.IsNullOrEmpty((string)device["DeviceModel"]));
            var info = log.Single(e => (string)e["Exception"] == "Preso in carico il dossier");
            Assert.Equal(("INFO", "D105", "Marco Verdi"), ((string)info["Level"], (string)info["DossierCode"], (string)info["DriverName"]));
        }
    }
}
