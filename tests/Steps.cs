using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MeltaNor.Tests
{
    /// <summary>
    /// The steps most jobs start with, through the device shell.
    /// </summary>
    public static class Steps
    {
        public const string UserGuid = "a1f0c3de-5b2e-4c8a-9d61-2f4e8b7c1a01";

        public static string Login(this AppRun app, string username = "mrossi", string password = "Soccorso1") =>
            app.Until("== ActiveUsers ==", "until loginButton", "type usernameEntry " + username, "type passwordEntry " + password, "tap loginButton");

        public static string ChooseDriver(this AppRun app, int row = 1) =>
            app.Until("row 1: D101", "until Marco Verdi", "row soccorritoriList " + row, "tap avantiButton");

        /// <summary>
        /// Claims the case file on the given list row and answers the claim popup yes.
        /// </summary>
        public static string Claim(this AppRun app, string code, string waitFor) =>
            app.Until(waitFor, "row dossiersList " + Row(app, code), "tap avantiButton", "until confirmButton", "tap confirmButton");

        private static int Row(AppRun app, string code)
        {
            var screen = app.Until(code);
            var line = screen.Split('\n').Last(l => l.Contains("row ") && l.Contains(code));
            return int.Parse(line.Trim().Split(' ')[1].TrimEnd(':'));
        }

        /// <summary>
        /// The number printed for the first element of the given kind ("Entry", "Switch", ...)
        /// that comes after the label with the text.
        /// </summary>
        public static int Number(string screen, string after, string kind)
        {
            var lines = screen.Split('\n');
            var start = Array.FindIndex(lines, l => l.Contains("Label \"" + after + "\""));
            var line = lines.Skip(start + 1).First(l => l.Split(' ').Length > 1 && l.Split(' ')[1].StartsWith(kind));
            return int.Parse(line.Split(' ')[0]);
        }

        public static JObject Dossier(this Server server, string code, string environment = "PROD") =>
            (JObject)server.State()[environment]["Dossiers"].First(d => (string)d["Code"] == code);

        /// <summary>
        /// Claims the case file, answers that the vehicle is present and waits for step 1.
        /// </summary>
        public static string ToStep1(this AppRun app, string code = "D102")
        {
            app.Login();
            app.ChooseDriver();
            app.Claim(code, "presente");
            return app.Until("carShapeImage", "tap confirmButton");
        }

        /// <summary>
        /// Takes the given sides' photos from step 1's outline; the rear one carries the plate.
        /// </summary>
        public static string Photos(this AppRun app, string plate, params string[] sides)
        {
            string screen = null;
            foreach (var side in sides)
            {
                app.WaitFor("CAMERA open", "tap carShapeImage");
                screen = app.Until(side == "REAR" ? "RiscattaFotoButton" : "carShapeImage", "photo " + app.Picture(side, side == "REAR" ? plate : null));
            }
            return screen;
        }

        public static string ToStep2(this AppRun app, string plate = "EF456GH")
        {
            app.ToStep1();
            app.Photos(plate, "SX", "FRONT", "DX", "REAR");
            app.Until("targaEntry", "tap avantiButton");
            return app.Until("== DataEntryStep2 ==", "tap confermaButton");
        }

        /// <summary>
        /// Fills step 2's required values: the kilometres and the kind of truck.
        /// </summary>
        public static void FillRequired(this AppRun app)
        {
            var screen = app.Until("Chilometri percorsi", "tap BoolAndValueImage");
            app.Until("\"12\"", "type " + Number(screen, "Chilometri percorsi", "Entry") + " 12");
            screen = app.Until("Picker", "tap ListDataImage");
            app.Until("\"Gru\"", "pick " + Number(screen, "Tipo di carro", "Picker") + " 2");
        }

        public static void Eventually(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Xunit.Assert.True(DateTime.UtcNow < end, "condition not met in time");
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>
        /// A picture file with a `plate=` text comment, as the plate stand-in reads it.
        /// </summary>
        public static string Picture(this AppRun app, string name, string plate = null)
        {
            var path = Path.Combine(app.Data, name + ".jpg");
            var comment = System.Text.Encoding.ASCII.GetBytes((plate != null ? "plate=" + plate : "no plate") + " " + name);
            var bytes = new byte[] { 0xFF, 0xD8, 0xFF, 0xFE, 0, (byte)(comment.Length + 2) }
                .Concat(comment).Concat(new byte[] { 0xFF, 0xD9 }).ToArray();
            File.WriteAllBytes(path, bytes);
            return path;
        }
    }
}
