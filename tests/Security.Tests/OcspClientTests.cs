/*
 * Calls the OCSP client against the responder hosted by ServiceFixture, using certificates issued
 * by the fixture's CA. The "service" collection makes every test share one running host and its
 * Url. The tests cover the PFX-path and certificate overloads, a serial the host was told is
 * revoked, the Accept header seen on the wire, and the failure raised when the wrong issuer
 * certificate is supplied.
 */
using System;
using System.Threading.Tasks;
using Xunit;
using Ocsp = OcspClient.OcspClient;

namespace Security.Tests
{
    [Collection("service")]
    public class OcspClientTests
    {
        private readonly ServiceFixture service;

        public OcspClientTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task GoodCertificateFromP12IsGood()
        {
            var cert = TestCerts.Issue(service.Ca, "CN=Good User, O=Test", new byte[] { 0x10, 0x01 });
            string p12 = TestCerts.SavePfx(cert, "userpw");

            // This overload takes a PFX path and password; the issuer is passed as raw DER bytes
            // of the fixture CA.
            var status = await Ocsp.ValidateOCSP(p12, "userpw", service.Url + "/ocsp", service.Ca.RawData);

            Assert.Equal(Ocsp.CertificateStatusEnum.Good, status);
        }

        [Fact]
        public async Task RevokedCertificateIsRevoked()
        {
            // RevokedSerial is the serial the host was started with as revoked, so the responder
            // reports this certificate as revoked.
            var cert = TestCerts.Issue(service.Ca, "CN=Revoked User, O=Test", ServiceFixture.RevokedSerial);

            var status = await Ocsp.ValidateOCSP(cert, service.Url + "/ocsp", service.Ca.RawData);

            Assert.Equal(Ocsp.CertificateStatusEnum.Revoked, status);
        }

        [Fact]
        public async Task RepeatedChecksSendOneAcceptValue()
        {
            var cert = TestCerts.Issue(service.Ca, "CN=Good User, O=Test", new byte[] { 0x10, 0x03 });

            await Ocsp.ValidateOCSP(cert, service.Url + "/ocsp", service.Ca.RawData);
            await Ocsp.ValidateOCSP(cert, service.Url + "/ocsp", service.Ca.RawData);

            // LastAccept holds the header of the latest request only; StringValues joins repeated
            // values with commas, so this exact match shows the second call sent a single value.
            Assert.Equal("application/ocsp-response", service.LastAccept);
        }

        [Fact]
        public async Task OtherCaCertificateFails()
        {
            var cert = TestCerts.Issue(service.Ca, "CN=Good User, O=Test", new byte[] { 0x10, 0x02 });
            // The other CA has the same subject name as the fixture CA but a new key, so the check
            // fails on the key rather than on the name.
            var otherCa = TestCerts.CreateCa("CN=Test GPKI CA, O=Test");

            // ThrowsAsync requires exactly Exception, not a subclass, and the message must match
            // word for word.
            var e = await Assert.ThrowsAsync<Exception>(() => Ocsp.ValidateOCSP(cert, service.Url + "/ocsp", otherCa.RawData));

            Assert.Equal("OCSP による証明書の有効性確認に失敗しました。", e.Message);
        }
    }
}
