/*
 * Signs XML files in place with an enveloped XML-DSig signature and checks such signatures; both
 * the certificate-file and the IC-card signing paths call it. SignXml loads the document with
 * whitespace kept and signs the whole document with RSA-SHA256 and SHA-256 digests. It puts the
 * signer certificate in KeyInfo, appends the signature to the root element and overwrites the
 * file. VerifyXml reloads the file the same way and checks the first Signature element with the
 * key of that embedded certificate. CreateInstance adds the shared log-file listener and reads the
 * LOG setting; until it runs, these traces do not reach that file.
 */
using System.Configuration;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace CryptoService
{
    /// <summary>
    /// XML署名の作成と検証（FileSignature と JPKIService が共有する）
    /// </summary>
    public class CryptoService
    {
        private static readonly TraceSource appTrace = new TraceSource("CryptoService");

        /// <summary>
        /// トレースの初期化
        /// </summary>
        public static void CreateInstance()
        {
            appTrace.Listeners.Add(new TraceLogListener.TraceLogListener(@".\log\application_ttossig_%YYYYMMDD%_%VERSION%.log"));
            // Only the value "1" turns on Information-level tracing. Any other value, or a missing
            // key, switches the source off, so the Error events are dropped too.
            appTrace.Switch.Level = ConfigurationManager.AppSettings["LOG"] == "1" ? SourceLevels.Information : SourceLevels.Off;
        }

        /// <summary>
        /// XMLファイルにエンベロープ署名（RSA-SHA256、署名者証明書付き）を付与して上書きする
        /// </summary>
        /// <param name="xmlPath">XMLファイルのパス</param>
        /// <param name="certificate">秘密鍵付きの署名者証明書</param>
        public static void SignXml(string xmlPath, X509Certificate2 certificate)
        {
            appTrace.TraceEvent(TraceEventType.Information, 1, "SignXml start. " + xmlPath);

            // PreserveWhitespace must match between signing and verifying, because the digest
            // covers whitespace text nodes. Loading the file differently on either side would make
            // a valid signature fail.
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.Load(xmlPath);

            // A certificate without an RSA private key gives a null key here, and ComputeSignature
            // then throws.
            SignedXml signedXml = new SignedXml(document) { SigningKey = certificate.GetRSAPrivateKey() };
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            // The empty URI references the whole document. The enveloped-signature transform
            // leaves the Signature element out of the digest, so appending it afterwards does not
            // change what was signed.
            Reference reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();

            // ImportNode is needed because GetXml returns an element owned by another document. A
            // file signed twice gets a second Signature element, and VerifyXml checks only the
            // first one.
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            document.Save(xmlPath);

            appTrace.TraceEvent(TraceEventType.Information, 1, "SignXml end.");
        }

        /// <summary>
        /// XMLファイルの署名を、文書に含まれる署名者証明書で検証する
        /// </summary>
        /// <param name="xmlPath">XMLファイルのパス</param>
        /// <returns>署名が正しいとき true、不正または署名がないとき false</returns>
        public static bool VerifyXml(string xmlPath)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.Load(xmlPath);

            // The search covers the whole document by namespace, so a Signature at any depth is
            // found; only the first in document order is loaded.
            XmlNodeList signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count == 0)
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "VerifyXml signature not found. " + xmlPath);
                return false;
            }

            SignedXml signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)signatures[0]);
            // Checks against the keys of the certificates that KeyInfo's X509Data carries.
            bool result = signedXml.CheckSignature();
            appTrace.TraceEvent(TraceEventType.Information, 1, "VerifyXml " + xmlPath + " : " + result);
            return result;
        }
    }
}
