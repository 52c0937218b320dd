/*
 * Runs a signing job for one case number. It downloads the case's files and signs every XML file
 * under the extraction folder, using either the IC card or a .p12 file and its password. It then
 * uploads the folder back as CASENUMBER.zip and posts a confirmation. MainWindow's static ICCard
 * flag decides both which inputs are enabled and which signer is called. The certificate path is
 * saved to user settings only after a job succeeds. While the job runs, both buttons are disabled
 * and the wait cursor is shown. Every failure ends as a red message taken from the exception text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace JalroFen
{
    /// <summary>
    /// SignWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SignWindow : Window
    {
        public SignWindow()
        {
            InitializeComponent();

            // This restores the path saved by the last successful job; the setting defaults to
            // empty.
            TextBoxCertFilePath.Text = JalroFen.Properties.Settings.Default.CertPath;
            // The path box becomes read-only, so a path can only come from the settings or the
            // browse dialog. In IC-card mode the path, the browse button and the password are
            // disabled as well.
            ContentRendered += (s, e) =>
            {
                TextBoxCertFilePath.IsReadOnly = true;

                // ICカードならコントロールオフ
                TextBoxCertFilePath.IsEnabled = !MainWindow.ICCard;
                ButtonSansho.IsEnabled = !MainWindow.ICCard;
                PasswordBoxCert.IsEnabled = !MainWindow.ICCard;
            };
        }

        private void ButtonSansho_Click(object sender, RoutedEventArgs e)
        {
            // No filter is set, so any file can be picked; the .p12 rule is applied only when
            // signing starts.
            var dialog = new OpenFileDialog();

            if (dialog.ShowDialog() == true)
            {
                TextBoxCertFilePath.Text = dialog.FileName;
            }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 処理番号のファイルをダウンロードし、各XMLに署名してアップロードし、確定を通知する
        /// </summary>
        private async void ButtonSign_Click(object sender, RoutedEventArgs e)
        {
            MessageArea.Text = "";

            // In IC-card mode the path and password are not checked, because the card certificate
            // comes from the store.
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

                // The test is exact and case-sensitive, so "cert.P12" or a .pfx file gets the same
                // rejection.
                if (Path.GetExtension(TextBoxCertFilePath.Text).Equals(".p12") == false)
                {
                    // 指定の拡張子以外
                    MessageArea.Foreground = Brushes.Red;
                    MessageArea.Text = Message.Properties.Resources.MCE0011;
                    return;
                }
            }

            // The current override, which may be null, is saved so the finally block can put it
            // back exactly.
            Cursor preCursor = Mouse.OverrideCursor;
            ButtonSign.IsEnabled = false;
            ButtonClose.IsEnabled = false;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                MessageArea.Foreground = Brushes.Black;
                MessageArea.Text = "処理中...";

                //http通信の処理番号設定
                HttpConnection.HttpConnection.ShoriNo = TextBoxShoriBango.Text;
                // HttpConnection keeps the case number in a static property, so it has to be set
                // before the download rather than passed to it.
                await HttpConnection.HttpConnection.DownloadAsync(MainWindow.getURL, MainWindow.workDir, MainWindow.zipDir);

                // 署名
                foreach (string xmlPath in Directory.GetFiles(MainWindow.zipDir, "*.xml", SearchOption.AllDirectories))
                {
                    // Each XML file at any depth is overwritten with its signed form. If one file
                    // fails, the job stops: files signed earlier stay signed and nothing is
                    // uploaded.
                    if (MainWindow.ICCard)
                    {
                        JPKISignature.JPKIService.Sign(xmlPath);
                    }
                    else
                    {
                        // The .p12 file is reopened with the password for every XML file.
                        FileSignature.FileSignature.Sign(xmlPath, TextBoxCertFilePath.Text, PasswordBoxCert.Password);
                    }
                }

                // The archive name is built from the case number box as it reads at this moment.
                await HttpConnection.HttpConnection.UploadAsync(MainWindow.postURL, MainWindow.workDir, MainWindow.zipDir, TextBoxShoriBango.Text + ".zip");
                // Confirmation is posted only after the upload returns without throwing.
                await HttpConnection.HttpConnection.PostConfirmAsync(MainWindow.confirmURL, "確定", "0");

                //署名完了
                MessageArea.Text = Message.Properties.Resources.MCI0003;

                //証明書のパスを保存
                JalroFen.Properties.Settings.Default.CertPath = TextBoxCertFilePath.Text;
                // The path is saved on success in IC-card mode too; there it is the unchanged
                // value of the disabled box.
                JalroFen.Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                MainWindow.appTrace.TraceEvent(TraceEventType.Error, 2, "SignWindow ButtonSign_Click : " + ex.Message);
                MessageArea.Foreground = Brushes.Red;
                MessageArea.Text = ex.Message;
            }
            finally
            {
                // Restoring in finally re-enables the buttons and resets the cursor after both
                // success and failure.
                Mouse.OverrideCursor = preCursor;
                ButtonSign.IsEnabled = true;
                ButtonClose.IsEnabled = true;
            }
        }
    }
}
