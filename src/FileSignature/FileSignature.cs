/*
 * Signs and verifies XML files with a certificate and private key held in a PKCS#12 file. The file
 * is loaded again on every call and the XML work is left to CryptoService.
 * CheckExpirationDateFileCert lets a caller test the validity period before signing, since Sign
 * does not check it. CreateInstance sets up the same shared log file and LOG switch as the other
 * services.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace FileSignature
{
    /// <summary>
    /// 証明書ファイル（.p12）による署名
    /// </summary>
    public class FileSignature
    {
        private static readonly TraceSource appTrace = new TraceSource("FileSignature");

        /// <summary>
        /// トレースの初期化
        /// </summary>
        public static void CreateInstance()
        {
            appTrace.Listeners.Add(new TraceLogListener.TraceLogListener(@".\log\application_ttossig_%YYYYMMDD%_%VERSION%.log"));
            appTrace.Switch.Level = ConfigurationManager.AppSettings["LOG"] == "1" ? SourceLevels.Information : SourceLevels.Off;
        }

        /// <summary>
        /// 証明書ファイルの有効期限を確認する
        /// </summary>
        /// <param name="certPath">証明書ファイルのパス</param>
        /// <param name="password">証明書のパスワード</param>
        /// <returns>現在が有効期間内のとき true</returns>
        public static bool CheckExpirationDateFileCert(string certPath, string password)
        {
            // A wrong password throws CryptographicException, which the caller shows.
            X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12FromFile(certPath, password);
            DateTime now = DateTime.Now;
            // Both ends are inclusive and compared in local time, since X509Certificate2 reports
            // NotBefore and NotAfter as local times. For example, a NotAfter of 23:59:59 still
            // counts as valid during that second.
            bool valid = certificate.NotBefore <= now && now <= certificate.NotAfter;
            // Only NotAfter is logged, so a certificate that is not yet valid shows a future end
            // date together with false.
            appTrace.TraceEvent(TraceEventType.Information, 1, "CheckExpirationDateFileCert " + certificate.NotAfter + " : " + valid);
            return valid;
        }

        /// <summary>
        /// 証明書ファイルでXMLファイルに署名する
        /// </summary>
        /// <param name="xmlPath">XMLファイルのパス</param>
        /// <param name="certPath">証明書ファイルのパス</param>
        /// <param name="password">証明書のパスワード</param>
        public static void Sign(string xmlPath, string certPath, string password)
        {
            appTrace.TraceEvent(TraceEventType.Information, 1, "Sign " + xmlPath);
            // The PKCS#12 file is opened again for each XML file. A wrong password or a missing
            // file therefore throws before that XML file is touched.
            CryptoService.CryptoService.SignXml(xmlPath, X509CertificateLoader.LoadPkcs12FromFile(certPath, password));
        }

        /// <summary>
        /// XMLファイルの署名を検証する
        /// </summary>
        /// <param name="xmlPath">XMLファイルのパス</param>
        /// <returns>署名が正しいとき true</returns>
        public static bool VerifySignature(string xmlPath)
        {
            appTrace.TraceEvent(TraceEventType.Information, 1, "VerifySignature " + xmlPath);
            // Verification takes its key from the certificate embedded in the XML, so no
            // certificate file or password is needed here.
            return CryptoService.CryptoService.VerifyXml(xmlPath);
        }
    }
}
