/*
 * Runs the LDAP revocation checker against a real slapd process that holds a certificate
 * revocation list built in the test. SlapdFixture writes a minimal config and an LDIF holding the
 * CRL, loads it offline with slapadd, then starts slapd on a loopback port and waits until it
 * accepts connections. xUnit creates the fixture once and passes it to every test in
 * LdapAuthTests, so all tests query the same server through its Port. Dispose stops the server
 * before deleting its directory.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using LdapAuth;
using Xunit;

namespace Security.Tests
{
    /// <summary>slapd on a free loopback port, holding a CRL made here under cn=CRL,o=test.</summary>
    public sealed class SlapdFixture : IDisposable
    {
        public int Port { get; }
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        private readonly Process slapd;

        public SlapdFixture()
        {
            // The CRL lists serials 12 34 and 0A BC DE, so the hex strings "1234" and "0ABCDE" are
            // revoked and any other serial is not.
            var crl = new CertificateRevocationListBuilder();
            crl.AddEntry(new byte[] { 0x12, 0x34 }, DateTimeOffset.Now.AddDays(-2));
            crl.AddEntry(new byte[] { 0x0A, 0xBC, 0xDE }, DateTimeOffset.Now.AddDays(-1));
            // The CRL is signed by a throwaway CA that CreateSelfSigned returns with its private
            // key, and it carries CRL number 1 and a next update seven days ahead.
            byte[] der = crl.Build(TestCerts.CreateCa("CN=Test CRL CA, O=Test"), 1, DateTimeOffset.Now.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            string conf = Path.Combine(dir, "slapd.conf");
            Directory.CreateDirectory(Path.Combine(dir, "db"));
            File.WriteAllText(conf, $"include /etc/ldap/schema/core.schema\npidfile {dir}/slapd.pid\nmodulepath /usr/lib/ldap\n"
                + $"moduleload back_mdb\ndatabase mdb\nsuffix \"o=test\"\ndirectory {dir}/db\n");
            // The o=test entry comes before cn=CRL,o=test because the CRL entry is its child, and
            // the double colon marks the attribute value as base64 of the DER bytes.
            File.WriteAllText(Path.Combine(dir, "crl.ldif"), "dn: o=test\nobjectClass: organization\no: test\n\n"
                + "dn: cn=CRL,o=test\nobjectClass: cRLDistributionPoint\ncn: CRL\n"
                + "certificateRevocationList;binary:: " + Convert.ToBase64String(der) + "\n");
            // slapadd writes into the mdb directory before slapd starts, so the CRL entry is
            // already stored when the server opens the database.
            Process.Start("/usr/sbin/slapadd", new[] { "-f", conf, "-l", Path.Combine(dir, "crl.ldif") }).WaitForExit();

            // Binding to port 0 lets the OS choose a free port; the listener is stopped straight
            // away so slapd can bind that port itself.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            slapd = Process.Start("/usr/sbin/slapd", new[] { "-d", "0", "-f", conf, "-h", $"ldap://127.0.0.1:{Port}/" });
            // Polls up to 100 times with 100 ms pauses, about ten seconds in all; the constructor
            // returns on the first successful connection, or after the last attempt even if none
            // succeeded.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // slapd is killed and awaited before the directory is deleted, since the running
            // server still has files open inside it.
            slapd.Kill();
            slapd.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    public class LdapAuthTests : IClassFixture<SlapdFixture>
    {
        private readonly SlapdFixture slapd;

        public LdapAuthTests(SlapdFixture slapd)
        {
            this.slapd = slapd;
        }

        [Fact]
        public async Task ExplicitRequestFindsRevokedSerials()
        {
            var checker = Factories.GetCertChecker(Factories.GetConnection("127.0.0.1", slapd.Port));
            // This request names the base, filter and binary attribute directly, so the checker
            // does not have to locate the CRL itself.
            var request = new SearchRequest("o=test", "(objectClass=cRLDistributionPoint)", SearchScope.Subtree, "certificateRevocationList;binary");

            Assert.True(await checker.IsRevoked("0ABCDE", request));
            Assert.False(await checker.IsRevoked("5678", request));
        }

        [Fact]
        public async Task DefaultRequestWithDomainFindsRevokedSerials()
        {
            var checker = Factories.GetCertChecker(Factories.GetConnection("127.0.0.1", slapd.Port, "test"));

            // With the domain "test" and no explicit request, the checker must find the CRL entry
            // by itself; "1234" is listed and "1235" is not.
            Assert.True(await checker.IsRevoked("1234"));
            Assert.False(await checker.IsRevoked("1235"));
        }

        [Fact]
        public async Task SerialOfOddLengthIsRefused()
        {
            var checker = Factories.GetCertChecker(Factories.GetConnection("127.0.0.1", slapd.Port));

            // Three hex digits cannot form whole bytes, so the checker throws before it ever
            // queries the server.
            await Assert.ThrowsAsync<ArgumentException>(() => checker.IsRevoked("123"));
        }
    }
}
