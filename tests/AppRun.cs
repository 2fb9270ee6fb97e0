using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MeltaNor.Server;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeltaNor.Tests
{
    /// <summary>
    /// The back-end stand-in on a free loopback port, in this process.
    /// </summary>
    public sealed class Server : IDisposable
    {
        private readonly List<string> lines = new List<string>();
        private readonly List<string> addresses = new List<string>();
        private readonly WebApplication web;

        /// <param name="changeSeed">Changes a copy of the seed before the server starts.</param>
        public Server(Action<JObject> changeSeed = null)
        {
            var seedFile = Path.Combine(AppContext.BaseDirectory, "seed.json");
            if (changeSeed != null)
            {
                var seed = JObject.Parse(File.ReadAllText(seedFile));
                changeSeed(seed);
                seedFile = Path.GetTempFileName();
                File.WriteAllText(seedFile, seed.ToString());
            }
            var backEnd = new BackEnd(seedFile, line => { lock (lines) lines.Add(line); });
            web = BackEnd.Create(new[] { "--urls", "http://127.0.0.1:0" }, backEnd);
            web.Use(async (http, next) =>
            {
                lock (lines) addresses.Add(http.Request.Path + http.Request.QueryString);
                if (Down) http.Abort();
                else if (FailOnce != null && http.Request.Path.Value.EndsWith(FailOnce)) { FailOnce = null; http.Response.StatusCode = 503; }
                else await next();
            });
            web.StartAsync().Wait();
            Url = web.Urls.First();
            State = () => JObject.Parse(backEnd.State());
        }

        public string Url { get; }
        /// <summary>While set, every connection is dropped: the back end is unreachable.</summary>
        public bool Down { get; set; }
        /// <summary>The next call to the method so named gets an error status.</summary>
        public string FailOnce { get; set; }
        public Func<JObject> State { get; }
        public string Log { get { lock (lines) return string.Join("\n", lines); } }
        /// <summary>The address of every request, dropped ones included.</summary>
        public string Addresses { get { lock (lines) return string.Join("\n", addresses); } }

        public void Dispose() => web.StopAsync().Wait();
    }

    /// <summary>
    /// The app started as the README says, in a process of its own with its own data folder,
    /// driven through the device shell.
    /// </summary>
    public sealed class AppRun : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public AppRun(Server server, string data = null)
        {
            Data = data ?? Directory.CreateTempSubdirectory("meltanor-").FullName;
            var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "MeltaNor.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var arg in new[] { Path.Combine(root, "console", "bin", configuration, "net10.0", "MeltaNor.Console.dll"), "--data", Data })
                start.ArgumentList.Add(arg);
            if (server != null) { start.ArgumentList.Add("--server"); start.ArgumentList.Add(server.Url); }
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Data { get; }
        public string Output { get { lock (output) return output.ToString(); } }

        public AppRun Send(params string[] commands)
        {
            foreach (var command in commands) process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            return this;
        }

        /// <summary>
        /// Runs shell commands and waits until the output printed since holds the text.
        /// </summary>
        public string WaitFor(string text, params string[] commands) =>
            Await(commands, seen => seen.Contains(text) ? seen : null, "Did not see \"" + text + "\"");

        /// <summary>
        /// Runs shell commands, then `until text`, and returns the screen printed after it.
        /// </summary>
        public string Until(string text, params string[] commands)
        {
            var mark = "> until " + text;
            return Await(commands.Append("until " + text).ToArray(), seen =>
            {
                var at = seen.IndexOf(mark);
                if (at < 0 || seen.IndexOf("== end ==", at) < 0) return null;
                seen = seen.Substring(at);
                Assert.False(seen.Contains("TIMEOUT waiting for"), "Did not see \"" + text + "\". Output:\n" + Output);
                return seen.Substring(0, seen.IndexOf("== end =="));
            }, "No screen after until " + text);
        }

        /// <summary>
        /// Runs shell commands and waits up to 90 s until found gives a result for the output
        /// printed since.
        /// </summary>
        private string Await(string[] commands, Func<string, string> found, string failure)
        {
            var from = Output.Length;
            Send(commands);
            var end = DateTime.UtcNow.AddSeconds(90);
            while (DateTime.UtcNow < end)
            {
                var result = found(Output.Substring(from));
                if (result != null) return result;
                if (process.HasExited) { process.WaitForExit(); Assert.Fail("The app ended with " + process.ExitCode + ". Output:\n" + Output); }
                Thread.Sleep(100);
            }
            Assert.Fail(failure + ". Output:\n" + Output);
            return null;
        }

        public void Quit()
        {
            Send("quit");
            process.StandardInput.Close();
            if (!process.WaitForExit(30000)) process.Kill();
            process.WaitForExit();
        }

        public void Dispose()
        {
            if (!process.HasExited) Quit();
        }
    }
}
