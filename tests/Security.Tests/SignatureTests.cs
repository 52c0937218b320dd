/*
 * Signs a small XML case file and checks that the signature verifies, embeds the signer's
 * certificate and stops verifying once the content changes. xUnit creates a new class instance for
 * each test, so each test gets its own freshly written XML file under a random name. The PFX path
 * goes through FileSignature, while the IC-card path goes through JPKIService with a certificate
 * placed in the current user's personal store for the length of the Sign call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using JPKISignature;
using Xunit;
using FileSign = FileSignature.FileSignature;

namespace Security.Tests
{
    public class SignatureTests
    {
        /// <summary>
        /// Static, so every test in the class shares one CA and does not pay for a new 2048-bit key
        /// each time.
        /// </summary>
        private static readonly X509Certificate2 Ca = TestCerts.CreateCa("CN=Test Court CA, O=Japanese Judiciary");
        private readonly string xmlPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");

        public SignatureTests()
        {
            File.WriteAllText(xmlPath, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<case>\n  <no>1001</no>\n  <body>判決</body>\n</case>\n");
        }

        [Fact]
        public void SignedWithP12VerifiesUntilChanged()
        {
            var cert = TestCerts.Issue(Ca, "CN=Judge, O=Japanese Judiciary", new byte[] { 0x21 });
            string p12 = TestCerts.SavePfx(cert, "pw");

            FileSign.Sign(xmlPath, p12, "pw");

            Assert.True(FileSign.VerifySignature(xmlPath));
            // PreserveWhitespace keeps load and save from reformatting the file, so the only
            // change that breaks the signature is the edited body text.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(xmlPath);
            // The first X509Certificate element holds base64 DER of the signing certificate, which
            // must equal the one saved in the PFX.
            Assert.Equal(cert.RawData, Convert.FromBase64String(document.GetElementsByTagName("X509Certificate")[0].InnerText));
            document.GetElementsByTagName("body")[0].InnerText = "改ざん";
            document.Save(xmlPath);
            Assert.False(FileSign.VerifySignature(xmlPath));
        }

        [Fact]
        public void UnsignedDocumentDoesNotVerify()
        {
            Assert.False(FileSign.VerifySignature(xmlPath));
        }

        [Fact]
        public void ExpirationAndPasswordOfCertificateFile()
        {
            string valid = TestCerts.SavePfx(TestCerts.Issue(Ca, "CN=Judge", new byte[] { 0x22 }), "pw");
            // daysFromNow -1 gives a NotAfter of yesterday, while the other certificate is valid
            // for another 365 days.
            string expired = TestCerts.SavePfx(TestCerts.Issue(Ca, "CN=Judge", new byte[] { 0x23 }, -1), "pw");

            Assert.True(FileSign.CheckExpirationDateFileCert(valid, "pw"));
            Assert.False(FileSign.CheckExpirationDateFileCert(expired, "pw"));
            // ThrowsAny accepts CryptographicException or any subclass raised for the wrong PFX
            // password.
            Assert.ThrowsAny<CryptographicException>(() => FileSign.CheckExpirationDateFileCert(valid, "wrong"));
        }

        [Fact]
        public void IcCardSignsWithCertificateInUserStore()
        {
            // This first call relies on the user store holding no suitable certificate yet, and
            // expects the exact message for that case.
            var e = Assert.Throws<Exception>(() => JPKIService.Sign(xmlPath));
            Assert.Equal("ICカードの署名用証明書が見つかりません。ICカードを確認してください。", e.Message);

            var jpkiCa = TestCerts.CreateCa("CN=Test JPKI CA, O=JPKI, C=JP");
            var card = TestCerts.Issue(jpkiCa, "CN=Card Holder", new byte[] { 0x31 });
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(card);
                // The finally block removes the certificate even if Sign throws, so the user store
                // returns to its earlier state.
                try
                {
                    JPKIService.Sign(xmlPath);
                }
                finally
                {
                    store.Remove(card);
                }
            }

            Assert.True(JPKIService.VerifySignature(xmlPath));
            Assert.Contains(Convert.ToBase64String(card.RawData), File.ReadAllText(xmlPath));
        }
    }
}
