/*
 * A window that checks the user's signing certificate and then either verifies the signature of
 * one downloaded XML file or shows the court-issued certificate embedded in it. The click handler
 * first validates the file-based certificate inputs. It then runs an expiry and OCSP check once
 * per window when online, and downloads into MainWindow's work and zip directories only when no
 * XML is present or the processing number changed. State is shared statically with MainWindow (IC
 * card flag, directories, URLs) and with HttpConnection through ShoriNo. Every failure ends as a
 * red message in MessageArea, and closing the window empties both directories.
 */
using Message.Properties;

using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Win32;
using System.Configuration;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using JalroFen.Properties;
using System.Xml;
using HttpConnection;
using FileSignature;

namespace JalroFen
{
    /// <summary>
    /// KanshokuWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class KanshokuWindow : Window
    {
        /// <summary>
        /// Set only after the expiry and OCSP checks pass, and never cleared here, so later clicks
        /// in the same window skip those network checks.
        /// </summary>
        private bool authenticationGPKI;

        public KanshokuWindow()
        {
            InitializeComponent();

            // Restores the path saved by the last verify or content check.
            TextBoxCertFilePath.Text = JalroFen.Properties.Settings.Default.CertPath;
            // Control states are applied after the first render. With an IC card the file path,
            // browse button and password box are all disabled, because those inputs are only
            // checked for file certificates.
            ContentRendered += (s, e) =>
            {
                // Read-only, so the path changes only through the browse dialog or the saved
                // setting.
                TextBoxCertFilePath.IsReadOnly = true;

                // ICカードならコントロールオフ 
                if (MainWindow.ICCard)
                {
                    TextBoxCertFilePath.IsEnabled = false;
                    ButtonSansho.IsEnabled = false;
                    PasswordBoxCert.IsEnabled = false;
                }
                else
                {
                    TextBoxCertFilePath.IsEnabled = true;
                    ButtonSansho.IsEnabled = true;
                    PasswordBoxCert.IsEnabled = true;
                }
            };

            // appTrace is static, so only the first window adds the listener to the source.
            if (!appTrace.Listeners.OfType<TraceLogListener.TraceLogListener>().Any())
            {
                // Added only when no listener of this type is present, so opening the window again
                // does not duplicate log lines.
                TraceLogListener.TraceLogListener listener = new TraceLogListener.TraceLogListener(".\\log\\application_ttossig_%YYYYMMDD%_%VERSION%.log");
                appTrace.Listeners.Add(listener);
            }
            // Logging is on only when the LOG setting is exactly "1". Any other value, or a
            // missing key, turns the shared source off, and each new window applies this again.
            if (ConfigurationManager.AppSettings["LOG"] == "1")
            {
                appTrace.Switch.Level = System.Diagnostics.SourceLevels.Information;
            }
            else
            {
                appTrace.Switch.Level = System.Diagnostics.SourceLevels.Off;
            }

        }


        /// <summary>
        /// Static, so every window instance and every click writes through the same source, named
        /// after this class.
        /// </summary>
        public static System.Diagnostics.TraceSource appTrace =
new System.Diagnostics.TraceSource(typeof(KanshokuWindow).FullName);



        /// <summary>
        /// Empties the directory recursively but keeps the directory itself, and does nothing if it
        /// does not exist. Attributes are reset to Normal first so read-only files can be deleted.
        /// </summary>
        private static void CleanDirectory(string targetDir)
        {
            if (Directory.Exists(targetDir))
            {
                foreach (var filePath in Directory.GetFiles(targetDir))
                {
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                }

                foreach (var dirPath in Directory.GetDirectories(targetDir))
                {
                    CleanDirectory(dirPath);
                    // Non-recursive delete works because the recursive call just emptied this
                    // directory.
                    Directory.Delete(dirPath, false);
                }
            }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // Emptying the zip directory leaves no XML behind, so the next verify in a new window
            // downloads again.
            CleanDirectory(MainWindow.workDir);
            CleanDirectory(MainWindow.zipDir);

            Close();
        }

        private void ButtonSansho_Click(object sender, RoutedEventArgs e)
        {
            // No filter is set, so any file can be picked; the .p12 extension is only enforced
            // when verifying.
            var dialog = new OpenFileDialog();
            
            if (dialog.ShowDialog() == true)
            {
                TextBoxCertFilePath.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Processing number of the last successful download, empty at start. Example: a click with
        /// "123" downloads and stores "123". A second click with "123" and one XML present reuses
        /// it, while changing to "124" downloads again.
        /// </summary>
        private string ShoriNoBefore = "";

        /// <summary>
        /// Serves both the verify button and the content-check button, chosen by the sender's name
        /// below. Being async void, every exception has to be caught here, which the catch blocks
        /// do.
        /// </summary>
        private async void ButtonVerify_Click(object sender, RoutedEventArgs e)
        {
            MessageArea.Text = "";

            // Saved so finally can restore whatever cursor was set before, even on the early
            // returns.
            Cursor preCursor = Mouse.OverrideCursor;

            try
            {
                if (!MainWindow.ICCard)
                {
                    // ICカード以外のチェック
                    if (TextBoxCertFilePath.Text.Equals(""))
                    {
                        // 未入力
                        MessageArea.Foreground = Brushes.Red;
                        MessageArea.Text = Message.Properties.Resources.MCE0010;
                        return;
                    }

                    // The comparison is case-sensitive, so a file ending in ".P12" is rejected.
                    if (System.IO.Path.GetExtension(TextBoxCertFilePath.Text).Equals(".p12") == false)
                    {
                        // 指定の拡張子以外
                        MessageArea.Foreground = Brushes.Red;
                        MessageArea.Text = Message.Properties.Resources.MCE0011;
                        return;
                    }
                }

                // These stay disabled while the awaits run, so the window cannot be closed and the
                // path cannot change mid-check; finally enables them again, the browse button only
                // without an IC card.
                ButtonSansho.IsEnabled = false;
                ButtonClose.IsEnabled = false;

                if (!MainWindow.ICCard && !MainWindow.StandAlone && !authenticationGPKI)
                {
                    ////認証局へのアクセスはオフラインインストーラーの場合は実施しない
                    ////ICカードは実施しない

                    if (!FileSignature.FileSignature.CheckExpirationDateFileCert(TextBoxCertFilePath.Text, this.PasswordBoxCert.Password))
                    {
                        throw new System.Exception(Message.Properties.Resources.MCE2003);
                    }

                    // 発行者証明書の入手
                    appTrace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "ButtonVerify_Click OCSP 失効情報取得");
                    // Fetched from the configured URL even in the test environment, where the
                    // result is then replaced.
                    byte[] IssuerCert = await HttpConnection.HttpConnection.GetCertAsync(MainWindow.getCertURL);

                    //テスト環境の場合は固定埋め込んだファイルより読み込む
                    if (MainWindow.ocspURL.Equals("http://te-cvsx.gpki.go.jp"))
                    {
                        ////固定証明書を取得
                        IssuerCert = System.IO.File.ReadAllBytes(".\\gpkica.der");
                    }

                    //失効情報取得
                    OcspClient.OcspClient.CertificateStatusEnum validateResult = await OcspClient.OcspClient.ValidateOCSP(
                        TextBoxCertFilePath.Text,
                        this.PasswordBoxCert.Password,
                        MainWindow.ocspURL,
                        IssuerCert);

                    // Any OCSP result other than Good is treated as a failure, so a certificate
                    // whose status is not plainly good is rejected.
                    if (validateResult != OcspClient.OcspClient.CertificateStatusEnum.Good)
                    {
                        throw new System.Exception(Message.Properties.Resources.MCE2069);
                    }

                    authenticationGPKI = true;
                }


                // The wait cursor appears only after the certificate checks, just before the
                // download and extraction work.
                Mouse.OverrideCursor = Cursors.Wait;
                MessageArea.Foreground = Brushes.Black;
                MessageArea.Text = "処理中...";

                //http通信の処理番号設定
                HttpConnection.HttpConnection.ShoriNo = this.TextBoxShoriBango.Text;

                appTrace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "ButtonVerify_Click ZIPファイル処理開始");

                // This handler never creates these directories, and CleanDirectory keeps them, so
                // they must already exist.
                if (!System.IO.Directory.Exists(MainWindow.workDir) ||
                    !Directory.Exists(MainWindow.zipDir))
                {
                    appTrace.TraceEvent(System.Diagnostics.TraceEventType.Error, 2, "ButtonVerify_Click 作業ディレクトリが存在しない.");
                    //作業フォルダの準備失敗
                    throw new System.Exception(Message.Properties.Resources.MCE2064);
                }

                // xmlを取得
                string[] xmlFiles = System.IO.Directory.GetFiles(MainWindow.zipDir, "*.xml", System.IO.SearchOption.AllDirectories);

                // ShoriNoBefore is updated only after DownloadAsync returns, so a failed download
                // is retried on the next click.
                if (xmlFiles.Length == 0 || !ShoriNoBefore.Equals(TextBoxShoriBango.Text))
                {
                    //更新処理
                    await HttpConnection.HttpConnection.DownloadAsync(MainWindow.getURL, MainWindow.workDir, MainWindow.zipDir, "");
                    ShoriNoBefore = TextBoxShoriBango.Text;
                }

                // xmlを取得
                xmlFiles = System.IO.Directory.GetFiles(MainWindow.zipDir, "*.xml", System.IO.SearchOption.AllDirectories);

                if (xmlFiles.Length == 0)
                {
                    appTrace.TraceEvent(System.Diagnostics.TraceEventType.Error, 2, "ButtonVerify_Click xmlファイルが一つも無い.");
                    //ZIPファイルの中にXMLがない
                    throw new System.Exception(Message.Properties.Resources.MCE2005);
                }

                // Exactly one XML is accepted; both zero and two or more give the same message.
                if (xmlFiles.Length >= 2)
                {
                    appTrace.TraceEvent(System.Diagnostics.TraceEventType.Error, 2, "ButtonVerify_Click xmlファイルが2個以上ある.");
                    //ZIPファイルの中にXMLが2つ以上ある場合はエラーとする
                    throw new System.Exception(Message.Properties.Resources.MCE2005);
                }


                //署名検証
                if (((Button)sender).Name.Equals("ButtonVerify"))
                {
                    // The second verifier runs only if the first returns false, and either success
                    // shows the same completion message.
                    if (FileSignature.FileSignature.VerifySignature(xmlFiles[0]))
                    {
                        MessageArea.Foreground = Brushes.Black;
                        //署名確認完了
                        MessageArea.Text = Message.Properties.Resources.MCI0006;

                    }else if (JPKISignature.JPKIService.VerifySignature(xmlFiles[0]))
                    {
                        MessageArea.Foreground = Brushes.Black;
                        //署名確認完了
                        MessageArea.Text = Message.Properties.Resources.MCI0006;

                    }
                    else
                    {
                        MessageArea.Foreground = Brushes.Red;
                        //署名が不正なファイルです
                        MessageArea.Text = Message.Properties.Resources.MCE0012;

                    }

                    //証明書のパスを保存
					JalroFen.Properties.Settings.Default.CertPath = this.TextBoxCertFilePath.Text;
					// The path is saved whether the signature was valid or not, as long as
					// verification ran without throwing.
					JalroFen.Properties.Settings.Default.Save();
				}
                else
                {
                    //内容確認

                    foreach (string xmlFile in xmlFiles)
                    {
                        var xmlDocument = new XmlDocument();
                        xmlDocument.PreserveWhitespace = true;
                        xmlDocument.Load(xmlFile);

                        // Searches every element with this tag name anywhere in the document,
                        // regardless of where it sits.
                        XmlNodeList xmlList = xmlDocument.GetElementsByTagName("X509Certificate");

                        if (xmlList.Count <= 0)
                        {
                            // Routed to the CryptographicException handler, which shows this
                            // resource text as is.
                            throw new CryptographicException(Message.Properties.Resources.MCE0013);
                        }

                        byte[] cert = null;

                        foreach (XmlNode node in xmlList)
                        {
                            var x509Cert = new X509Certificate2(Convert.FromBase64String(node.InnerText));

                            // The first certificate whose subject contains this organization
                            // string is used, matched as a plain substring.
                            if (x509Cert.Subject.Contains("O=Japanese Judiciary"))
                            {
                                // Kept as encoded bytes and wrapped in a new certificate object
                                // for the viewer.
                                cert = x509Cert.Export(X509ContentType.Cert);
                                break;
                            }
                        }

                        if (cert == null)
                        {
                            throw new System.Exception(Message.Properties.Resources.MCE0013);
                        }

                        { 
                            //カーソルを戻しておく
                            Mouse.OverrideCursor = preCursor;

                            //Subject表示
                            CertViewWindow certViewWindow = new CertViewWindow(new X509Certificate2(cert), VerificationMethod.Ldap);
                            // The cursor is restored before this modal dialog so the wait cursor
                            // is not shown while the user reads it.
                            certViewWindow.Owner = this;
                            certViewWindow.ShowDialog();
                        }

                        // The message is cleared after the dialog closes, replacing the processing
                        // text.
                        MessageArea.Foreground = Brushes.Black;
                        MessageArea.Text = "";

                        //証明書のパスを保存
                        JalroFen.Properties.Settings.Default.CertPath = this.TextBoxCertFilePath.Text;
						JalroFen.Properties.Settings.Default.Save();

					}

                }
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                appTrace.TraceEvent(System.Diagnostics.TraceEventType.Error, 2, "ButtonVerify_Click : " + ex.Message);

                string message;

                // Only this exact localized text maps to the network message; any other HTTP error
                // shows its own message.
                if (ex.Message.Equals("この要求の送信中にエラーが発生しました。"))
                {//ネットワーク
                    message = Message.Properties.Resources.MCE0007;
                }
                else
                {
                    message = ex.Message;
                }

                MessageArea.Foreground = Brushes.Red;
                MessageArea.Text = message;
            }
            catch (CryptographicException ex)
            {
                appTrace.TraceEvent(System.Diagnostics.TraceEventType.Error, 2, "ButtonVerify_Click : " + ex.Message);

                string message;

                // The match includes the trailing line break, so only that exact text shows the
                // password message.
                if (ex.Message.Equals("指定されたネットワーク パスワードが間違っています。\r\n"))
                {//証明書パスワード
                    message = Message.Properties.Resources.MCE0008;
                }
                else
                {
                    message = ex.Message;
                }

                MessageArea.Foreground = Brushes.Red;
                MessageArea.Text = message;
            }
            catch (DirectoryNotFoundException ex)
            {
                // A missing directory during listing is reported as the same no-XML message used
                // above.
                appTrace.TraceEvent(System.Diagnostics.TraceEventType.Error, 2, "ButtonVerify_Click : " + ex.Message);

                MessageArea.Foreground = Brushes.Red;
                //ZIPファイルの中にXMLファイルがない
                MessageArea.Text = Message.Properties.Resources.MCE2005;
            }
            catch (Exception ex)
            {
                appTrace.TraceEvent(System.Diagnostics.TraceEventType.Error, 2, "ButtonVerify_Click : " + ex.Message);

                string message;

                // Only this exact text, with its trailing line break, maps to MCE2021; everything
                // else shows the exception's own message.
                if (ex.Message.Equals("既に存在するファイルを作成することはできません。\r\n"))
                {
                    //既に存在するファイルを作成することはできません。
                    message = Message.Properties.Resources.MCE2021;
                }
                else
                {
                    message = ex.Message;
                }

                MessageArea.Foreground = Brushes.Red;
                MessageArea.Text = message;
            }
            finally
            {
                // Also runs after the early input-check returns. Browse is re-enabled only without
                // an IC card, matching the state set after the first render.
                Mouse.OverrideCursor = preCursor;
                ButtonSansho.IsEnabled = !MainWindow.ICCard;
                ButtonClose.IsEnabled = true;
            }
        }
    }
}
