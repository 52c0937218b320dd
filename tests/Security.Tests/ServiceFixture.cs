/*
 * Starts the signature service host and its OCSP responder in process on a loopback port, once for
 * every test in the "service" collection. InitializeAsync seeds a data folder, builds the host
 * from command-line style arguments, adds a middleware that records each request's Accept header,
 * starts it, and only then reads the bound Url. It also sets up the static HTTP and OCSP clients
 * before any test uses them. DisposeAsync stops the host and then removes the data folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using SignService;
using Xunit;

namespace Security.Tests
{
    /// <summary>The stand-in signature service and OCSP responder, on a free loopback port.</summary>
    public class ServiceFixture : IAsyncLifetime
    {
        public const string Password = "pw";
        public static readonly byte[] RevokedSerial = { 0x0B, 0xAD };
        public X509Certificate2 Ca { get; } = TestCerts.CreateCa("CN=Test GPKI CA, O=Test");
        /// <summary>
        /// Each fixture gets its own temporary folder, which becomes the host's --data root.
        /// </summary>
        public string Data { get; } = Directory.CreateTempSubdirectory().FullName;
        public string Url { get; private set; }
        public string LastAccept { get; private set; }
        private WebApplication app;

        public async Task InitializeAsync()
        {
            // Folder 1001 is seeded with one XML and one plain-text file for the tests that use
            // the service.
            Directory.CreateDirectory(Path.Combine(Data, "1001"));
            File.WriteAllText(Path.Combine(Data, "1001", "a.xml"), "<doc/>");
            File.WriteAllText(Path.Combine(Data, "1001", "b.txt"), "b");
            // Port 0 lets the OS pick the port, which is why Url is read only after StartAsync;
            // the revoked serial is passed as uppercase hex.
            app = SignServiceHost.Build(new[]
            {
                "--urls", "http://127.0.0.1:0", "--data", Data, "--ca", TestCerts.SavePfx(Ca, Password),
                "--capassword", Password, "--users", "alice:secret", "--revoked", Convert.ToHexString(RevokedSerial),
                "--Logging:LogLevel:Default", "Warning",
            });
            // This middleware must be added before StartAsync for requests to pass through it; it
            // overwrites LastAccept on each request and always calls the next step.
            app.Use((context, next) =>
            {
                LastAccept = context.Request.Headers.Accept.ToString();
                return next(context);
            });
            await app.StartAsync();
            Url = app.Urls.First();
            HttpConnection.HttpConnection.CreateInstance(null, null, false);
            OcspClient.OcspClient.CreateInstance(null, null, false);
        }

        public Task LoginAsync()
        {
            // These credentials match the alice:secret entry given in --users.
            return HttpConnection.HttpConnection.LoginAsync(Url + "/login", "alice", "secret", "userid");
        }

        public async Task DisposeAsync()
        {
            await app.DisposeAsync();
            Directory.Delete(Data, true);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
