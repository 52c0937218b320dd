/*
 * Main window of a WPF client: on load it sets up logging, service singletons and endpoint URLs,
 * then lets the user log in, open a modal signing dialog or open a monitor window. At load, the
 * endpoint pieces and a stored user id and password are decrypted from embedded Base64 constants.
 * In test mode, App.config values replace the base URL and credentials, and all pieces are then
 * joined into URLs kept in fields, most of them public static. The static Login and ICCard flags
 * are shared state: the login button toggles Login, while the radio buttons and saved user
 * settings drive ICCard, which is written back when the window closes. Each handler logs its
 * errors through appTrace and shows them in MessageArea.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace JalroFen
{
   /// <summary>
   /// ユーザーログイン認証の方式
   /// </summary>
   public enum VerificationMethod
   {
      /// <summary>
      /// LDAP サーバによるユーザー認証
      /// </summary>
      Ldap,

      /// <summary>
      /// OCSPプロトコルを用いたユーザー認証
      /// </summary>
      Ocsp
   };

   /// <remarks>
   /// MainWindow.xaml の相互作用ロジック
   /// </remarks>
   public partial class MainWindow : Window
   {

      #region private const
      /// <summary>
      /// Decrypt turns the IV and key into bytes with UTF-8, so with a 128-bit block and key size
      /// each must encode to exactly 16 bytes.
      /// </summary>
      private const string AES_IV = "<AES_IV_16BYTES>";
      private const string AES_Key = "<AES_KEY_16BYTE>";
      /// <summary>
      /// Base64 ciphertexts decrypted once in MainWindowLoaded; a 24-character text is 16 bytes,
      /// one AES block, so its PKCS7-padded plaintext is at most 15 bytes.
      /// </summary>
      private const string urlTextAES = "8U104IG1QarBVh1XL3cgjQFxy+Nlop4B6HHiPa13F8ZHsX9DUMiDWa5JOzkVd1zH";
      private const string loginTextAES = "WcPUqf5zfQWiATQi28qDCQ==";
      private const string signatureTextAES = "dc22VnD3nxqNb207EUUEXw==";
      private const string downlistTextAES = "L3k8Q5KU6f10HaNXw9wo4g==";
      private const string downTextAES = "TNlRg4IqjBUhesszAZMAKA==";
      private const string upTextAES = "qncyxnKfBh3Olw63AE6kEg==";
      private const string useridAES = "/W07Y34hJpatlTV6BqYvYg==";
      private const string passwordAES = "ioc00F/wNlzWCiQWBkaSle==";
      private const string getCertTextAES = "rViwMHYDk9518doaypWcEQ==";
      private const string confirmTextAES = "u5Y3aUuPrsULBknxx8jg2A==";
      private const string ldapserverTextAES = "3noKhbnwPiPfX0+5XM0yg6nPFb/Su8UlKd8Ga9pdnO0=";
      private const string ldapbasednTextAES = "qflANoo2PqS9j97SQUCBZBOqdOy9ZTpkS6UBwC5w+5GK4pd+w6/ZZE5/D4lpshZV";
      private const string ocspurlTextAES = "8U104IG1QarBVh1XL3cgjQFxy+Nlop4B6HHiPa13F8aVNn9yW3iPFYlu0wCEWMSG";
      /// <summary>
      /// Passed as the last argument to every LoginAsync call, whether the credentials come from
      /// the text boxes or from the stored userid and password.
      /// </summary>
      private const string usernameParameter = "userid";
      #endregion

      #region private values

      /// <summary>
      /// アプリケーションログTraceSource定義
      /// </summary>
      public static TraceSource appTrace = new TraceSource(typeof(MainWindow).FullName);
      /// <summary>
      /// Plain values filled by MainWindowLoaded; they stay null if loading throws before the
      /// Decrypt calls complete.
      /// </summary>
      private string urlText;
      private string loginText;
      private string signatureText;
      private string downlistText;
      private string downText;
      private string upText;
      /// <summary>
      /// Used only by ButtonSign_Click to log in when no user is logged in; in test mode these hold
      /// the GUESTUSERID and GUESTPASSWORD settings.
      /// </summary>
      private string userid;
      private string password;
      private string getCertText;
      private string confirmText;
      /// <summary>
      /// Composed after the test-mode override, so a configured BASEURL flows into this and every
      /// other composed URL.
      /// </summary>
      private string loginURL;
      private string getListURL;
      #endregion

      #region public専用値
      /// <summary>
      /// ログイン状態を表す。Trueのときログインしている
      /// </summary>
      public static bool Login = false;
      /// <summary>
      /// 署名方式がICカードのときTrueとなる
      /// </summary>
      public static bool ICCard = false;
      /// <summary>
      /// LDAP Serverによるユーザチェックをおこうときは false
      /// </summary>
      public static bool StandAlone = false;
      /// <summary>
      /// GetAPIのURL文字列
      /// </summary>
      public static string getURL;
      /// <summary>
      /// PostAPIのURL文字列
      /// </summary>
      public static string postURL;
      /// <summary>
      /// LDAP Serverのホスト名を含むURL文字列
      /// </summary>
      public static string ldapserverURL;
      /// <summary>
      /// LDAP Server上のユーザ認証用ディレクトリ
      /// </summary>
      public static string ldapbasedn;
      /// <summary>
      /// OCSP Serverのホスト名を含むURL文字列
      /// </summary>
      public static string ocspURL;
      /// <summary>
      /// GetCertAPIのURL文字列
      /// </summary>
      public static string getCertURL;
      /// <summary>
      /// ConfirmAPIのURL文字列
      /// </summary>
      public static string confirmURL;
      /// <summary>
      /// ファイル格納先
      /// </summary>
      public static string workDir;
      /// <summary>
      /// Publish格納先
      /// </summary>
      public static string zipDir;
      #endregion
      /// <summary>
      /// 画面の初期化
      /// </summary>
      public MainWindow()
      {

         // The rest of the setup runs in the Loaded handler, which WPF raises once the window is
         // laid out, so its errors can be shown in MessageArea.
         InitializeComponent();
         this.Loaded += this.MainWindowLoaded;
      }

      /// <summary>
      /// Work Directoryを取得する
      /// </summary>
      /// <returns>Work Directory</returns>
      private string GetWorkDir()
      {
         //ローカルのパスをセット
         string savedir = ".\\work";
         // The relative path resolves against the process's current working directory, not
         // necessarily the executable's folder.
         if (!Directory.Exists(savedir))
         {
            // 存在しなかったら作成
            Directory.CreateDirectory(savedir);
         }
         // Returns the relative path as given, not an absolute one, so callers of workDir also
         // depend on the working directory.
         return savedir;
      }

      /// <summary>
      /// Zip Directoryを取得する
      /// </summary>
      /// <returns>Zip Directory</returns>
      private string GetZipDir()
      {
         //ローカルのパスをセット
         string savedir = ".\\zip";
         // Same check-then-create step as GetWorkDir; CreateDirectory would also succeed if the
         // folder already existed.
         if (!Directory.Exists(savedir))
         {
            // 存在しなかったら作成
            Directory.CreateDirectory(savedir);
         }
         return savedir;
      }

      /// <summary>
      /// ログファイルディレクトリを作成する
      /// </summary>
      /// <returns>ログファイルディレクトリ</returns>
      private string GetLogDir()
      {
         //ローカルのパスをセット
         string savedir = ".\\log";
         // Created before anything reads .\log; MainWindowLoaded calls this only after the
         // listener for that folder is already attached.
         if (!Directory.Exists(savedir))
         {
            // 存在しなかったら作成
            Directory.CreateDirectory(savedir);
         }
         return savedir;
      }

      /// <summary>
      /// AES128 CBCで復号を行う
      /// </summary>
      /// <param name="cipher"></param>
      /// <param name="iv"></param>
      /// <param name="key"></param>
      /// <returns></returns>
      public static string Decrypt(string cipher,string iv,string key)
      {
         // Settings must all be assigned before CreateDecryptor; the Key setter requires a length
         // matching KeySize, here 16 bytes.
         using (var aes = new RijndaelManaged())
         {
            aes.BlockSize = 128;
            aes.KeySize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.IV = Encoding.UTF8.GetBytes(iv);
            aes.Key = Encoding.UTF8.GetBytes(key);

            var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
            string plain = string.Empty;
            // Convert.FromBase64String throws FormatException on text that is not valid Base64;
            // the caller's catch then reports it.
            using (var cipherStream = new MemoryStream(Convert.FromBase64String(cipher)))
            using (var cryptStream = new CryptoStream(cipherStream, decryptor, CryptoStreamMode.Read))
            using (var plainReader = new StreamReader(cryptStream))
            {
               // Only the first line of the plaintext is returned; an empty plaintext makes
               // ReadLine return null rather than an empty string.
               plain = plainReader.ReadLine();
            }
            return plain;
         }
      }

      /// <summary>
      /// ディレクトリを削除する
      /// </summary>
      /// <param name="targetDir">削除対象のディレクトリ</param>
      private static void CleanDirectory(string targetDir)
      {
         // Any exception ends the cleanup without a report, leaving the remaining files and
         // folders in place.
         try
         {
            if (Directory.Exists(targetDir))
            {
               // Files are removed first, then each subfolder recursively, so that the
               // non-recursive Directory.Delete below finds an empty folder.
               foreach (var file in Directory.GetFiles(targetDir))
               {
                  // Set attribute to Normal so File.Delete method won't throw
                  // System.UnauthorizedAccessException.
                  File.SetAttributes(file, FileAttributes.Normal);
                  File.Delete(file);
               }

               foreach (var dir in Directory.GetDirectories(targetDir))
               {
                  CleanDirectory(dir);
               }
               // Passing false means the folder is deleted only if empty, which the two loops
               // above are meant to ensure.
               Directory.Delete(targetDir, false);
            }
         }
         catch (Exception)
         {
         }
      }

      /// <summary>
      /// 画面表示時の初期化処理
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      [SuppressMessage("Microsoft.Design", "CA1031", Justification = "スレッドのメソッド内で発生した例外は、このスレッドの外では捕捉されません。本アプリでは捕捉できない例外を無条件に捕捉し、無視して再表示しない")]
      private void MainWindowLoaded(object sender, RoutedEventArgs e)
      {
         // The previous override cursor is saved so the finally block restores it even when a step
         // throws.
         Cursor org = Mouse.OverrideCursor;

         try
         {
            Mouse.OverrideCursor = Cursors.Wait;
            // ログファイルの初期化
            TraceLogListener.TraceLogListener listener = new TraceLogListener.TraceLogListener(@".\log\application_ttossig_%YYYYMMDD%_%VERSION%.log");
            // The listener is attached before any other step, so failures later in this method
            // reach the log file.
            appTrace.Listeners.Add(listener);

            // Logging is on only when LOG is exactly "1"; a missing key gives null and turns
            // tracing off.
            if (ConfigurationManager.AppSettings["LOG"] == "1")
            {
               appTrace.Switch.Level = SourceLevels.Information;
            }
            else
            {
               appTrace.Switch.Level = SourceLevels.Off;
            }

            // CryptoServiceの初期化
            CryptoService.CryptoService.CreateInstance();
            // Singletons are created before the HttpConnection and OcspClient instances, which
            // need the proxy settings read later.
            FileSignature.FileSignature.CreateInstance();
            JPKISignature.JPKIService.CreateInstance();

            // 署名方式
            if (ConfigurationManager.AppSettings["StandAlone"] == "1")
            {
               MainWindow.StandAlone = true;
            }
            // Restores the signing method saved by Window_Closing at the last exit; both radio
            // buttons and the ICCard flag are set to match.
            if (Properties.Settings.Default.ICCard)
            {
               RadoiButtonICCard.IsChecked = true;
               ICCard = true;
            }
            else
            {
               RadioButtonCertFile.IsChecked = true;
               ICCard = false;
            }
            workDir = GetWorkDir();
            zipDir = GetZipDir();
            GetLogDir();

            // Each Decrypt call can throw; the first failure skips every later step, leaving the
            // remaining URLs null.
            urlText = Decrypt(urlTextAES, AES_IV, AES_Key);
            loginText = Decrypt(loginTextAES, AES_IV, AES_Key);
            signatureText = Decrypt(signatureTextAES, AES_IV, AES_Key);
            downlistText = Decrypt(downlistTextAES, AES_IV, AES_Key);
            downText = Decrypt(downTextAES, AES_IV, AES_Key);
            upText = Decrypt(upTextAES, AES_IV, AES_Key);
            userid = Decrypt(useridAES, AES_IV, AES_Key);
            password = Decrypt(passwordAES, AES_IV, AES_Key);
            getCertText = Decrypt(getCertTextAES, AES_IV, AES_Key);
            confirmText = Decrypt(confirmTextAES, AES_IV, AES_Key);
            ldapserverURL = Decrypt(ldapserverTextAES, AES_IV, AES_Key);
            ldapbasedn = Decrypt(ldapbasednTextAES, AES_IV, AES_Key);
            ocspURL = Decrypt(ocspurlTextAES, AES_IV, AES_Key);

            // Test mode replaces only the base URL and the stored credentials; the path pieces
            // still come from the decrypted constants.
            if (ConfigurationManager.AppSettings["TESTMODE"] == "1")
            {
               urlText = ConfigurationManager.AppSettings["BASEURL"];
               userid = ConfigurationManager.AppSettings["GUESTUSERID"];
               password = ConfigurationManager.AppSettings["GUESTPASSWORD"];
            }
            // URLs are plain concatenations: for example, getURL is urlText, then signatureText,
            // then downText, with no separator added.
            loginURL = urlText + loginText;
            getListURL = urlText + signatureText + downlistText;
            getURL = urlText + signatureText + downText;
            postURL = urlText + signatureText + upText;
            getCertURL = urlText + signatureText + getCertText;
            confirmURL = urlText + signatureText + confirmText;
            MessageArea.Foreground = Brushes.Black;
            MessageArea.Text = "";

            string useproxy = ConfigurationManager.AppSettings["USEPROXY"];
            string proxyuserid = ConfigurationManager.AppSettings["PROXYUSERID"];
            string proxypassword = ConfigurationManager.AppSettings["PROXYPASSWORD"];
            bool use = false;
            // Only the exact value "1" enables the proxy; the proxy user and password are passed
            // even when unused.
            if (useproxy == "1")
            {
               use = true;
            }
            HttpConnection.HttpConnection.CreateInstance(proxyuserid, proxypassword, use);
            OcspClient.OcspClient.CreateInstance(proxyuserid, proxypassword, use);

            // OCSPサーバー
            string ocsp = ConfigurationManager.AppSettings["OCSPURL"];
            // A present OCSPURL key replaces the decrypted address, even when its value is empty;
            // a missing key leaves the decrypted one.
            if (ocsp != null)
            {
               ocspURL = ocsp;
            }

            this.TextBoxUserID.Focus();
            // Removes a fixed temporary folder left from earlier runs; CleanDirectory ignores its
            // own failures, so this never reaches the catch.
            CleanDirectory(@"C:\ttostmp");
         }
         catch (Exception ex)
         {
            // Shown messages are the raw exception text; later steps of the load are skipped.
            appTrace.TraceEvent(TraceEventType.Error, 2, "MainWindowLoaded : " + ex.Message);
            MessageArea.Foreground = Brushes.Red;
            MessageArea.Text = ex.Message;
         }
         finally
         {
            Mouse.OverrideCursor = org;
         }
      }

      /// <summary>
      /// ログインボタン押下時の処理
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      [SuppressMessage("Microsoft.Design", "CA1031", Justification = "スレッドのメソッド内で発生した例外は、このスレッドの外では捕捉されません。本アプリでは捕捉できない例外を無条件に捕捉する。")]
      private async void ButtonLogin_Click(object sender, RoutedEventArgs e)
      {
         MessageArea.Text = "";
         Cursor org = Mouse.OverrideCursor;
         try
         {
            // The same button toggles: logged out it performs a server login, logged in it asks
            // before a local logout.
            if (!Login)
            {
               Mouse.OverrideCursor = Cursors.Wait;
               // If LoginAsync throws, the lines below are skipped, so Login stays false and the
               // inputs stay enabled.
               await HttpConnection.HttpConnection.LoginAsync(
                  loginURL, TextBoxUserID.Text, PasswordBoxPassword.Password, usernameParameter);
               LoginStatus.Text = "ログイン中 - ID : " + TextBoxUserID.Text;
               ButtonLogin.Content = "ログアウト";
               MainWindow.Login = true;
               this.TextBoxUserID.IsEnabled = false;
               this.PasswordBoxPassword.IsEnabled = false;
               // The monitor button is usable only while logged in; logout disables it again.
               this.ButtonKanshoku.IsEnabled = true;
            }
            else
            {
               MessageBoxResult res =
                  MessageBox.Show("ログアウトします。よろしいですか？", "確認", MessageBoxButton.OKCancel);
               // Logout only resets local state and controls; no server call is made.
               if (res == MessageBoxResult.OK)
               {
                  LoginStatus.Text = "ログインしていません";
                  ButtonLogin.Content = "ログイン";
                  MainWindow.Login = false;
                  this.TextBoxUserID.IsEnabled = true;
                  this.PasswordBoxPassword.IsEnabled = true;
                  this.ButtonKanshoku.IsEnabled = false;
               }
            }
         }
         catch (HttpRequestException hex)
         {
            appTrace.TraceEvent(TraceEventType.Error, 2, "ButtonLogin_Click : " + hex.Message);
            string strmsg;
            // Matches one exact localized message text to show resource MCE0007; any other text,
            // or the same error in another UI language, is shown as is.
            if (hex.Message.Equals("この要求の送信中にエラーが発生しました。"))
            {
               strmsg = Message.Properties.Resources.MCE0007;
            }
            else
            {
               strmsg = hex.Message;
            }
            MessageArea.Foreground = Brushes.Red;
            MessageArea.Text = strmsg;
            // The finally block runs after this and re-enables ButtonSign, so the button ends
            // enabled on every path.
            this.ButtonSign.IsEnabled = false;
         }
         catch (Exception ex)
         {
            appTrace.TraceEvent(TraceEventType.Error, 2, "ButtonLogin_Click : " + ex.Message);
            string strmsg;
            // The comparison includes the trailing CRLF, so the text must match exactly to select
            // MCE2021.
            if (ex.Message.Equals(
               "既に存在するファイルを作成することはできません。\r\n"))
            {
               strmsg = Message.Properties.Resources.MCE2021;
            }
            else
            {
               strmsg = ex.Message;
            }
            MessageArea.Foreground = Brushes.Red;
            MessageArea.Text = strmsg;
            this.ButtonSign.IsEnabled = false;
         }
         finally
         {
            Mouse.OverrideCursor = org;
            // ButtonSign and ButtonClose end enabled whether the login succeeded, failed or was
            // cancelled.
            this.ButtonSign.IsEnabled = true;
            this.ButtonClose.IsEnabled = true;
         }
      }

      /// <summary>
      /// 署名ボタンを押下したときの処理
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      [SuppressMessage("Microsoft.Design", "CA1031", Justification = "スレッドのメソッド内で発生した例外は、このスレッドの外では捕捉されません。本アプリでは捕捉できない例外を無条件に捕捉する。")]
      private async void ButtonSign_Click(object sender, RoutedEventArgs e)
      {
         MessageArea.Text = "";
         Cursor org = Mouse.OverrideCursor;
         try
         {
            // 署名ダイアログWindowを作る
            SignWindow signWindow = new SignWindow();
            signWindow.Owner = this;
            // When no user is logged in, the stored userid and password are used instead; Login is
            // not set, so each such click logs in again.
            if (!Login)
            {
               Mouse.OverrideCursor = Cursors.Wait;
               await HttpConnection.HttpConnection.LoginAsync(
                  loginURL, userid, password, usernameParameter);
               // Restores the cursor before the modal dialog so it does not show the wait cursor
               // while open.
               Mouse.OverrideCursor = org;
            }
            // ShowDialog blocks until the dialog closes; exceptions it raises reach the catch
            // blocks below.
            signWindow.ShowDialog();
         }
         catch (HttpRequestException hex)
         {
            appTrace.TraceEvent(TraceEventType.Error, 2, "ButtonSign_Click : " + hex.Message);
            string strmsg;
            // Same message-to-resource mapping as the login button, selecting MCE0007.
            if (hex.Message.Equals("この要求の送信中にエラーが発生しました。"))
            {
               strmsg = Message.Properties.Resources.MCE0007;
            }
            else
            {
               strmsg = hex.Message;
            }

            MessageArea.Foreground = Brushes.Red;
            MessageArea.Text = strmsg;
            ButtonSign.IsEnabled = false;
         }
         catch (Exception ex)
         {
            appTrace.TraceEvent(TraceEventType.Error, 2, "ButtonSign_Click : " + ex.Message);
            string strmsg;
            if (ex.Message.Equals(
               "既に存在するファイルを作成することはできません。\r\n"))
            {
               // Unlike the login button, this case selects resource MCE2065.
               strmsg = Message.Properties.Resources.MCE2065;
            }
            else
            {
               strmsg = ex.Message;
            }
            MessageArea.Foreground = Brushes.Red;
            MessageArea.Text = strmsg;
            this.ButtonSign.IsEnabled = false;
         }
         finally
         {
            Mouse.OverrideCursor = org;
            // As in ButtonLogin_Click, the finally block leaves ButtonSign enabled even after the
            // catch disabled it.
            this.ButtonSign.IsEnabled = true;
            this.ButtonClose.IsEnabled = true;
         }
      }

      /// <summary>
      /// 監視ボタン押下時の処理
      /// </summary>
      private void ButtonKanshoku_Click(object sender, RoutedEventArgs e)
      {
         // Show is modeless, so several monitor windows can be open at once, each owned by this
         // window.
         KanshokuWindow winKanshoku = new KanshokuWindow();
         winKanshoku.Owner = this;
         winKanshoku.Show();
      }

      /// <summary>
      /// 閉じるボタン押下時の処理
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void ButtonClose_Click(object sender, RoutedEventArgs e)
      {
         // Close raises Closing, so Window_Closing saves the signing method first.
         this.Close();
      }

      /// <summary>
      /// IC Card Checkの処理
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void RadoiButtonICCard_Checked(object sender, RoutedEventArgs e)
      {
         // IsChecked is a nullable bool, so it is compared with true; null counts as not checked.
         if (RadoiButtonICCard.IsChecked == true)
         {
            ICCard = true;
         }
         else
         {
            ICCard = false;
         }
      }

      /// <summary>
      /// 電子証明書 Checkの処理
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void RadioButtonCertFile_Checked(object sender, RoutedEventArgs e)
      {
         // Mirrors the IC card handler, so whichever button becomes checked sets ICCard
         // consistently.
         if (RadioButtonCertFile.IsChecked == true)
         {
            ICCard = false;
         }
         else
         {
            ICCard = true;
         }
      }

      /// <summary>
      /// 終了時の処理
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void Window_Closing(object sender, CancelEventArgs e)
      {
         // 署名方式を保存しておく
         Properties.Settings.Default.ICCard = ICCard;
         // Saves user-scoped settings so the next MainWindowLoaded restores the same radio button.
         Properties.Settings.Default.Save();
      }
   }
}
