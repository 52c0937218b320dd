/*
 * Shows a certificate's subject, issuer, serial number and validity period, then asks a server
 * whether it has been revoked once the window has loaded. The caller's VerificationMethod chooses
 * one of two checks. The first is an LDAP search for revocation lists under the configured base
 * DN. The second is an OCSP query, which first downloads the CA certificate. Server addresses come
 * from static MainWindow fields. In standalone mode no query is made, and every failure is shown
 * as a red error message in place of the status.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Media;
using LdapAuth;
using Ocsp = OcspClient.OcspClient;

namespace JalroFen
{
    /// <summary>
    /// CertViewWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class CertViewWindow : Window
    {
        private readonly X509Certificate2 certificate;
        private readonly VerificationMethod verificationMethod;

        public CertViewWindow(X509Certificate2 certificate, VerificationMethod verificationMethod)
        {
            InitializeComponent();

            this.certificate = certificate;
            this.verificationMethod = verificationMethod;
            TextSubject.Text = certificate.Subject;
            TextIssuer.Text = certificate.Issuer;
            TextSerialNumber.Text = certificate.SerialNumber;
            // Both dates are local times joined by a full-width tilde.
            TextValidity.Text = certificate.NotBefore + " ～ " + certificate.NotAfter;
        }

        /// <summary>
        /// 失効状態の確認（オフラインインストーラーの場合は実施しない）
        /// </summary>
        private async void CertViewWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (MainWindow.StandAlone)
            {
                return;
            }

            // This is set before the first await, so the pending text shows while the queries run.
            TextStatus.Text = "確認中...";
            try
            {
                if (verificationMethod == VerificationMethod.Ldap)
                {
                    // Only the host and port of the configured URL are passed on to the
                    // connection.
                    Uri server = new Uri(MainWindow.ldapserverURL);
                    using (LdapConnection connection = Factories.GetConnection(server.Host, server.Port))
                    {
                        // This asks for the binary revocation-list attribute of every entry under
                        // the base DN. The certificate's serial number, as hex text, is passed
                        // separately to the checker.
                        SearchRequest request = new SearchRequest(MainWindow.ldapbasedn, "(objectClass=*)", SearchScope.Subtree, "certificateRevocationList;binary");
                        bool revoked = await Factories.GetCertChecker(connection).IsRevoked(certificate.SerialNumber, request);
                        TextStatus.Text = revoked ? "失効しています" : "有効です";
                    }
                }
                else
                {
                    byte[] caCert = await HttpConnection.HttpConnection.GetCertAsync(MainWindow.getCertURL);
                    Ocsp.CertificateStatusEnum status = await Ocsp.ValidateOCSP(certificate, MainWindow.ocspURL, caCert);
                    // Any status other than Good or Revoked is shown as "cannot be confirmed".
                    TextStatus.Text = status == Ocsp.CertificateStatusEnum.Good ? "有効です"
                        : status == Ocsp.CertificateStatusEnum.Revoked ? "失効しています" : "確認できません";
                }
            }
            catch (Exception ex)
            {
                // Network and parse failures both end here and are logged through MainWindow's
                // trace source.
                MainWindow.appTrace.TraceEvent(TraceEventType.Error, 2, "CertViewWindowLoaded : " + ex.Message);
                TextStatus.Foreground = Brushes.Red;
                TextStatus.Text = ex.Message;
            }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
