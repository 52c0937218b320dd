/*
 * Signs XML files with the signing certificate of a JPKI IC card, looked up in the current user's
 * personal certificate store, and verifies them through the same CryptoService routine as the
 * file-based path. Sign opens the store read-only for each XML file, picks a certificate and
 * passes it to CryptoService.SignXml inside the using block. When no match is found, it logs an
 * error and throws a resource message instead.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace JPKISignature
{
    /// <summary>
    /// ICカード（JPKI）による署名。カードの署名用証明書と秘密鍵は、カードのミドルウェアにより
    /// 現在のユーザーの個人証明書ストアに現れる。
    /// </summary>
    public class JPKIService
    {
        private static readonly TraceSource appTrace = new TraceSource("JPKIService");

        /// <summary>
        /// トレースの初期化
        /// </summary>
        public static void CreateInstance()
        {
            appTrace.Listeners.Add(new TraceLogListener.TraceLogListener(@".\log\application_ttossig_%YYYYMMDD%_%VERSION%.log"));
            appTrace.Switch.Level = ConfigurationManager.AppSettings["LOG"] == "1" ? SourceLevels.Information : SourceLevels.Off;
        }

        /// <summary>
        /// ICカードの署名用証明書でXMLファイルに署名する
        /// </summary>
        /// <param name="xmlPath">XMLファイルのパス</param>
        public static void Sign(string xmlPath)
        {
            appTrace.TraceEvent(TraceEventType.Information, 1, "Sign " + xmlPath);
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2 certificate = store.Certificates
                    .FirstOrDefault(c => c.HasPrivateKey && c.Issuer.Contains("O=JPKI"));
                if (certificate == null)
                {
                    appTrace.TraceEvent(TraceEventType.Error, 2, "Sign JPKI certificate not found.");
                    // The message is a resource text that SignWindow shows to the user unchanged.
                    throw new Exception(Message.Properties.Resources.MCE2089);
                }
                CryptoService.CryptoService.SignXml(xmlPath, certificate);
            }
        }

        /// <summary>
        /// XMLファイルの署名を検証する
        /// </summary>
        /// <param name="xmlPath">XMLファイルのパス</param>
        /// <returns>署名が正しいとき true</returns>
        public static bool VerifySignature(string xmlPath)
        {
            appTrace.TraceEvent(TraceEventType.Information, 1, "VerifySignature " + xmlPath);
            // The card is not used for verification; the key comes from the certificate inside the
            // XML.
            return CryptoService.CryptoService.VerifyXml(xmlPath);
        }
    }
}
