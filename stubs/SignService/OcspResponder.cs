// Stand-in for the GPKI OCSP responder: answers for the certificates of one CA, from a list of revoked serials.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace SignService
{
    public class OcspResponder
    {
        // certPathStatus, the single extension that the client reads: 0 is good, any other code is not.
        private static readonly DerObjectIdentifier CertPathStatus = new DerObjectIdentifier("1.2.392.200010.10.8");
        private const int RevokedCode = 101;

        private readonly X509Certificate caCert;
        private readonly AsymmetricKeyParameter caKey;
        private readonly HashSet<BigInteger> revoked;

        public OcspResponder(X509Certificate2 ca, IEnumerable<string> revokedSerials)
        {
            caCert = DotNetUtilities.FromX509Certificate(ca);
            caKey = DotNetUtilities.GetRsaKeyPair(ca.GetRSAPrivateKey()).Private;
            revoked = revokedSerials.Select(s => new BigInteger(s, 16)).ToHashSet();
        }

        public byte[] Respond(byte[] request)
        {
            OcspReq ocspReq = new OcspReq(request);
            BasicOcspRespGenerator generator = new BasicOcspRespGenerator(caCert.GetPublicKey());
            foreach (Req req in ocspReq.GetRequestList())
            {
                CertificateID id = req.GetCertID();
                if (!id.MatchesIssuer(caCert))
                {
                    return new OCSPRespGenerator().Generate(OcspRespStatus.Unauthorized, null).GetEncoded();
                }
                bool isRevoked = revoked.Contains(id.SerialNumber);
                X509Extension status = new X509Extension(false, new DerOctetString(new DerInteger(isRevoked ? RevokedCode : 0)));
                // This stub gives the response time as the revocation time and always reports
                // keyCompromise. RFC 6960 has a responder report the actual time, and optionally
                // the reason, of the revocation.
                generator.AddResponse(id, isRevoked ? new RevokedStatus(DateTime.UtcNow, CrlReason.KeyCompromise) : CertificateStatus.Good,
                    new X509Extensions(new Dictionary<DerObjectIdentifier, X509Extension> { { CertPathStatus, status } }));
            }
            Asn1OctetString nonce = ocspReq.GetExtensionValue(OcspObjectIdentifiers.PkixOcspNonce);
            if (nonce != null)
            {
                generator.SetResponseExtensions(new X509Extensions(new Dictionary<DerObjectIdentifier, X509Extension>
                {
                    { OcspObjectIdentifiers.PkixOcspNonce, new X509Extension(false, nonce) }
                }));
            }
            BasicOcspResp basic = generator.Generate("SHA256WithRSA", caKey, new[] { caCert }, DateTime.UtcNow);
            return new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, basic).GetEncoded();
        }
    }
}
