/*
 * Exercises login and logout end to end. Each test starts the app through AppRun, usually against
 * a Server, drives it with text commands and asserts on the returned screen text, the app's
 * output, or the server's call log, requested addresses or JSON state. The restart tests run two
 * AppRun instances in sequence on one data folder, disposing the first before starting the second,
 * to check what the saved credentials do on the next start.
 */
using System.IO;
using Xunit;

namespace MeltaNor.Tests
{
    public class LoginTests
    {
        [Fact]
        public void StartShowsTheLoginPage()
        {
            // With a null server the test relies only on the page drawn at start.
            using var app = new AppRun(null);
            var screen = app.Until("loginButton");
            Assert.Contains("== LoginPage ==", screen);
            Assert.Contains("versionLabel Label \"v. 3.14\"", screen);
            Assert.Contains("usernameEntry Entry [Username]", screen);
            Assert.Contains("passwordEntry Entry [Password]", screen);
        }

        [Fact]
        public void EmptyFieldGivesItsToast()
        {
            using var app = new AppRun(null);
            // Only the username gets text, so the password stays empty and the tap must produce
            // the toast.
            app.WaitFor("TOAST Insert username and password", "type usernameEntry x", "tap loginButton");
        }

        [Fact]
        public void LoginLoadsTheProfileAndSendsThePushToken()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            var screen = app.Login();
            // Waiting for the second member row ensures the members list has loaded before the
            // push token checks.
            Assert.Contains("Marco Verdi", app.Until("Anna Gialli"));
            Assert.Contains("PUSH SUBSCRIBED " + Steps.UserGuid, app.Output);
            foreach (var call in new[] { "PROD GetEndPoint", "PROD Login mrossi: token issued", "PROD GetUserInfo mrossi", "PROD GetTranslations", "PROD GetCompanyAndMembersInfo" })
                Assert.Contains(call, server.Log);
            // The token the app stored in its data folder must equal the one the server registered
            // under the user's guid in the PROD Receivers map.
            var token = File.ReadAllText(Path.Combine(app.Data, "pushtoken.txt"));
            Assert.Equal(token, (string)server.State()["PROD"]["Receivers"][Steps.UserGuid]);
            // The password must not appear in any address the server received.
            Assert.DoesNotContain("Soccorso1", server.Addresses);
        }

        [Fact]
        public void AnErrorStatusOnTheFirstAttemptIsRetried()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            // Only the first GetEndPoint request is set to fail, so the test expects that request
            // and one retry.
            server.FailOnce = "GetEndPoint";
            app.Login();
            // Splitting on the name and subtracting one counts occurrences: "a GetEndPoint b
            // GetEndPoint c" splits into three parts, giving 2.
            Assert.Equal(2, server.Addresses.Split("GetEndPoint").Length - 1);
        }

        [Fact]
        public void TestingSuffixLogsInOnTest()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            // The .testing suffix must send the login to TEST with the bare name mrossi and leave
            // the PROD state null.
            app.Login("mrossi.testing");
            Assert.Contains("TEST Login mrossi: token issued", server.Log);
            Assert.Null(server.State()["PROD"]);
        }

        [Fact]
        public void WrongPasswordGivesItsToastAndSendsNoLog()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            // The commands wait for the form, type both fields and tap; a rejected login must add
            // no AppLog entry on PROD.
            app.WaitFor("TOAST Check username and password", "until loginButton", "type usernameEntry mrossi", "type passwordEntry wrong", "tap loginButton");
            Assert.Contains("== LoginPage ==", app.Until("loginButton"));
            Assert.Empty(server.State()["PROD"]["AppLog"]);
        }

        [Fact]
        public void NoNetworkShowsTheConnectionLabel()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            // The network is turned off before the tap, so the label must appear and the server
            // log must hold no Login entry.
            var screen = app.Until("Check your internet connection", "until loginButton", "network off", "type usernameEntry mrossi", "type passwordEntry Soccorso1", "tap loginButton");
            Assert.Contains("loginButton Button", screen);
            Assert.DoesNotContain("Login", server.Log);
        }

        [Fact]
        public void NextStartLogsInWithTheSavedCredentials()
        {
            using var server = new Server();
            string data;
            using (var first = new AppRun(server))
            {
                first.Login();
                data = first.Data;
            }
            // The second run reuses the first run's data folder, so it must log in without typing,
            // leaving two PROD logins in the log.
            using var second = new AppRun(server, data);
            second.Until("Anna Gialli");
            Assert.Equal(2, server.Log.Split("PROD Login mrossi: token issued").Length - 1);
        }

        [Fact]
        public void SavedCredentialsThatNoLongerWorkShowTheFormAgain()
        {
            string data;
            using (var server = new Server())
            using (var first = new AppRun(server))
            {
                first.Login();
                data = first.Data;
            }
            // The seed callback changes the first user's password, so the credentials saved by the
            // first run are rejected.
            using var changed = new Server(seed => seed["Users"][0]["Password"] = "Cambiata1");
            using var app = new AppRun(changed, data);
            app.WaitFor("TOAST Check username and password");
            var screen = app.Until("loginButton");
            // The form must come back with the saved username already filled in.
            Assert.Contains("usernameEntry Entry [Username] \"mrossi\"", screen);
            Assert.Contains("passwordEntry Entry", screen);
        }

        [Fact]
        public void LogoutFromTheMembersPage()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.Login();
            var screen = app.Until("== LoginPage ==", "until Anna Gialli", "tap logoutButton", "until Vuoi uscire?", "tap confirmButton");
            Assert.Contains("loginButton", screen);
        }

        [Fact]
        public void LogoutFromTheCaseFileList()
        {
            using var server = new Server();
            using var app = new AppRun(server);
            app.Login();
            app.ChooseDriver();
            // After choosing a driver the logout button is on the case-file list, and the same
            // confirm flow must return to the login page.
            var screen = app.Until("== LoginPage ==", "tap logoutButton", "until Vuoi uscire?", "tap confirmButton");
            Assert.Contains("loginButton", screen);
        }
    }
}
