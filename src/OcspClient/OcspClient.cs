/*
 * Checks a certificate's revocation status over OCSP using BouncyCastle. ValidateOCSP parses the
 * subject and CA certificates, and CreateOCSPPackage builds an encoded request carrying a random
 * nonce and both certificates as per-request extensions. PostAsync sends the request over the
 * shared static HttpClient, VerifyResponder checks who signed the reply and whether the nonce
 * matches, and VerifyResponse maps the reply to CertificateStatusEnum. CreateInstance must run
 * before any validation, because it is the only place that assigns httpClient; it also wires the
 * log listener and log level into the shared trace source. Failures surface as exceptions carrying
 * resource messages, and ValidateOCSP wraps all of them in one outer exception.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Ocsp;
using TraceLogListener;
using System.Configuration;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace OcspClient
{
    /// <summary>
    /// OCSP処理を行うクラスです。
    /// </summary>
    public class OcspClient
    {
        /// <summary>
        /// Shared by every call and set only by CreateInstance, so it stays null, and PostAsync
        /// cannot send, until CreateInstance has run.
        /// </summary>
        private static HttpClient httpClient;
        
        /// <summary>
        /// Static trace source shared by all methods; CreateInstance attaches its listener and
        /// chooses its level from the LOG app setting.
        /// </summary>
        private static readonly TraceSource appTrace = new TraceSource("OcspClient");

        /// <summary>
        /// 証明書有効性確認結果ID
        /// </summary>
        public enum CertificateStatusEnum
        {
            /// <summary>
            /// Good は、
            /// 証明書の現在の状態です。
            /// </summary>
            Good = 0,

            /// <summary>
            /// Revoked は、
            /// 証明書の現在の状態です。
            /// </summary>
            Revoked = 1,

            /// <summary>
            /// Unknown は、
            /// 証明書の現在の状態です。
            /// </summary>
            Unknown = 2
        }

        /// <summary>
        /// ValidateOCSP を処理します。
        /// </summary>
        /// <returns>ValidateOCSPの結果</returns>
        public static async Task<CertificateStatusEnum> ValidateOCSP(string certFilePath, string password, string ocspServerUrl, byte[] caCert)
        {
            // Loads the certificate from a file with the given password; a bad path or password
            // throws here, before the outer try/catch, so that error is not wrapped in MCE2088.
            X509Certificate2 x509 = new X509Certificate2(certFilePath, password, X509KeyStorageFlags.DefaultKeySet);

            return await ValidateOCSP(x509, ocspServerUrl, caCert);
        }

        /// <summary>
        /// Starts from Unknown, and any exception raised inside the try, whether parsing, HTTP,
        /// signature or status, is rethrown as MCE2088 with the original kept as the inner
        /// exception.
        /// </summary>
        public static async Task<CertificateStatusEnum> ValidateOCSP(X509Certificate2 x509, string ocspServerUrl, byte[] caCert)
        {
            appTrace.TraceEvent(TraceEventType.Information, 1, "ValidateOCSP start.");

            CertificateStatusEnum result = CertificateStatusEnum.Unknown;

            try
            {
                // The .NET certificate is re-exported as DER and parsed again so that BouncyCastle
                // types can be used for the OCSP request and for signature checks.
                byte[] cert = x509.Export(X509ContentType.Cert);
                X509CertificateParser parser = new X509CertificateParser();
                X509Certificate certificate = parser.ReadCertificate(cert);
                // caCert must be raw certificate bytes; the same parser reads it into the issuer
                // certificate used for both the request ID and the responder checks.
                X509Certificate cacertificate = parser.ReadCertificate(caCert);

                // The encoded request bytes are kept and passed to VerifyResponder later so that
                // the nonce sent can be compared with the nonce returned.
                byte[] request = CreateOCSPPackage(certificate, cacertificate);

                //OCSP通信処理
                OcspResp ocspResp = await PostAsync(ocspServerUrl, request, "application/ocsp-request", "application/ocsp-response");
                // Signer and nonce checks run before the status is interpreted; a non-Successful
                // reply skips these checks and goes straight to VerifyResponse, which throws for
                // it.
                VerifyResponder(ocspResp, request, cacertificate);
                result = VerifyResponse(ocspResp);
            }
            catch (Exception e)
            {
                throw new Exception(Message.Properties.Resources.MCE2088, e);
            }

            appTrace.TraceEvent(TraceEventType.Information, 1, "ValidateOCSP end.");

            return result;
        }

        /// <summary>
        /// Posts raw bytes with the given Content-Type and Accept headers and parses the body as an
        /// OCSP response; any status other than 200 throws MCE2007 before the body is read.
        /// </summary>
        public static async Task<OcspResp> PostAsync(string url, byte[] data, string contentType, string accept)
        {
            appTrace.TraceEvent(TraceEventType.Information, 1, "PostAsync start.");

            var content = new ByteArrayContent(data);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));

            using var response = await httpClient.SendAsync(request);

            appTrace.TraceEvent(TraceEventType.Information, 1,
                    String.Format("{0} HttpStatusCode {1} ", "PostAsync", response.StatusCode));

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(Message.Properties.Resources.MCE2007);
            }
            // The OcspResp constructor reads and decodes the body stream, so a body that is not
            // valid OCSP throws here.
            OcspResp ocspresp = new OcspResp(await response.Content.ReadAsStreamAsync());

            appTrace.TraceEvent(TraceEventType.Information, 1, "PostAsync end.");

            return ocspresp;
        }

        /// <summary>
        /// Builds the shared HttpClient on the system proxy with the given credentials; with
        /// useProxy false, the proxy and its credentials are set but not used.
        /// </summary>
        public static void CreateInstance(string userid, string pass, bool useProxy)
        {
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = new NetworkCredential(userid, pass);

            httpClient = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = useProxy });

            //ロガー
            TraceLogListener.TraceLogListener listener = new TraceLogListener.TraceLogListener(@".\log\application_ttossig_%YYYYMMDD%_%VERSION%.log");

            appTrace.Listeners.Add(listener);

            // Only the exact string "1" turns Information-level tracing on; a missing key or any
            // other value switches tracing off entirely, Error events included.
            if (ConfigurationManager.AppSettings["LOG"] == "1")
            {
                appTrace.Switch.Level = SourceLevels.Information;
            }
            else
            {
                appTrace.Switch.Level = SourceLevels.Off;
            }
        }

        /// <summary>
        /// OCSP問合せ結果を確認する
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private static string ResultString(int status)
        {
            // Maps a status code from VerifyResponse to a log message; codes not listed, including
            // the 999 default, give an empty string.
            string result = "";

            switch (status)
            {
                case 0:
                    result = "OCSP 電子証明書有効性確認は正常";
                    break;
                case 101:
                    result = Message.Properties.Resources.MCE2070;
                    break;
                case 202:
                    result = Message.Properties.Resources.MCE2071;
                    break;
                case 203:
                    result = Message.Properties.Resources.MCE2072;
                    break;
                case 204:
                    result = Message.Properties.Resources.MCE2073;
                    break;
                case 205:
                    result = Message.Properties.Resources.MCE2074;
                    break;
                case 206:
                    result = Message.Properties.Resources.MCE2075;
                    break;
                case 301:
                    result = Message.Properties.Resources.MCE2076;
                    break;
                case 302:
                    result = Message.Properties.Resources.MCE2077;
                    break;
                case 901:
                    result = Message.Properties.Resources.MCE2078;
                    break;
                case 902:
                    result = Message.Properties.Resources.MCE2079;
                    break;
            }

            return result;
        }

        /// <summary>
        /// OCSPレスポンスの署名者とnonceをCA証明書とリクエストに照らして検証する
        /// </summary>
        private static void VerifyResponder(OcspResp ocspResponse, byte[] request, X509Certificate cacert)
        {
            // Returns at once for non-Successful replies, because those carry no signed body;
            // VerifyResponse raises the matching error for them.
            if (ocspResponse.Status != OcspRespStatus.Successful)
            {
                return;
            }

            BasicOcspResp basicOcspResp = (BasicOcspResp)ocspResponse.GetResponseObject();
            X509Certificate[] certs = basicOcspResp.GetCerts();
            AsymmetricKeyParameter key = cacert.GetPublicKey();

            // When the first embedded certificate is not the CA itself, it is treated as a
            // delegated responder: it must be signed by the CA, be within its validity period and
            // carry the OCSP-signing extended key usage before its key replaces the CA key. With
            // no certificates, or with the CA certificate itself, the reply must be signed by the
            // CA key.
            if (certs.Length > 0 && !certs[0].Equals(cacert))
            {
                X509Certificate responder = certs[0];
                // Verify and CheckValidity throw on failure rather than returning false, so a bad
                // chain or an expired responder ends validation here.
                responder.Verify(cacert.GetPublicKey());
                responder.CheckValidity();

                bool ocspSigning = false;
                var usages = responder.GetExtendedKeyUsage();
                if (usages != null)
                {
                    foreach (object usage in usages)
                    {
                        // Usages are compared as dotted OID strings; an absent EKU extension
                        // leaves ocspSigning false and causes rejection.
                        if (usage.ToString() == KeyPurposeID.IdKPOcspSigning.Id)
                        {
                            ocspSigning = true;
                        }
                    }
                }

                if (!ocspSigning)
                {
                    appTrace.TraceEvent(TraceEventType.Error, 2, "VerifyResponder " + Message.Properties.Resources.MCE2080);
                    throw new Exception(Message.Properties.Resources.MCE2080);
                }

                key = responder.GetPublicKey();
            }

            // Checks the signature over the response data with the chosen key, either the CA key
            // or the delegated responder's key.
            if (!basicOcspResp.Verify(key))
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "VerifyResponder " + Message.Properties.Resources.MCE2080);
                throw new Exception(Message.Properties.Resources.MCE2080);
            }

            // A reply without a nonce is accepted; only when the reply has one must the request
            // contain an equal nonce, which is read back by decoding the request bytes that were
            // sent.
            Asn1OctetString respNonce = basicOcspResp.GetExtensionValue(OcspObjectIdentifiers.PkixOcspNonce);
            if (respNonce != null)
            {
                Asn1OctetString reqNonce = new OcspReq(request).GetExtensionValue(OcspObjectIdentifiers.PkixOcspNonce);
                if (reqNonce == null || !reqNonce.Equals(respNonce))
                {
                    appTrace.TraceEvent(TraceEventType.Error, 2, "VerifyResponder " + Message.Properties.Resources.MCE2080);
                    throw new Exception(Message.Properties.Resources.MCE2080);
                }
            }
        }

        /// <summary>
        /// OCSPレスポンスを検証する
        /// </summary>
        /// <param name="ocspResponse"></param>
        /// <returns></returns>
        private static CertificateStatusEnum VerifyResponse(OcspResp ocspResponse)
        {
            appTrace.TraceEvent(TraceEventType.Information, 1, "VerifyResponse start.");

            // Stays Unknown if a Successful reply does not hold exactly one single response.
            CertificateStatusEnum result = CertificateStatusEnum.Unknown;

            switch (ocspResponse.Status)
            {
                case OcspRespStatus.Successful:
                    //成功  
                    BasicOcspResp basicOcspResp =
                        (BasicOcspResp)ocspResponse.GetResponseObject();

                    X509Certificate[] certs = basicOcspResp.GetCerts();

                    // Verifies the signature with the first embedded certificate's key; with no
                    // embedded certificates this check is skipped, and VerifyResponder's earlier
                    // check applies.
                    if (certs.Length > 0)
                    {
                        if (basicOcspResp.Verify(certs[0].GetPublicKey()))
                        {
                            appTrace.TraceEvent(TraceEventType.Information, 1, "VerifyResponse " + Message.Properties.Resources.MCI0007);
                        }
                        else
                        {
                            appTrace.TraceEvent(TraceEventType.Error, 2, "VerifyResponse " + Message.Properties.Resources.MCE2080);
                            throw new Exception(Message.Properties.Resources.MCE2080);
                        }
                    }

                    if (basicOcspResp.Responses.Length == 1)
                    {
                        // Reads the per-response extension with this identifier; if it is missing,
                        // GetExtension returns null and the .Value access throws.
                        Asn1OctetString extension = basicOcspResp.Responses[0].SingleExtensions.GetExtension(new DerObjectIdentifier("1.2.392.200010.10.8")).Value;

                        appTrace.TraceEvent(TraceEventType.Information, 1, String.Format("{0} certPathStatus : {1}",
                            "VerifyResponse", extension));

                        // GetEncoded returns the full encoding of the octet string, so the indexes
                        // below count from the start of that encoding, header bytes included.
                        byte[] respbyte = extension.GetEncoded();

                        int ocsp_status = 999;

                        // Byte 3 selects how the status code is read: 1 means a one-byte code at
                        // index 4, where 0 is Good and anything else is Revoked; 2 means a
                        // two-byte big-endian code at indexes 4 and 5, which is always Revoked;
                        // any other value is Unknown and leaves the code at 999.
                        if (respbyte[3] == 1)
                        {
                            //正常
                            ocsp_status = respbyte[4];

                            if (ocsp_status == 0)
                            {
                                result = CertificateStatusEnum.Good;
                            }
                            else
                            {
                                result = CertificateStatusEnum.Revoked;
                            }
                        }
                        else if (respbyte[3] == 2)
                        {
                            // The bytes are swapped so that BitConverter, on a little-endian
                            // machine, reads them big-endian: bytes 0x01 and 0x2D give {0x2D,
                            // 0x01}, which is 0x012D, or 301.
                            ocsp_status = BitConverter.ToInt16(new byte[] { respbyte[5], respbyte[4] }, 0);
                            result = CertificateStatusEnum.Revoked;
                        }
                        else
                        {
                            result = CertificateStatusEnum.Unknown;
                        }

                        appTrace.TraceEvent(TraceEventType.Information, 1, String.Format("{0} OCSP Status Code : {1}",
                            "VerifyResponse", ocsp_status));

                        // Logs only the message text for the code; the returned result is decided
                        // above, not by ResultString.
                        appTrace.TraceEvent(TraceEventType.Information, 1, "VerifyResponse " + ResultString(ocsp_status));
                    }

                    break;
                // Each OCSP error status is logged and thrown with its own resource message, so
                // only Successful returns a value.
                case OcspRespStatus.MalformedRequest:
                    appTrace.TraceEvent(TraceEventType.Error, 2, "VerifyResponse : " + Message.Properties.Resources.MCE2081);
                    throw new Exception(Message.Properties.Resources.MCE2081);
                case OcspRespStatus.InternalError:
                    appTrace.TraceEvent(TraceEventType.Error, 2, "VerifyResponse : " + Message.Properties.Resources.MCE2082);
                    throw new Exception(Message.Properties.Resources.MCE2082);
                case OcspRespStatus.TryLater:
                    appTrace.TraceEvent(TraceEventType.Error, 2, "VerifyResponse : " + Message.Properties.Resources.MCE2083);
                    throw new Exception(Message.Properties.Resources.MCE2083);
                case OcspRespStatus.SigRequired:
                    appTrace.TraceEvent(TraceEventType.Error, 2, "VerifyResponse : " + Message.Properties.Resources.MCE2084);
                    throw new Exception(Message.Properties.Resources.MCE2084);
                case OcspRespStatus.Unauthorized:
                    appTrace.TraceEvent(TraceEventType.Error, 2, "VerifyResponse : " + Message.Properties.Resources.MCE2085);
                    throw new Exception(Message.Properties.Resources.MCE2085);

                default:
                    appTrace.TraceEvent(TraceEventType.Error, 2, "VerifyResponse : " + Message.Properties.Resources.MCE2086);
                    // Unexpected status values add the numeric status to the exception text, in
                    // quotes, after the resource message.
                    throw new Exception(Message.Properties.Resources.MCE2086 + " '" + ocspResponse.Status + "'.");
            }

            appTrace.TraceEvent(TraceEventType.Information, 1, "VerifyResponse end.");

            return result;
        }

        /// <summary>
        /// OCSP問合せ用結果を作成する
        /// </summary>
        /// <param name="cert">証明書</param>
        /// <param name="cacert">CA証明書</param>
        /// <returns></returns>
        private static byte[] CreateOCSPPackage(X509Certificate cert, X509Certificate cacert)
        {
            try
            {
                OcspReqGenerator ocspRequest = new OcspReqGenerator();
                // The certificate ID is built from SHA-1 hashes of the CA's name and public key
                // together with the subject's serial number; the responder matches on these.
                CertificateID certificateID = new CertificateID(CertificateID.HashSha1, cacert, cert.SerialNumber);

                // Both certificates go along in full as critical extensions on the single request,
                // so the responder must understand those identifiers or reject the request.
                ocspRequest.AddRequest(certificateID, CreateSingleRequestExtension(cert, cacert));
                // A new random nonce is generated for every request and added as a request-level
                // extension; VerifyResponder later compares it with the one in the reply.
                ocspRequest.SetRequestExtensions(CreateExtension());

                //OCSP問合せ用OCSPリクエスト生成
                return ocspRequest.Generate().GetEncoded();
            }
            catch (OcspException e)
            {
                // Only OcspException is caught and replaced by MCE2087, and its text goes only to
                // the log; other exceptions pass up unchanged to ValidateOCSP.
                appTrace.TraceEvent(TraceEventType.Error, 2, "VerifyResponse : " + e.Message);
                throw new Exception(Message.Properties.Resources.MCE2087);
            }
        }

        private static X509Extensions CreateExtension()
        {
            Hashtable extensions = new Hashtable();

            // A random value in the range [0, 2^128) from a cryptographic generator; its byte form
            // is wrapped as a DER octet string in a non-critical extension.
            BigInteger nonce = new BigInteger(128, new SecureRandom());

            //リプレイ防止のためにnonce拡張属性を付与する
            extensions.Add(OcspObjectIdentifiers.PkixOcspNonce, new X509Extension(false, new DerOctetString(nonce.ToByteArray())));

            return new X509Extensions(extensions);
        }

        private static X509Extensions CreateSingleRequestExtension(X509Certificate cert, X509Certificate cacert)
        {
            Hashtable extensions = new Hashtable();

            // The whole DER encoding of each certificate becomes the extension value, so the
            // request grows with the size of both certificates.
            X509Extension ext = new X509Extension(true, new DerOctetString(cert.GetEncoded()));
            extensions.Add(new DerObjectIdentifier("1.2.392.200010.10.1"), ext);

            X509Extension ext2 = new X509Extension(true, new DerOctetString(cacert.GetEncoded()));
            extensions.Add(new DerObjectIdentifier("1.2.392.200010.10.3"), ext2);

            return new X509Extensions(extensions);
        }
    }
}
