/*
 * Wraps one shared HttpClient for a token-based exchange with a server: a form login, downloads of
 * a file list, a zip archive and a certificate, a zipped folder upload, and a confirmation post.
 * CreateInstance must run first, because it builds the client and sets up tracing; every other
 * public method uses that client. LoginAsync stores the first Authorization header the server
 * returns in accessToken and sets it as a default header, so every later request carries it. The
 * other request methods refuse to run while accessToken is empty. ShoriNo is shared state that is
 * sent with list and archive downloads and with uploads. Uploads larger than a configured size go
 * out as numbered parts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Text;
using System.Threading.Tasks;
using System.Configuration;

namespace HttpConnection
{
    /// <summary>
    /// Every member is static, so the whole process shares one client, one login token and one
    /// processing number.
    /// </summary>
    public class HttpConnection
    {
        /// <summary>
        /// Stays null until CreateInstance runs, so calling Dispose or any request method before
        /// then throws NullReferenceException.
        /// </summary>
        private static HttpClient httpClient;
        /// <summary>
        /// Listeners and the level switch are set in CreateInstance. Until then, events go only to
        /// the listeners the TraceSource starts with.
        /// </summary>
        private static readonly TraceSource appTrace = new TraceSource("HttpConnection");
        /// <summary>
        /// An empty string means "not logged in". The guards in the request methods test Length ==
        /// 0, so this field must never be set to null.
        /// </summary>
        private static string accessToken = "";
        /// <summary>
        /// Sent as the shoriNo query value on downloads and as the shoriNo form field on uploads.
        /// The empty default still produces "?shoriNo=" with no value.
        /// </summary>
        public static string ShoriNo { get; set; } = "";

        /// <summary>
        /// HttpClientクラスの生成
        /// </summary>
        public static void CreateInstance(string userid, string pass, bool useProxy)
        {
            // Uses the system proxy settings with the given credentials. The useProxy flag alone
            // decides whether the handler actually routes traffic through it.
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = new NetworkCredential(userid, pass);
            HttpClientHandler handler = new HttpClientHandler
            {
                Proxy = proxy,
                UseProxy = useProxy
            };

            // Each call builds a new handler and client and assigns them to the shared field, so
            // requests made afterwards use this proxy setup.
            httpClient = new HttpClient(handler);

            //トレースの初期化
            TraceLogListener.TraceLogListener listener = new TraceLogListener.TraceLogListener(".\\log\\application_ttossig_%YYYYMMDD%_%VERSION%.log");
            appTrace.Listeners.Add(listener);
            // Tracing is on only when the LOG setting is exactly "1". A missing key reads as null
            // and turns tracing off, which also silences the Error events.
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
        /// HttpClientクラスの破棄
        /// </summary>
        public static void Dispose()
        {
            // After this call the client cannot send requests until CreateInstance creates a new
            // one.
            httpClient.Dispose();
        }

        /// <summary>
        /// フォルダ内のすべてを削除
        /// </summary>
        /// <param name="targetDir">フォルダパス</param>
        private static void CleanDirectory(string targetDir)
        {
            // フォルダがあった場合
            if (Directory.Exists(targetDir))
            {
                //フォルダ内のファイルをすべて削除
                string[] files = Directory.GetFiles(targetDir);
                // Files in this folder are removed first, then each subfolder depth-first. The
                // folder itself is kept. A folder that does not exist is silently skipped.
                foreach (string file in files)
                {
                    // 読み取り専用属性があったら解除
                    File.SetAttributes(file, FileAttributes.Normal);

                    // ファイルを削除
                    File.Delete(file);
                }

                //フォルダ内のフォルダにたいして再帰呼び出し
                string[] directories = Directory.GetDirectories(targetDir);
                foreach (string directory in directories)
                {
                    // The recursion leaves the subfolder empty, which the non-recursive
                    // Delete(false) requires. A file that cannot be deleted throws and stops the
                    // whole clean part-way.
                    CleanDirectory(directory);

                    // 再帰呼出でフォルダ内が空になっているので、フォルダを削除
                    Directory.Delete(directory, false);
                }
            }
        }

        /// <summary>
        /// フォルダ内に収まるファイルパスを取得
        /// </summary>
        /// <param name="baseDir">フォルダパス</param>
        /// <param name="fileName">ファイル名</param>
        private static string GetPathInDirectory(string baseDir, string fileName)
        {
            // Normalised with exactly one trailing separator, so the prefix test below cannot
            // match a sibling folder. For example, base "C:\work\" does not match
            // "C:\work2\a.zip".
            string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string filePath = Path.Combine(baseDir, fileName);
            // GetFullPath resolves ".." segments. For example, baseDir "C:\work" with fileName
            // "..\a.zip" resolves to "C:\a.zip".
            string fullPath = Path.GetFullPath(filePath);
            // Rejects any result outside the base folder, and any name that resolves to the folder
            // itself, such as "." giving "C:\work". Case is ignored in the comparison.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) || fullPath.Length <= basePath.Length)
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "DownloadAsync invalid file name : " + fileName);
                throw new Exception(Message.Properties.Resources.MCE2005);
            }
            // Returns the combined path as given, not the normalised one. Callers only use it to
            // create the file.
            return filePath;
        }

        /// <summary>
        /// Clears only the in-memory token; the server is not told. Afterwards every guarded method
        /// throws MCE2004. The Authorization header already on the shared client stays until
        /// LoginAsync clears the headers.
        /// </summary>
        public static void DeleteAccessToken()
        {
            appTrace.TraceEvent(TraceEventType.Information, 1, "DeleteAccessToken start.");
            accessToken = "";
            appTrace.TraceEvent(TraceEventType.Information, 1, "DeleteAccessToken end.");
        }

        /// <summary>
        /// ログイン（任意のURLにPOSTリクエストを送信）
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="userid">ユーザID</param>
        /// <param name="password">パスワード</param>
        public static async Task<HttpResponseMessage> LoginAsync(string url, string userid, string password, string usernameParameter)
        {
            // Sends the credentials as a URL-encoded form under the caller's field name plus
            // "password". A 200 response must also carry an Authorization header. Any other
            // outcome throws.
            appTrace.TraceEvent(TraceEventType.Information, 1, "LoginAsync start.");

            //引数チェック
            if (url == null)
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "LoginAsync ArgumentNullException");
                throw new ArgumentNullException(Message.Properties.Resources.MCE2014);
            }
            if (url.Length == 0)
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "LoginAsync ArgumentException");
                throw new ArgumentException(Message.Properties.Resources.MCE2014);
            }
            // The old token is dropped before the request, so every failure path below leaves the
            // caller logged out.
            DeleteAccessToken();

            // A malformed url throws UriFormatException here, before anything is sent.
            Uri uri = new Uri(url);
            ICredentials cred = CredentialCache.DefaultCredentials;
            NetworkCredential default_cred = cred.GetCredential(uri, "Basic");

            //認証情報ヘッダをクリア
            httpClient.DefaultRequestHeaders.Clear();

            //POSTするデータをセット
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { usernameParameter, userid},
                {"password", password},
            });

            //POSTリクエスト
            HttpResponseMessage response = await httpClient.PostAsync(url, content);

            // The status is logged before any check, so both failed and successful logins are
            // traced.
            appTrace.TraceEvent(TraceEventType.Information, 1, string.Format("{0} HttpStatusCode : {1}", nameof(LoginAsync), response.StatusCode));

            //ユーザ認証
            if (response.StatusCode == HttpStatusCode.OK)
            {
                //アクセストークンの(先頭の１つだけ)取得
                if (response.Headers.Contains("Authorization"))
                {
                    // Only the first Authorization value is kept, stored exactly as received. It
                    // is added as a default header, so every later request on this client sends
                    // it.
                    accessToken = response.Headers.GetValues("Authorization").First();
                    httpClient.DefaultRequestHeaders.Add("Authorization", accessToken);
                }
                else
                {
                    // A 200 response without the header still counts as a failed login.
                    appTrace.TraceEvent(TraceEventType.Error, 2, "LoginAsync accessToken not found.");
                    throw new Exception(Message.Properties.Resources.MCE2001);
                }
            }
            else
            {
                // Non-200 codes map to messages: 403 gives MCE2002, 407 (proxy authentication)
                // gives MCE2067, and anything else gives a credentials message chosen by the field
                // name.
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new Exception(Message.Properties.Resources.MCE2002);
                }
                else if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    throw new Exception(Message.Properties.Resources.MCE2067);
                }
                else
                {
                    // A case-sensitive comparison: only the exact field name "userid" selects
                    // MCE0007; any other name selects MCE0006.
                    if (usernameParameter.Equals("userid"))
                    {
                        throw new Exception(Message.Properties.Resources.MCE0007);
                    }
                    else
                    {
                        throw new Exception(Message.Properties.Resources.MCE0006);
                    }
                }
            }
            appTrace.TraceEvent(TraceEventType.Information, 1, "LoginAsync end.");

            // Reached only on a 200 with a token. The response is returned undisposed, so the
            // caller owns it.
            return response;
        }

        /// <summary>
        /// 処理番号に関するファイルのリストをダウンロード
        /// </summary>
        /// <param name="url">URL</param>
        public static async Task DownloadListAsync(string url)
        {
            // The login check comes before the argument checks, so a null url without a login
            // reports MCE2004 rather than MCE2014.
            appTrace.TraceEvent(TraceEventType.Information, 1, "DownloadListAsync start.");

            //アクセストークンに値がないならログインしていないので、エラー
            if (accessToken.Length == 0)
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "DownloadListAsync accessToken not found.");
                throw new Exception(Message.Properties.Resources.MCE2004);
            }
            //引数チェック
            if (url == null)
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "DownloadListAsync ArgumentNullException");
                throw new ArgumentNullException(Message.Properties.Resources.MCE2014);
            }
            if (url.Length == 0)
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "DownloadListAsync ArgumentException");
                throw new ArgumentException(Message.Properties.Resources.MCE2014);
            }

            //request headerのAcceptをクリアする。

            httpClient.DefaultRequestHeaders.Accept.Clear();
            url = url + "?shoriNo=" + ShoriNo;

            // ResponseHeadersRead lets the status be checked before the body is read. The body is
            // then streamed straight to disk.
            using (var requestGet = new HttpRequestMessage(HttpMethod.Get, new Uri(url)))
            using (var responseGet = await httpClient.SendAsync(requestGet, HttpCompletionOption.ResponseHeadersRead))
            {
                appTrace.TraceEvent(TraceEventType.Information, 1, string.Format("{0} HttpStatusCode : {1}", nameof(DownloadListAsync), responseGet.StatusCode));
                // 400 gives MCE2066, 407 gives MCE2067, and any other non-200 code gives MCE2005.
                // Each is thrown before the list file is touched.
                if (responseGet.StatusCode != HttpStatusCode.OK)
                {
                    if (responseGet.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new Exception(Message.Properties.Resources.MCE2066);
                    }
                    else if (responseGet.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        throw new Exception(Message.Properties.Resources.MCE2067);
                    }
                    else
                    {
                        throw new Exception(Message.Properties.Resources.MCE2005);
                    }
                }
                // A fixed name relative to the current working directory, so each successful call
                // replaces the previous list.
                string filelist = Path.Combine(".", "filelist.txt");
                IEnumerable<string> headerdata;
                if (responseGet.Content.Headers.TryGetValues("Content-Disposition", out headerdata))
                {
                    string contentDisposition = string.Join(" ", headerdata);
                    // A header the constructor cannot parse throws FormatException here, before
                    // the body is saved.
                    ContentDisposition cd = new ContentDisposition(contentDisposition);
                }
                //受け取ったコンテンツをファイルに保存
                using (Stream stream = await responseGet.Content.ReadAsStreamAsync())
                using (FileStream fileStream = new FileStream(filelist, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // FileMode.Create truncates an existing list. FileShare.None blocks other
                    // readers while the copy runs.
                    stream.CopyTo(fileStream);
                }
            }

            appTrace.TraceEvent(TraceEventType.Information, 1, "DownloadListAsync end.");

        }


        /// <summary>
        /// ファイルをダウンロード
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="workDir">ダウンロードエリアのパス</param>
        /// <param name="zipDir">ダウンロードファイル展開先のパス</param>
        public static async Task DownloadAsync(string url, string workDir, string zipDir, string zipfileName = "")
        {
            // Order matters here. The workDir folder is emptied only after a 200 response. The
            // archive is saved there, zipDir is emptied, and the archive is then extracted into
            // zipDir.
            appTrace.TraceEvent(TraceEventType.Information, 1, "DownloadAsync start.");

            //アクセストークンに値がないならログインしていないので、エラー
            if (accessToken.Length == 0)
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "DownloadAsync accessToken not found.");
                throw new Exception(Message.Properties.Resources.MCE2004);
            }
            //引数チェック
            if ((url == null) || (workDir == null) || (zipDir == null))
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "DownloadAsync ArgumentNullException");
                throw new ArgumentNullException(Message.Properties.Resources.MCE2014);
            }
            if ((url.Length == 0) || (workDir.Length == 0) || (zipDir.Length == 0))
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "DownloadAsync ArgumentException");
                throw new ArgumentException(Message.Properties.Resources.MCE2014);
            }
            // Neither folder is created here. Both must already exist, or MCE2064 is thrown
            // without a trace entry.
            if ((!Directory.Exists(workDir)) || (!Directory.Exists(zipDir)))
            {
                throw new Exception(Message.Properties.Resources.MCE2064);
            }

            //request headerのAcceptをクリアする。

            httpClient.DefaultRequestHeaders.Accept.Clear();
            url = url + "?shoriNo=" + ShoriNo;
            if (zipfileName.Length != 0)
            {
                url = url + "&filename=" + zipfileName;
            }

            using (var requestGet = new HttpRequestMessage(HttpMethod.Get, new Uri(url)))
            using (var responseGet = await httpClient.SendAsync(requestGet, HttpCompletionOption.ResponseHeadersRead))
            {
                appTrace.TraceEvent(TraceEventType.Information, 1, string.Format("{0} HttpStatusCode : {1}", nameof(DownloadAsync), responseGet.StatusCode));
                // The same status mapping as the list download. Every failure here leaves both
                // folders untouched.
                if (responseGet.StatusCode != HttpStatusCode.OK)
                {
                    if (responseGet.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new Exception(Message.Properties.Resources.MCE2066);
                    }
                    else if (responseGet.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        throw new Exception(Message.Properties.Resources.MCE2067);
                    }
                    else
                    {
                        throw new Exception(Message.Properties.Resources.MCE2005);
                    }
                }

                // Emptied only after a successful status, so a rejected request keeps earlier
                // downloads.
                CleanDirectory(workDir);

                //Response Headerからファイル名を取得
                string zipfilePath = "";
                // Fallback names: the caller's name, else the fixed "XXX.zip". A
                // Content-Disposition header below overrides both.
                if (zipfileName.Length != 0)
                {
                    zipfilePath = Path.Combine(workDir, zipfileName);
                }
                else
                {
                    zipfilePath = Path.Combine(workDir, "XXX.zip");
                }
                IEnumerable<string> headerdata;
                if (responseGet.Content.Headers.TryGetValues("Content-Disposition", out headerdata))
                {
                    string contentDisposition = string.Join(" ", headerdata);
                    appTrace.TraceEvent(TraceEventType.Information, 1, "DownloadAsync cp : " + contentDisposition);
                    ContentDisposition cd = new ContentDisposition(contentDisposition);
                    // The server-supplied name goes through GetPathInDirectory. A name such as
                    // "..\x.zip" throws MCE2005 instead of writing outside workDir.
                    zipfilePath = GetPathInDirectory(workDir, cd.FileName);
                }
                //受け取ったコンテンツをファイルに保存
                using (Stream stream = await responseGet.Content.ReadAsStreamAsync())
                using (FileStream fileStream = new FileStream(zipfilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // The archive is fully written and closed before extraction starts.
                    stream.CopyTo(fileStream);
                }

                //ダウンロードファイル展開前に、出力先をきれいにする
                CleanDirectory(zipDir);

                //ファイルの解凍
                try
                {
                    // Entries are extracted relative to zipDir. Because zipDir was already
                    // emptied, an extraction failure can leave it partly filled. The error is
                    // logged and rethrown as MCE2062.
                    ZipFile.ExtractToDirectory(zipfilePath, zipDir);
                }
                catch (Exception e)
                {
                    appTrace.TraceEvent(TraceEventType.Error, 2, "DownloadAsync : " + e.Message);
                    throw new Exception(Message.Properties.Resources.MCE2062);
                }
            }

            // On success the archive stays in workDir until the next download empties the folder.
            appTrace.TraceEvent(TraceEventType.Information, 1, "DownloadAsync end.");

        }

        /// <summary>
        /// ファイルをアップロード
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="workDir">アップロードエリアのパス</param>
        /// <param name="zipDir">アップロードファイルのパス</param>
        public static async Task UploadAsync(string url, string workDir, string zipDir, string zipfileName)
        {
            // Zips zipDir into workDir under zipfileName, empties zipDir, and splits the archive
            // if it is large. It then posts either every part in order or the whole archive,
            // deleting each file once it is sent.
            appTrace.TraceEvent(TraceEventType.Information, 1, "UploadAsync start.");

            //アクセストークンに値がないならログインしていないので、エラー
            if (accessToken.Length == 0)
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "UploadAsync accessToken not found.");
                throw new Exception(Message.Properties.Resources.MCE2004);
            }
            //引数チェック
            if ((url == null) || (workDir == null) || (zipDir == null) || (zipfileName == null))
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "UploadAsync ArgumentNullException");
                throw new ArgumentNullException(Message.Properties.Resources.MCE2014);
            }
            if ((url.Length == 0) || (workDir.Length == 0) || (zipDir.Length == 0) || (zipfileName.Length == 0))
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "UploadAsync ArgumentException");
                throw new ArgumentException(Message.Properties.Resources.MCE2014);
            }

            //request headerのAcceptをクリアする。
            httpClient.DefaultRequestHeaders.Accept.Clear();

            // Any earlier archive is removed first, because CreateFromDirectory throws when the
            // destination file already exists. File.Delete does nothing when the file is missing.
            string zipfilePath = Path.Combine(workDir, zipfileName);
            //既存のアップロードファイルを削除
            File.Delete(zipfilePath);

            //ファイルの圧縮
            string[] list = Directory.GetFiles(zipDir, "*", System.IO.SearchOption.AllDirectories);
            // Files in subfolders count too. A folder holding only empty subfolders still fails
            // with FileNotFoundException (MCE2006) before any archive is made.
            if (list.Length == 0)
            {
                throw new FileNotFoundException(Message.Properties.Resources.MCE2006);
            }

            // includeBaseDirectory is false, so entries are stored relative to zipDir. Failures
            // are logged and rethrown as MCE2063.
            try
            {
                // ZIPファイルの作成
                ZipFile.CreateFromDirectory(zipDir, zipfilePath, CompressionLevel.Optimal, false);
            }
            catch (Exception e)
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "UploadAsync : " + e.Message);
                throw new Exception(Message.Properties.Resources.MCE2063);
            }

            // The source folder is emptied before anything is sent. If an upload fails, its
            // contents survive only inside the archive in workDir.
            CleanDirectory(zipDir);

            // The part size in bytes. A missing or non-numeric UPLOADMAXSIZE makes int.Parse
            // throw, which is caught and keeps 1000000. A value below 100000 is raised, so "50000"
            // becomes 100000.
            int maxSize = 1000000;
            string upLoadMaxSize = ConfigurationManager.AppSettings["UPLOADMAXSIZE"];
            try
            {
                maxSize = int.Parse(upLoadMaxSize);
                if (maxSize < 100000)
                {
                    maxSize = 100000;
                }
            }
            catch (Exception)
            {
            }

            //ファイルを分割サイズ単位に分割
            int fileNum = SplitFiles(zipfilePath, maxSize);
            // Both values are logged after splitting, so the trace shows how many requests follow.
            appTrace.TraceEvent(TraceEventType.Information, 1, string.Format("{0} fileNum : {1}", nameof(UploadAsync), fileNum));
            appTrace.TraceEvent(TraceEventType.Information, 1, string.Format("{0} maxSize : {1}", nameof(UploadAsync), maxSize));

            //ファイル分割が実行されていた場合は分割ファイルごとに送信
            if (fileNum >= 2)
            {
                // Parts are sent one at a time in order 1..fileNum, matching the numbered files
                // SplitFiles wrote.
                for (int i = 1; i <= fileNum; i++)
                {
                    // Each part gets its own multipart body with four fields: upfile (the part
                    // data), shoriNo, fileInfo and fileNum.
                    MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent();
                    // The part's suffix, such as ".0001", is the one SplitFiles gave it.
                    string ext = "." + string.Format("{0:d4}", i);
                    string upFile = zipfilePath + ext;
                    // Opened per part and released in the finally block below, whether or not the
                    // request succeeds.
                    FileStream fs = new FileStream(upFile, FileMode.Open, FileAccess.Read);

                    try
                    {
                        StreamContent fsContent = new StreamContent(fs);
                        // ファイル名付きの Form-Data を作成
                        fsContent.Headers.ContentDisposition =
                            new ContentDispositionHeaderValue("form-data")
                            {
                                Name = "upfile",
                                FileName = zipfileName + ext
                            };
                        // ファイルの Content-Type を指定
                        fsContent.Headers.ContentType = new MediaTypeHeaderValue(@"application/zip");
                        multipartFormDataContent.Add(fsContent);

                        StringContent stringContent = new StringContent(ShoriNo);
                        // Form-Data: Name プロパティの設定
                        stringContent.Headers.ContentDisposition =
                            new ContentDispositionHeaderValue("form-data")
                            {
                                Name = "shoriNo"
                            };
                        //メタ情報を格納
                        multipartFormDataContent.Add(stringContent);
                        // Every part but the last sends its suffix; the last sends "end.". With
                        // three parts the values are ".0001", ".0002" and "end.", and fileNum is
                        // "3" in each.
                        string fileInfo = ext;
                        if (i == fileNum)
                        {
                            fileInfo = "end.";
                        }

                        StringContent stringContent2 = new StringContent(fileInfo);
                        // Form-Data: Name プロパティの設定
                        stringContent2.Headers.ContentDisposition =
                            new ContentDispositionHeaderValue("form-data")
                            {
                                Name = "fileInfo"
                            };
                        //メタ情報を格納
                        multipartFormDataContent.Add(stringContent2);
                        StringContent stringContent3 = new StringContent(fileNum.ToString());
                        // Form-Data: Name プロパティの設定
                        stringContent3.Headers.ContentDisposition =
                            new ContentDispositionHeaderValue("form-data")
                            {
                                Name = "fileNum"
                            };
                        //メタ情報を格納
                        multipartFormDataContent.Add(stringContent3);

                        // The same url is used for every part; only the form fields differ between
                        // requests.
                        HttpRequestMessage requestPost = new HttpRequestMessage(HttpMethod.Post, new Uri(url))
                        {
                            Content = multipartFormDataContent
                        };

                        //ファイル送信
                        HttpResponseMessage response = await httpClient.SendAsync(requestPost);
                        appTrace.TraceEvent(TraceEventType.Information, 1, string.Format("{0} HttpStatusCode : {1}", nameof(UploadAsync), response.StatusCode));
                        // A non-200 response stops the loop with MCE2007. Parts already sent are
                        // deleted, while the current and later parts and the full archive stay in
                        // workDir.
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            throw new Exception(Message.Properties.Resources.MCE2007);
                        }

                        //エラーレポート受信
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                        {
                            // The response body is read as UTF-8 and written only to the trace.
                            appTrace.TraceEvent(TraceEventType.Information, 1, "UploadAsync " + sr.ReadToEnd());
                        }

                        //部分ファイルを削除
                        File.Delete(upFile);
                    }
                    finally
                    {
                        //FileStreamは破棄
                        if (fs != null)
                        {
                            fs.Dispose();
                        }

                    }
                }
                //アップロードファイルを削除
                File.Delete(zipfilePath);
            }
            else
            {
                // Taken when SplitFiles returns 1. The whole archive goes in one request under its
                // own name, without a part suffix.
                MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent();

                // Released in the finally block below, after the send and the deletion attempt.
                FileStream fs = new FileStream(zipfilePath, FileMode.Open, FileAccess.Read);

                try
                {
                    StreamContent fsContent = new StreamContent(fs);
                    // ファイル名付きの Form-Data を作成
                    fsContent.Headers.ContentDisposition =
                        new ContentDispositionHeaderValue("form-data")
                        {
                            Name = "upfile",
                            FileName = zipfileName
                        };
                    // ファイルの Content-Type を指定
                    fsContent.Headers.ContentType = new MediaTypeHeaderValue(@"application/zip");
                    multipartFormDataContent.Add(fsContent);

                    StringContent stringContent = new StringContent(ShoriNo);
                    // Form-Data: Name プロパティの設定
                    stringContent.Headers.ContentDisposition =
                        new ContentDispositionHeaderValue("form-data")
                        {
                            Name = "shoriNo"
                        };

                    //メタ情報を格納
                    multipartFormDataContent.Add(stringContent);
                    // "Not divided." tells the receiver this body is the complete archive.
                    StringContent stringContent2 = new StringContent("Not divided.");
                    // Form-Data: Name プロパティの設定
                    stringContent2.Headers.ContentDisposition =
                        new ContentDispositionHeaderValue("form-data")
                        {
                            Name = "fileInfo"
                        };

                    //メタ情報を格納
                    multipartFormDataContent.Add(stringContent2);
                    // Always "1" on this branch.
                    StringContent stringContent3 = new StringContent(fileNum.ToString());
                    stringContent3.Headers.ContentDisposition =
                        new ContentDispositionHeaderValue("form-data")
                        {
                            Name = "fileNum"
                        };
                    multipartFormDataContent.Add(stringContent3);

                    HttpRequestMessage requestPost = new HttpRequestMessage(HttpMethod.Post, new Uri(url))
                    {
                        Content = multipartFormDataContent
                    };

                    //ファイル送信
                    HttpResponseMessage response = await httpClient.SendAsync(requestPost);
                    appTrace.TraceEvent(TraceEventType.Information, 1, string.Format("{0} HttpStatusCode : {1}", nameof(UploadAsync), response.StatusCode));
                    // The same failure code as the split branch. On failure the archive stays in
                    // workDir.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(Message.Properties.Resources.MCE2007);
                    }

                    //エラーレポート受信
                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                    {
                        // As in the split branch, the response body is kept only in the trace.
                        appTrace.TraceEvent(TraceEventType.Information, 1, "UploadAsync " + sr.ReadToEnd());
                    }

                    //アップロードファイルを削除
                    File.Delete(zipfilePath);
                }
                finally
                {
                    //FileStreamは破棄
                    if (fs != null)
                    {
                        fs.Dispose();
                    }
                }
            }

            // Reached only after every send succeeded.
            appTrace.TraceEvent(TraceEventType.Information, 1, "UploadAsync end.");
        }

        /// <summary>
        /// ファイルを分割
        /// </summary>
        /// <param name="fileName">圧縮ファイルのフルパス</param>
        /// <param name="maxsize">分割サイズ</param>
        private static int SplitFiles(String fileName, int maxsize)
        {
            // Returns the number of parts to send. When the file is smaller than maxsize, nothing
            // is written and 1 is returned.
            FileInfo fi = new FileInfo(fileName);
            long fileSize = fi.Length;
            appTrace.TraceEvent(TraceEventType.Information, 1, string.Format("{0} fileSize : {1}", nameof(UploadAsync), fileSize));

            if (fileSize < maxsize)
            {
                return 1;
            }
            // Ceiling division. For example, 2,500,000 bytes with maxsize 1,000,000 gives
            // (2,500,000 + 999,999) / 1,000,000 = 3.
            int num = (int)((fileSize + maxsize - 1) / maxsize);

            using (FileStream fsIn = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                int size = (int)fileSize;
                int countFiles = 1;
                while (true)
                {
                    int readBytes;
                    // Each chunk is maxsize or whatever remains. For 2,500,000 bytes the parts are
                    // 1,000,000, then 1,000,000, then 500,000.
                    if (size > maxsize)
                    {
                        readBytes = maxsize;
                    }
                    else
                    {
                        readBytes = size;
                    }
                    byte[] buf = new byte[readBytes];
                    fsIn.Read(buf, 0, readBytes);
                    // Parts are named after the archive with a four-digit suffix, so part 1 of
                    // "a.zip" is "a.zip.0001". UploadAsync rebuilds the same names.
                    using (FileStream fsWrite = new FileStream(fileName + "." + string.Format("{0:d4}", countFiles), FileMode.Create, FileAccess.Write))
                    {
                        fsWrite.Write(buf, 0, readBytes);
                        fsWrite.Close();
                    }
                    // A short final chunk ends the loop. In the 2,500,000 example that is the
                    // 500,000-byte third part.
                    if (readBytes < maxsize)
                    {
                        break;
                    }

                    size -= maxsize;
                    // Handles an exact multiple. For 2,000,000 bytes, size reaches 0 after part 2
                    // and the loop stops, matching num = 2.
                    if (size == 0)
                    {
                        break;
                    }
                    countFiles++;
                }
                fsIn.Close();
            }
            // Matches the number of part files written, because both follow the same size
            // arithmetic.
            return num;
        }

        /// <summary>
        /// 証明書ファイルを取得
        /// </summary>
        /// <param name="url">URL</param>
        public static async Task<byte[]> GetCertAsync(string url)
        {
            // Returns the response body as a byte array held in memory; no file is written.
            appTrace.TraceEvent(TraceEventType.Information, 1, "GetCertAsync start.");

            //アクセストークンに値がないならログインしていないので、エラー
            if (accessToken.Length == 0)
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "GetCertAsync accessToken not found.");
                throw new Exception(Message.Properties.Resources.MCE2004);
            }
            //引数チェック
            if (url == null)
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "GetCertAsync ArgumentNullException");
                throw new ArgumentNullException(Message.Properties.Resources.MCE2014);
            }
            if (url.Length == 0)
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "GetCertAsync ArgumentException");
                throw new ArgumentException(Message.Properties.Resources.MCE2014);
            }
            byte[] cert = null;

            //request headerのAcceptをクリアする。
            httpClient.DefaultRequestHeaders.Accept.Clear();

            // The status is checked from the headers before the body is buffered into memory.
            using (var requestGet = new HttpRequestMessage(HttpMethod.Get, new Uri(url)))
            using (var responseGet = await httpClient.SendAsync(requestGet, HttpCompletionOption.ResponseHeadersRead))
            {
                appTrace.TraceEvent(TraceEventType.Information, 1, string.Format("{0} HttpStatusCode : {1}", nameof(GetCertAsync), responseGet.StatusCode));
                // Every non-200 status throws, so a successful call never returns null.
                if (responseGet.StatusCode == HttpStatusCode.OK)
                {
                    IEnumerable<string> headerdata;
                    if (responseGet.Content.Headers.TryGetValues("Content-Disposition", out headerdata))
                    {
                        string contentDisposition = string.Join(" ", headerdata);
                        appTrace.TraceEvent(TraceEventType.Information, 1, "GetCertAsync cp : " + contentDisposition);
                        // A header the constructor cannot parse throws FormatException here,
                        // before the body is read.
                        ContentDisposition cd = new ContentDisposition(contentDisposition);
                    }
                    //受け取ったコンテンツを証明書として取得
                    using (Stream stream = await responseGet.Content.ReadAsStreamAsync())
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // The whole certificate is buffered, then copied into a new array by
                        // ToArray.
                        stream.CopyTo(memoryStream);
                        cert = memoryStream.ToArray();
                    }
                }
                else
                {
                    if (responseGet.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new Exception(Message.Properties.Resources.MCE2066);
                    }
                    else if (responseGet.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        throw new Exception(Message.Properties.Resources.MCE2067);
                    }
                    else
                    {
                        throw new Exception(Message.Properties.Resources.MCE2005);
                    }
                }
            }

            appTrace.TraceEvent(TraceEventType.Information, 1, "GetCertAsync end.");

            // Only non-null byte arrays reach this return.
            return cert;
        }


        //これ以降の関数は、確定通知に対応するためのものです。

        /// <summary>
        /// 確定通知
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="kindStr">保留または確定</param>
        /// <param name="statusStr">正常終了、失敗、処理内エラーを示す数字</param>
        public static async Task PostConfirmAsync(string url, string kindStr, string statusStr)
        {
            // Sends two multipart text fields, kind and status. Unlike the other calls, it sends
            // neither ShoriNo nor any file.
            appTrace.TraceEvent(TraceEventType.Information, 1, "PostConfirmAsync start.");

            //アクセストークンに値がないならログインしていないので、エラー
            if (accessToken.Length == 0)
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "PostConfirmAsync accessToken not found.");
                throw new Exception(Message.Properties.Resources.MCE2004);
            }
            //引数チェック
            if ((url == null) || (kindStr == null) || (statusStr == null))
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "PostConfirmAsync ArgumentNullException");
                throw new ArgumentNullException(Message.Properties.Resources.MCE2014);
            }
            if ((url.Length == 0) || (kindStr.Length == 0) || (statusStr.Length == 0))
            {
                appTrace.TraceEvent(TraceEventType.Error, 2, "PostConfirmAsync ArgumentException");
                throw new ArgumentException(Message.Properties.Resources.MCE2014);
            }

            //request headerのAcceptをクリアする。
            httpClient.DefaultRequestHeaders.Accept.Clear();


            MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent();

            // The kind value is passed through as given; it is checked only for being non-null and
            // non-empty.
            StringContent stringContent = new StringContent(kindStr);
            // Form-Data: Name プロパティの設定
            stringContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "kind"
            };
            // Replacing the header drops the charset=utf-8 parameter that StringContent sets by
            // default. The status part below keeps it.
            stringContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
            multipartFormDataContent.Add(stringContent);

            // Also passed through unchanged; its meaning is agreed with the receiver.
            StringContent stringContent2 = new StringContent(statusStr);
            // Form-Data: Name プロパティの設定
            stringContent2.Headers.ContentDisposition =
                new ContentDispositionHeaderValue("form-data")
                {
                    Name = "status"
                };
            multipartFormDataContent.Add(stringContent2);

            // Posted to the caller's url as is, with no query string added.
            HttpRequestMessage requestPost = new HttpRequestMessage(HttpMethod.Post, new Uri(url))
            {
                Content = multipartFormDataContent
            };

            //確定通知送信
            HttpResponseMessage response = await httpClient.SendAsync(requestPost);
            appTrace.TraceEvent(TraceEventType.Information, 1, string.Format("{0} HttpStatusCode : {1}", nameof(UploadAsync), response.StatusCode));
            // Any non-200 response throws the same MCE2007 message used for uploads.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(Message.Properties.Resources.MCE2007);
            }

            //エラーレポート受信
            using (Stream stream = await response.Content.ReadAsStreamAsync())
            using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
            {
                // The reply body is read as UTF-8 and only traced; the method returns nothing from
                // it.
                appTrace.TraceEvent(TraceEventType.Information, 1, "PostConfirmAsync " + sr.ReadToEnd());
            }

            // Reached only after a 200 response has been read in full.
            appTrace.TraceEvent(TraceEventType.Information, 1, "PostConfirmAsync end.");
        }
    }
}
