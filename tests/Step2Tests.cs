/*
 * Covers step 2 of a case file and its sending: option answers, required values and photos, the
 * note limit, uploading photos in more than one call, the background resend after a failed upload,
 * and cancelling. Each test reaches step 2 with Steps.ToStep2, which takes the four outline photos
 * with plate EF456GH. It then asserts on the screen text, the D102 dossier and its files in the
 * server's PROD state, the server log and the local row.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeltaNor.Tests
{
    public class Step2Tests
    {
        [Fact]
        public void ReportIsSentWithAnswersNotesAndEveryPhoto()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            var screen = app.ToStep2();
            // Steps.Number finds the numbered control after the option's label, so the toggle hits
            // that option's switch wherever it sits.
            app.Until("Switch on", "toggle " + Steps.Number(screen, "Veicolo incidentato", "Switch"));
            screen = app.Until("Pneumatici danneggiati", "tap BoolAndValueImage");
            screen = app.Until("Label \"Sì\"", "toggle " + Steps.Number(screen, "Pneumatici danneggiati", "Switch"));
            app.Until("\"3\"", "type " + Steps.Number(screen, "Pneumatici danneggiati", "Entry") + " 3");
            app.FillRequired();
            app.Until("Foto documento", "tap PicturesOptionsImage");
            // Each photo is taken from its own button; one Foto danni photo adds a Foto danni[1]
            // button, and a second adds Foto danni[2].
            foreach (var button in new[] { "Foto documento", "Foto danni", "Foto danni[1]" })
            {
                app.WaitFor("CAMERA open", "tap " + button);
                app.Until("avantiButton Button \"Invia\"\n", "photo " + app.Picture(button));
            }
            Assert.Contains("Button \"Foto danni[2]\"", app.Until("Foto danni[2]"));
            // 401 characters are typed, and the screen must show only 400 of them.
            screen = app.Until("NoteEntry", "tap NotesImage", "type NoteEntry " + new string('n', 401));
            Assert.Contains("\"" + new string('n', 400) + "\"", screen);
            // The position is given before sending so that it lands in the dossier's coordinates.
            app.Until("Inviare il dossier?", "type NoteEntry Nota del soccorritore", "gps 45.4642 9.19", "tap avantiButton");
            app.Until("Dossier inviato", "tap confirmButton");
            app.Until("row 1: D101", "tap Ok");

            var dossier = server.Dossier("D102");
            Assert.Equal(("Closed", "Nota del soccorritore"), ((string)dossier["Status"], (string)dossier["Notes"]));
            Assert.Equal(("45.4642", "9.19"), ((string)dossier["GpsLatitude"], (string)dossier["GpsLongitute"]));
            // Returns the answer whose option guid matches; Single fails if that option is missing
            // or repeated.
            JObject Answer(string option) => dossier["DossierOptionsUserCompiled"].Cast<JObject>().Single(o => (string)o["Option"]["Guid"] == option);
            Assert.True((bool)Answer("opt-incidentato")["IsSelected"]);
            Assert.Equal((true, "3"), ((bool)Answer("opt-gomme")["IsSelected"], (string)Answer("opt-gomme")["ValueSelected"]));
            Assert.Equal("12", (string)Answer("opt-km")["ValueSelected"]);
            Assert.Equal("Gru", (string)Answer("opt-carro")["ValueSelected"]);
            // File names must come in this order: the four outline sides, the document, then the
            // damage photos numbered from 0.
            var files = ((JObject)server.State()["PROD"]["Files"]["d102-0000-4000-8000-000000000002"]).Properties().Select(p => p.Name);
            Assert.Equal(new[] { "SX", "FRONT", "DX", "REAR", "DOC", "DANNI_0", "DANNI_1" }.Select(n => "d102-0000-4000-8000-000000000002_" + n + ".jpg"), files);
            // Seven files went up in two UploadDossierFiles calls, so the photos must be sent in
            // more than one call.
            Assert.Equal(2, server.Log.Split("UploadDossierFiles").Length - 1);
            // After a successful send the local row stays, with status Close.
            Assert.Equal("Close", Assert.Single(LocalRow.All(app.Data)).Status);
        }

        [Fact]
        public void MissingValuesAreListed()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.ToStep2();
            var popup = app.Until("Compila i campi obbligatori", "tap avantiButton");
            Assert.Contains("-Chilometri percorsi", popup);
            Assert.Contains("-Tipo di carro", popup);
            // The popup lists each missing required value, and the dossier stays InWorking on the
            // server.
            Assert.Equal("InWorking", (string)server.Dossier("D102")["Status"]);
        }

        [Fact]
        public void MissingRequiredPhotoIsListedBeforeSending()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.ToStep2();
            app.FillRequired();
            var popup = app.Until("Inviare il dossier?", "tap avantiButton");
            // No document photo was taken, so the send popup must name DOC among the missing
            // photos.
            Assert.Contains("Mancano le foto obbligatorie:", popup);
            Assert.Contains("-DOC", popup);
        }

        [Fact]
        public void FailedUploadIsKeptAndResentInTheBackground()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.ToStep2();
            app.FillRequired();
            app.Until("Inviare il dossier?", "tap avantiButton");
            // Down is set after the popup opens, so only the send that follows the confirmation
            // fails.
            server.Down = true;
            app.WaitFor("TOAST Impossibile salvare le foto momentaneamente, dossier salvato in locale", "tap confirmButton");
            app.Until("== Dossiers ==");
            var row = Assert.Single(LocalRow.All(app.Data));
            // The row is kept as Pending with TriedToSend set, while its content already says
            // Closed.
            Assert.Equal(("Pending", true), (row.Status, row.TriedToSend));
            Assert.Contains("\"Status\":\"Closed\"", row.DossierContent);

            server.Down = false;
            // The resend runs in the background, so the wait allows 240 seconds instead of the
            // default 30.
            Steps.Eventually(() => LocalRow.All(app.Data).Single().Status == "Close", 240);
            Assert.Equal("Closed", (string)server.Dossier("D102")["Status"]);
            // Only the four outline photos were taken in this test, so four files must reach the
            // server.
            Assert.Equal(4, ((JObject)server.State()["PROD"]["Files"]["d102-0000-4000-8000-000000000002"]).Count);
        }

        [Fact]
        public void AFailedChunkKeepsTheCaseFileForResending()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.ToStep2();
            app.FillRequired();
            app.Until("Foto documento", "tap PicturesOptionsImage");
            app.WaitFor("CAMERA open", "tap Foto documento");
            app.Until("avantiButton Button \"Invia\"\n", "photo " + app.Picture("documento"));
            app.Until("Inviare il dossier?", "tap avantiButton");
            // Only the first upload call fails, so the test expects a single call before the list
            // shows again.
            server.FailOnce = "UploadDossierFiles";
            app.Until("row 1: D101", "tap confirmButton");
            Assert.Equal(1, server.Log.Split("UploadDossierFiles").Length - 1);
            // With a failed call the dossier is not closed on the server, and the local row is
            // kept for resending.
            Assert.Equal("InWorking", (string)server.Dossier("D102")["Status"]);
            var row = Assert.Single(LocalRow.All(app.Data));
            Assert.Equal(("Pending", true), (row.Status, row.TriedToSend));
        }

        [Fact]
        public void CancelResetsTheCaseFile()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.ToStep2();
            app.Until("Vuoi annullare il dossier?", "tap annullaButton");
            app.Until("row 2: D102", "tap confirmButton");
            // Cancel from step 2 must send ResetDossier, reopen D102 and remove the local row.
            Assert.Equal("Open", (string)server.Dossier("D102")["Status"]);
            Assert.Contains("ResetDossier D102", server.Log);
            Assert.Empty(LocalRow.All(app.Data));
        }
    }
}
