using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SpermAnalyzerApp.Tests
{
    /// <summary>
    /// The built program, started in a new temporary working directory on a free localhost port,
    /// driven over HTTP with a cookie-keeping client, its data file written by stubs/analyzer.sh.
    /// </summary>
    public sealed class App : IDisposable
    {
        static readonly string Build = AppContext.BaseDirectory.Replace("/tests/bin/", "/src/bin/");
        static readonly string Analyzer = Path.Combine(Build[..Build.IndexOf("/src/bin/")], "stubs", "analyzer.sh");
        public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        public readonly HttpClient Http;
        /// <summary>What the program has written to its error output.</summary>
        public readonly StringBuilder Errors = new StringBuilder();
        readonly Process process;

        /// <summary>Records 1 to <paramref name="records"/> are in the data file at start.</summary>
        public App(int records = 0)
        {
            for (int serial = 1; serial <= records; serial++)
                Record(serial);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            process = Process.Start(new ProcessStartInfo("dotnet", new[] { Build + "SpermAnalyzerApp.dll", url })
            {
                WorkingDirectory = Dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            process.ErrorDataReceived += (_, e) => { lock (Errors) Errors.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            process.StandardOutput.ReadLine();
            Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(url) };
        }

        public string DataFile => Path.Combine(Dir, "data", "HUMAN.DBS");

        /// <summary>The analyzer appends test SERIAL of patient NAME (default PatientSERIAL), report id RSERIAL.</summary>
        public void Record(int serial, string name = null, string file = "data/HUMAN.DBS") =>
            Process.Start("bash", new[] { Analyzer, Path.Combine(Dir, file), serial.ToString(), "R" + serial, name ?? "Patient" + serial }).WaitForExit();

        /// <summary>A form post, as a browser sends it; PUT and DELETE go in the _method field.</summary>
        public Task<HttpResponseMessage> Post(string path, params string[] fields) =>
            Http.PostAsync(path, new FormUrlEncodedContent(fields.Chunk(2).Select(f => KeyValuePair.Create(f[0], f[1]))));

        public Task<string> Get(string path) => Http.GetStringAsync(path);

        public Task<HttpResponseMessage> SignIn(string username = "admin", string password = "123456") =>
            Post("/login", "Username", username, "Password", password);

        /// <summary>Waits up to the given seconds for the condition; a failing check counts as false.</summary>
        public static bool Eventually(Func<bool> condition, int seconds)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                try { if (condition()) return true; }
                catch (Exception) { }
            }
            return false;
        }

        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
