/*
 * Checks how local case-file rows are used after a restart: reopening from the history list, the
 * restore offer shown after choosing a driver, and the removal of old sent rows. The restart tests
 * run a first AppRun, keep its data folder, and start a second one on the same folder and server,
 * so the second run sees the first run's SQLite rows and picture files.
 */
using System;
using System.Linq;
using Xunit;

namespace MeltaNor.Tests
{
    public class ResumeTests
    {
        /// <summary>
        /// Guid written as RelatedMemberGuid on the seeded rows.
        /// </summary>
        private const string MemberGuid = "c3f2e5a0-7d4a-4eac-9f83-4b6a0d9e3c03";

        [Fact]
        public void HistoryReopensAPendingCaseFileOnItsSavedPage()
        {
            using var server = new Server();
            string data;
            using (var first = new AppRun(server))
            {
                first.ToStep2();
                first.Until("Foto danni", "tap PicturesOptionsImage");
                first.WaitFor("CAMERA open", "tap Foto danni");
                first.Until("Foto danni[1]", "photo " + first.Picture("danni"));
                first.Until("Nota salvata", "tap NotesImage", "type NoteEntry Nota salvata");
                data = first.Data;
            }
            using var app = new AppRun(server, data);
            // Choosing the driver brings up the restore offer for the pending file; cancelling it
            // leads to the case-file list instead of resuming.
            app.Until("Ripristino dossier", "until Marco Verdi", "row soccorritoriList 1", "tap avantiButton");
            app.Until("row 1: D101", "tap cancelButton");
            var history = app.Until("== BackupPage ==", "tap STORICO DOSSIER");
            Assert.Contains("row 1: D102 - EF456GH", history);
            // Picking a history row asks for confirmation; confirming must reopen step 2, the page
            // saved for D102.
            app.Until("Sei sicuro di voler ripristare il dossier", "row dossiersList 1");
            var screen = app.Until("== DataEntryStep2 ==", "tap confirmButton");
            // The saved photo and note must come back: one damage photo taken gives a Foto
            // danni[1] button.
            Assert.Contains("Button \"Foto danni[1]\"", app.Until("Foto danni", "tap PicturesOptionsImage"));
            Assert.Contains("NoteEntry Editor \"Nota salvata\"", app.Until("NoteEntry", "tap NotesImage"));
        }

        [Fact]
        public void HistoryRemovesWeekOldSentRows()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            // Both seeded rows are closed, one 8 days old and one 1 day old, so only the 8-day row
            // is past a week and must go.
            foreach (var (code, days) in new[] { ("D900 - OLD0001", 8), ("D901 - NEW0001", 1) })
                LocalRow.Insert(app.Data, new LocalRow
                {
                    DossierCode = code, DossierContent = "{}", CreatedOn = DateTime.Now.AddDays(-days), Status = "Close",
                    Page = "DataEntryStep2", OwnerGuid = Steps.UserGuid, RelatedMemberGuid = MemberGuid
                });
            app.Login();
            app.ChooseDriver();
            app.Until("== BackupPage ==", "tap STORICO DOSSIER");
            var sent = app.Until("row 1: D901 - NEW0001", "tap Dossier inviati");
            Assert.DoesNotContain("D900", sent);
            // The database is read directly, so the old row must be deleted, not merely hidden.
            Assert.Equal(new[] { "D901 - NEW0001" }, LocalRow.All(app.Data).Select(r => r.DossierCode));
        }

        [Fact]
        public void RestoreOfferReopensTrackingWithoutASecondStart()
        {
            using var server = new Server();
            string data;
            using (var first = new AppRun(server))
            {
                first.Login();
                first.ChooseDriver();
                first.Claim("D101", "Pronto a partire");
                first.Until("arrivedButton", "tap confirmButton", "gps 45.4642 9.19");
                // Tracking is sent in the background, so the log is polled until STARTED appears
                // before the first run ends.
                Steps.Eventually(() => server.Log.Contains("LogGPSTracking STARTED"));
                data = first.Data;
            }
            using var app = new AppRun(server, data);
            var popup = app.Until("Ripristino dossier", "until Marco Verdi", "row soccorritoriList 1", "tap avantiButton");
            Assert.Contains("(D101 - AB123CD)", popup);
            app.Until("arrivedButton", "tap confirmButton", "gps 45.47 9.2");
            Steps.Eventually(() => server.Log.Contains("LogGPSTracking RUNNING"));
            // The resumed run must not send a second STARTED; its first position must go out as
            // RUNNING.
            Assert.Equal(new[] { "STARTED", "RUNNING" }, server.State()["PROD"]["GpsTracking"].Select(e => (string)e["EventType"]));
        }
    }
}
