/*
 * Appends trace text to a log file whose name is rebuilt from a pattern on every write. The file
 * therefore follows the current date and carries the running program's version. Each write creates
 * the folder if needed and appends under one lock shared by all instances.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace TraceLogListener
{
    /// <summary>
    /// トレース出力をログファイルに追記するリスナー
    /// </summary>
    public class TraceLogListener : TraceListener
    {
        // One lock for every listener, since several TraceSources write to the same file.
        private static readonly object fileLock = new object();
        private readonly string pattern;

        /// <summary>
        /// ログファイル名のパターンを指定して生成
        /// </summary>
        /// <param name="pattern">%YYYYMMDD% は書込日、%VERSION% は実行ファイルのバージョンに置き換える</param>
        public TraceLogListener(string pattern)
        {
            // Backslashes become the platform separator, so the Windows-style pattern also works
            // where the separator is "/".
            this.pattern = pattern.Replace('\\', Path.DirectorySeparatorChar);
        }

        public override void Write(string message)
        {
            string path = pattern
                .Replace("%YYYYMMDD%", DateTime.Now.ToString("yyyyMMdd"))
                .Replace("%VERSION%", Assembly.GetEntryAssembly()?.GetName().Version?.ToString());
            lock (fileLock)
            {
                // A relative pattern such as ".\log\..." resolves against the process's current
                // directory.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, message);
            }
        }

        public override void WriteLine(string message)
        {
            Write(message + Environment.NewLine);
        }
    }
}
