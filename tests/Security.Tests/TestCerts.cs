/*
 * Creates RSA certificates for the tests: self-signed CAs, end-entity certificates issued by them
 * with a chosen serial and lifetime, and password-protected PFX files in the temp folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.Tests
{
    /// <summary>Certificates made for the tests.</summary>
    internal static class TestCerts
    {
        public static X509Certificate2 CreateCa(string subject)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Marks the certificate as a CA with no path length limit, and the extension is
                // critical.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-30), DateTimeOffset.Now.AddYears(2));
            }
        }

        /// <summary>
        /// The certificate starts 20 days back, inside the CA's 30-day head start, because
        /// CertificateRequest.Create throws when the child's validity runs outside the issuer's;
        /// with the default 365 days the end date falls within the CA's two years.
        /// </summary>
        public static X509Certificate2 Issue(X509Certificate2 ca, string subject, byte[] serial, int daysFromNow = 365)
        {
            RSA rsa = RSA.Create(2048);
            var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Create returns the certificate without a private key, so CopyWithPrivateKey attaches
            // it for signing and PFX export; the serial bytes are used exactly as given.
            return request.Create(ca, DateTimeOffset.Now.AddDays(-20), DateTimeOffset.Now.AddDays(daysFromNow), serial).CopyWithPrivateKey(rsa);
        }

        public static string SavePfx(X509Certificate2 cert, string password)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".p12");
            // Returns a path with a random name in the temp folder; this method does not delete
            // the file.
            File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx, password));
            return path;
        }
    }
}
