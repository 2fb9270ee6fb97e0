// Stand-in for the company back end (the app's PublicApi web services) and for the cloud
// plate-recognition service. State lives in memory, seeded from seed.json (or --seed <file>), one
// copy per environment (PROD, TEST); each call is printed, with what it stored, and GET /state
// returns the whole state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeltaNor.Server
{
    /// <summary>
    /// A real plate-recognition service reads the plate from the image pixels; this stub instead
    /// scans the raw bytes, read as Latin-1 text, for "plate=" and returns an empty results list
    /// when that text is absent, however visible a plate is.
    /// </summary>
    public class BackEnd
    {
        private readonly JObject seed;
        private readonly Dictionary<string, JObject> environments = new Dictionary<string, JObject>();
        private readonly Action<string> print;

        public BackEnd(string seedFile, Action<string> print)
        {
            seed = JObject.Parse(File.ReadAllText(seedFile));
            this.print = print;
        }

        public static void Main(string[] args)
        {
            var seedFile = Path.Combine(AppContext.BaseDirectory, "seed.json");
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--seed" && i + 1 < args.Length) seedFile = args[++i];
                else rest.Add(args[i]);
            }
            var app = Create(rest.ToArray(), new BackEnd(seedFile, Console.WriteLine));
            app.Run();
        }

        /// <summary>
        /// Builds the web application; the caller starts it (tests do so on a free loopback port).
        /// </summary>
        public static WebApplication Create(string[] args, BackEnd backEnd)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.MapGet("/APIEntryPoint/GetEndPoint", (HttpContext http) => backEnd.GetEndPoint(http));
            app.MapMethods("/{environment}/PublicApi/{method}", new[] { "GET", "POST" },
                (HttpContext http, string environment, string method) => backEnd.PublicApi(http, environment, method));
            app.MapPost("/v1/recognize", (HttpRequest request) => backEnd.Recognize(request));
            app.MapGet("/state", () => Results.Content(backEnd.State(), "application/json"));
            return app;
        }

        public string State()
        {
            lock (this) return new JObject(environments.Select(e => new JProperty(e.Key, e.Value))).ToString();
        }

        private JObject Environment(string name)
        {
            if (!environments.TryGetValue(name, out var state))
            {
                state = (JObject)seed.DeepClone();
                state["Tokens"] = new JObject();
                state["Receivers"] = new JObject();
                state["Files"] = new JObject();
                state["Subscriptions"] = new JArray();
                state["GpsTracking"] = new JArray();
                state["AppLog"] = new JArray();
                environments[name] = state;
            }
            return state;
        }

        private IResult GetEndPoint(HttpContext http)
        {
            var environment = http.Request.Query["environment"].ToString();
            if (environment != "PROD" && environment != "TEST")
                return Results.NotFound();
            print($"{environment} GetEndPoint");
            var baseUrl = $"{http.Request.Scheme}://{http.Request.Host}/{environment}";
            lock (this)
                return Json(new JObject { ["EndpointURL"] = baseUrl, ["Notification"] = new JObject { ["SenderID"] = Environment(environment)["SenderID"] } });
        }

        private async Task<IResult> PublicApi(HttpContext http, string environment, string method)
        {
            if (environment != "PROD" && environment != "TEST")
                return Results.NotFound();
            var form = http.Request.HasFormContentType ? await http.Request.ReadFormAsync() : null;
            var body = form == null && http.Request.Method == "POST" ? await new StreamReader(http.Request.Body).ReadToEndAsync() : null;
            lock (this)
            {
                var state = Environment(environment);
                if (method == "Login")
                {
                    string username = form?["Username"].ToString(), password = form?["Password"].ToString();
                    var user = state["Users"].FirstOrDefault(u => (string)u["Username"] == username && (string)u["Password"] == password);
                    if (user == null)
                    {
                        print($"{environment} Login {username}: refused");
                        return Results.Unauthorized();
                    }
                    var token = Guid.NewGuid().ToString("N");
                    state["Tokens"][token] = user["Guid"];
                    print($"{environment} Login {user["Username"]}: token issued");
                    return Json(new JValue(token));
                }
                var userGuid = (string)state["Tokens"][http.Request.Headers["token"].ToString()];
                if (userGuid == null)
                {
                    print($"{environment} {method}: refused, no valid token");
                    return Results.Unauthorized();
                }
                var me = state["Users"].First(u => (string)u["Guid"] == userGuid);
                var dossiers = (JArray)state["Dossiers"];
                JObject Sent(string field) => JObject.Parse(form[field]);
                JObject Stored(JObject sent) => dossiers.OfType<JObject>().FirstOrDefault(d => (string)d["Guid"] == (string)sent["Guid"]);
                switch (method)
                {
                    case "GetUserInfo":
                        print($"{environment} GetUserInfo {me["Username"]}");
                        return Json(new JObject { ["Guid"] = me["Guid"], ["Username"] = me["Username"], ["CultureSuffix"] = me["CultureSuffix"], ["EnableLog"] = me["EnableLog"] });
                    case "GetCompanyAndMembersInfo":
                        print($"{environment} GetCompanyAndMembersInfo");
                        return Json(state["Company"]);
                    case "GetOpenDossiers":
                        print($"{environment} GetOpenDossiers");
                        return Json(new JArray(dossiers.Where(d => (string)d["Status"] != "Closed")));
                    case "GetConfiguration":
                        print($"{environment} GetConfiguration");
                        return Json(state["Configuration"]);
                    case "GetTranslations":
                        print($"{environment} GetTranslations");
                        return Json(state["Translations"]);
                    case "GetOpenALPRKey":
                        print($"{environment} GetOpenALPRKey");
                        return Json(state["OpenALPRKey"]);
                    case "UpdateUserExtendedInfo":
                    {
                        var info = JObject.Parse(body);
                        state["Receivers"][(string)info["UserGuid"]] = info["ReceiverId"];
                        print($"{environment} UpdateUserExtendedInfo: receiver {info["ReceiverId"]} for user {info["UserGuid"]}");
                        return Results.Ok();
                    }
                    case "AssignDossierToUser":
                    {
                        var sent = Sent("dossierJson");
                        var stored = Stored(sent);
                        if (stored == null) return Results.NotFound();
                        stored["Status"] = "InWorking";
                        stored["AssignedTo"] = sent["AssignedTo"];
                        print($"{environment} AssignDossierToUser {stored["Code"]}: InWorking, assigned to {sent["AssignedTo"]}");
                        return Results.Ok();
                    }
                    case "UploadDossierFiles":
                    {
                        var guid = JsonConvert.DeserializeObject<string>(form["dossierGuid"]);
                        var files = JArray.Parse(form["dossierFiles"]);
                        var stored = (JObject)(state["Files"][guid] ?? (state["Files"][guid] = new JObject()));
                        foreach (var file in files)
                            stored[(string)file["Name"]] = file["Content"];
                        print($"{environment} UploadDossierFiles {guid}: {string.Join(", ", files.Select(f => (string)f["Name"]))}");
                        return Results.Ok();
                    }
                    case "UpdateDossierInfo":
                    {
                        var sent = Sent("dossierJson");
                        var stored = Stored(sent);
                        if (stored == null) return Results.NotFound();
                        stored.Replace(sent);
                        print($"{environment} UpdateDossierInfo {sent["Code"]}: status {sent["Status"]}, vehicle found {sent["VehicleFounded"]}, plate {sent["CarLicense"]}, detected {sent["CarLicenseDetected"]}");
                        return Results.Ok();
                    }
                    case "UpdateDossierState":
                    {
                        var sent = Sent("dossierJson");
                        var stored = Stored(sent);
                        if (stored == null) return Results.NotFound();
                        stored["Status"] = sent["Status"];
                        print($"{environment} UpdateDossierState {stored["Code"]}: {sent["Status"]}");
                        return Results.Ok();
                    }
                    case "ResetDossier":
                    {
                        var sent = Sent("dossierJson");
                        var stored = Stored(sent);
                        if (stored == null) return Results.NotFound();
                        stored["Status"] = "Open";
                        stored["AssignedTo"] = null;
                        ((JObject)state["Files"]).Remove((string)stored["Guid"]);
                        print($"{environment} ResetDossier {stored["Code"]}: open, unassigned, files dropped");
                        return Results.Ok();
                    }
                    case "LogGPSTracking":
                    {
                        var sent = Sent("gpsTrackingInfo");
                        ((JArray)state["GpsTracking"]).Add(sent);
                        print($"{environment} LogGPSTracking {sent["EventType"]} dossier {sent["DossierId"]} mission {sent["MissionCode"]} driver {sent["DriverCode"]} at {sent["Latitude"]},{sent["Longitude"]}");
                        return Results.Ok();
                    }
                    case "LogAppEntry":
                    {
                        var sent = Sent("logObj");
                        ((JArray)state["AppLog"]).Add(sent);
                        print($"{environment} LogAppEntry {sent["Level"]} {sent["Username"]}/{sent["DriverName"]}/{sent["DossierCode"]}: {sent["Exception"]}");
                        return Results.Ok();
                    }
                    default:
                        return Results.NotFound();
                }
            }
        }

        /// <summary>
        /// Reads the plate from a "plate=XXX" text comment inside the picture (a JPEG comment or a
        /// PNG text chunk); only the secret key handed out by GetOpenALPRKey is accepted.
        /// </summary>
        private async Task<IResult> Recognize(HttpRequest request)
        {
            var form = await request.ReadFormAsync();
            if (form["secret_key"] != (string)seed["OpenALPRKey"]["SecretKey"])
            {
                print("recognize: refused, wrong secret key");
                return Results.Unauthorized();
            }
            var picture = Encoding.Latin1.GetString(Convert.FromBase64String(form["image_bytes"]));
            var match = Regex.Match(picture, "plate=([A-Za-z0-9]+)");
            var results = new JArray();
            if (match.Success)
                results.Add(new JObject { ["plate"] = match.Groups[1].Value });
            print($"recognize: {(match.Success ? match.Groups[1].Value : "no plate")}");
            return Json(new JObject { ["plate"] = new JObject { ["results"] = results } });
        }

        private static IResult Json(JToken token) => Results.Content(token.ToString(Formatting.None), "application/json");
    }
}
