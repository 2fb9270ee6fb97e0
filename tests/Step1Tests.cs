/*
 * Covers step 1 of a claimed case file: the four outline photos, plate recognition from the rear
 * photo, the plate entry, resuming after a restart and cancelling. Each test reaches step 1
 * through the Steps helpers, which log in, choose a driver and claim D102. It then checks the
 * screen, the server log and state, the picture files under the data folder and the single local
 * row.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace MeltaNor.Tests
{
    public class Step1Tests
    {
        [Fact]
        public void FourPhotosRecognisedPlateAndOnToStep2()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.ToStep1();
            // With a null plate no picture carries a plate, and only the REAR side ever gets one.
            app.Photos(null, "SX");
            // FRONT follows SX, so the camera must open on that side's file name.
            app.WaitFor("CAMERA open for d102-0000-4000-8000-000000000002_FRONT.jpg", "tap carShapeImage");
            // Cancelling the camera keeps progress at one of four sides, 0.25.
            var screen = app.Until("Errore nella foto, riprova", "cancel");
            Assert.Contains("ProgressBar 0.25", screen);
            screen = app.Photos("EF456GH", "FRONT", "DX", "REAR");
            // Right after the REAR photo the left arrow is absent; tapping the right arrow brings
            // it up.
            Assert.DoesNotContain("arrowLeft", screen);
            app.Until("arrowLeft", "tap arrowRight");
            Assert.Contains("recognize: EF456GH", server.Log);
            // The recognised plate must be filled into the plate entry.
            app.Until("targaEntry Entry [Targa del veicolo] \"EF456GH\"", "tap avantiButton");
            app.Until("== DataEntryStep2 ==", "tap confermaButton");
            foreach (var side in new[] { "SX", "FRONT", "DX", "REAR" })
                Assert.True(File.Exists(Path.Combine(app.Data, "pictures", "MeltaNor", "d102-0000-4000-8000-000000000002_" + side + ".jpg")));
            // The claimed file has exactly one local row, and its JSON keeps the detected plate.
            var row = Assert.Single(LocalRow.All(app.Data));
            Assert.Contains("\"CarLicenseDetected\":\"EF456GH\"", row.DossierContent);
        }

        [Fact]
        public void ReopeningResumesAtTheNextSide()
        {
            using var server = new Server();
            string data;
            using (var first = new AppRun(server))
            {
                first.ToStep1();
                first.Photos(null, "SX", "FRONT");
                data = first.Data;
            }
            using var app = new AppRun(server, data);
            app.Until("Ripristino dossier", "until Marco Verdi", "row soccorritoriList 1", "tap avantiButton");
            var screen = app.Until("== DataEntryStep1 ==", "tap confirmButton");
            // SX and FRONT were taken before the restart, so the restored page asks for the right
            // side and shows 0.5, two of four.
            Assert.Contains("Fotografa il lato destro", screen);
            Assert.Contains("ProgressBar 0.5", screen);
        }

        [Fact]
        public void EmptyPlateIsRefused()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.ToStep1();
            app.Photos(null, "SX", "FRONT", "DX", "REAR");
            // No plate was recognised, so the entry is empty and confirming must raise the alert.
            app.Until("targaEntry Entry [Targa del veicolo] \"\"", "tap avantiButton");
            Assert.Contains("Inserisci la targa del veicolo", app.Until("== Alert ==", "tap confermaButton"));
        }

        [Fact]
        public void ChangedPlateIsConfirmedAndRekeysTheRow()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.ToStep1();
            app.Photos("EF456GH", "SX", "FRONT", "DX", "REAR");
            var before = Assert.Single(LocalRow.All(app.Data));
            app.Until("targaEntry", "tap avantiButton");
            // The typed "zz 999 zz" differs from the detected EF456GH, so a confirmation alert
            // must appear.
            Assert.Contains("La targa è diversa", app.Until("== Alert ==", "type targaEntry zz 999 zz", "tap confermaButton"));
            app.Until("== DataEntryStep2 ==", "tap Sì");
            var row = Assert.Single(LocalRow.All(app.Data));
            // The code becomes "D102 - " plus the plate uppercased without spaces: "zz 999 zz"
            // turns into ZZ999ZZ.
            Assert.Equal("D102 - ZZ999ZZ", row.DossierCode);
            Assert.Contains("\"CarLicense\":\"ZZ999ZZ\"", row.DossierContent);
            // Every other stored field must carry over unchanged from the row before the rename.
            Assert.Equal((before.CreatedOn, before.Status, before.OwnerGuid, before.RelatedMemberGuid, before.DossierImageDataEntryStep1, before.PhotoCounterDataEntryStep2),
                (row.CreatedOn, row.Status, row.OwnerGuid, row.RelatedMemberGuid, row.DossierImageDataEntryStep1, row.PhotoCounterDataEntryStep2));
        }

        [Fact]
        public void CancelResetsTheCaseFileOnTheServer()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.ToStep1();
            app.Photos(null, "SX");
            // Cancel goes through a confirmation popup; afterwards D102 must be back in the list,
            // open and unassigned on the server, with no local row left.
            app.Until("Vuoi annullare il dossier?", "tap annullaButton");
            app.Until("row 2: D102", "tap confirmButton");
            var dossier = server.Dossier("D102");
            Assert.Equal(("Open", null), ((string)dossier["Status"], (string)dossier["AssignedTo"]));
            Assert.Empty(LocalRow.All(app.Data));
        }
    }
}
