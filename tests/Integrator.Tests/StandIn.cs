/*
 * Starts one in-process web host that serves the web server, PMS APIs, queue endpoint and router
 * on ports chosen at run time. It gives tests the base URL, the router port and an HTTP client for
 * seeding and reading the host's state. Configure then writes a temporary ini file and runs the
 * program's own configuration over it, so a test builds the host, configures, and disposes it
 * last. The assembly attribute makes tests run one at a time, since each one configures the
 * program through static members such as Program.Configure.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using JalbeZo.Stubs;
using Microsoft.AspNetCore.Builder;
using RaldeNo.Services.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Integrator.Tests
{
    /// <summary>
    /// The stand-in host (web server, PMS APIs, SQS, MikroTik router) started in the test on free ports,
    /// and the program configured against it through its own config.ini reading.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string RouterUser = "admin";
        public const string RouterPassword = "admin";

        private readonly WebApplication _app;

        public StandIn()
        {
            // The router port is fixed before startup because it must be passed as a startup
            // argument, while the web side binds port 0 and learns its port after starting.
            MikrotikPort = FreePort();
            _app = StubHost.Build(new[]
            {
                "--urls", "http://127.0.0.1:0",
                "--mikrotik-port", MikrotikPort.ToString(),
                "--mikrotik-user", RouterUser,
                "--mikrotik-password", RouterPassword
            });
            _app.StartAsync().GetAwaiter().GetResult();
            // Single expects exactly one bound address. The trailing slash lets callers append
            // paths directly, as SqsTests does with BaseUrl plus sqs and the ini does with
            // WebServerUrl.
            BaseUrl = _app.Urls.Single().TrimEnd('/') + "/";
            Admin = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        }

        public string BaseUrl { get; }

        public int MikrotikPort { get; }

        public HttpClient Admin { get; }

        public string Post(string path, string json)
        {
            return Send(HttpMethod.Post, path, json);
        }

        public string Put(string path, string json)
        {
            return Send(HttpMethod.Put, path, json);
        }

        public string Get(string path)
        {
            return Send(HttpMethod.Get, path, null);
        }

        /// <summary>Adds a company to the web stand-in and points the program at it (config.ini [Integrator]).</summary>
        public IntegratorHotelSettings Configure(int companyId, string companyJson, string mode = "Default",
            string password = "senha", string hotels = "")
        {
            // A null companyJson posts nothing, so the web host never hears of that company, which
            // is what the unknown-company test relies on.
            if (companyJson != null)
            {
                var json = companyJson.Trim();
                // Requires a JSON object ending in a closing brace: the brace is cut and Id and
                // Password are appended, so {"Pms":1} with id 7 and password p becomes
                // {"Pms":1,"Id":7,"Password":"p"}. The same password is then written to the ini.
                var company = json.Substring(0, json.Length - 1) + ",\"Id\":" + companyId + ",\"Password\":\"" + password + "\"}";
                Post("admin/web/companies", company);
            }

            // A fresh Guid in the name keeps each test's file apart. The hotels text goes verbatim
            // under the [Integrator.Hotels] section.
            var ini = Path.Combine(Path.GetTempPath(), "integrator-" + Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllText(ini, "[Integrator]\nMode=" + mode + "\nWebServerUrl=" + BaseUrl + "\nCompanyId=" + companyId
                + "\nPassword=" + password + "\n\n[Integrator.Hotels]\n" + hotels);
            try
            {
                return RaldeNo.Services.Integrator.Program.Configure(new IniFile(ini));
            }
            finally
            {
                // Deleted in finally, so the file is removed even when the program's configuration
                // throws.
                File.Delete(ini);
            }
        }

        /// <summary>The company's MikroTik settings pointing at the router stand-in.</summary>
        public string MikrotikJson
        {
            // A property fragment with no surrounding braces, meant to be spliced into a company
            // object as TxtTests does, pointing the company's router at the port picked in the
            // constructor.
            get { return "\"MikrotikConfiguration\":{\"Ip\":\"127.0.0.1:" + MikrotikPort + "\",\"Login\":\"" + RouterUser + "\",\"Password\":\"" + RouterPassword + "\"}"; }
        }

        public static void WaitUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // The condition is tested before the deadline, so one that turns true right at the
            // timeout still passes. With the 20000 ms default and 100 ms sleeps, that is about 200
            // polls.
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("A condição não foi atingida a tempo.");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            Admin.Dispose();
            // The host is stopped before it is disposed, both waited on synchronously because
            // Dispose cannot await.
            _app.StopAsync().GetAwaiter().GetResult();
            _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        private string Send(HttpMethod method, string path, string json)
        {
            var request = new HttpRequestMessage(method, path);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = Admin.Send(request);
            // The body is read before the status check so that a failure message carries the
            // server's reply along with the method, path and numeric status.
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(method + " " + path + " -> " + (int)response.StatusCode + ": " + body);
            return body;
        }

        private static int FreePort()
        {
            // Binding port 0 on loopback lets the operating system assign a free port, which is
            // read back and released for the router to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
