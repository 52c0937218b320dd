using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;
using FileSign = FileSignature.FileSignature;
using Http = HttpConnection.HttpConnection;

namespace Security.Tests
{
    [Collection("service")]
    public class HttpConnectionTests
    {
        private readonly ServiceFixture service;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own temporary
        /// folders.
        /// </summary>
        private readonly string workDir = Directory.CreateTempSubdirectory().FullName;
        private readonly string zipDir = Directory.CreateTempSubdirectory().FullName;

        public HttpConnectionTests(ServiceFixture service)
        {
            this.service = service;
            Http.ShoriNo = "1001";
        }

        [Fact]
        public async Task CallBeforeLoginIsRefused()
        {
            // The static token is cleared first, since another test may already have logged in.
            Http.DeleteAccessToken();
            var e = await Assert.ThrowsAsync<Exception>(() => Http.GetCertAsync(service.Url + "/cert"));
            Assert.Equal("ログインしていません。ログインしてから操作してください。", e.Message);
        }

        [Fact]
        public async Task LoginKeepsTokenForCert()
        {
            var e = await Assert.ThrowsAsync<Exception>(() => Http.LoginAsync(service.Url + "/login", "alice", "wrong", "userid"));
            Assert.Equal("ユーザーIDまたはパスワードが正しくありません。", e.Message);

            await service.LoginAsync();

            Assert.Equal(service.Ca.RawData, await Http.GetCertAsync(service.Url + "/cert"));
        }

        [Fact]
        public async Task ListIsWrittenToFileList()
        {
            await service.LoginAsync();

            await Http.DownloadListAsync(service.Url + "/list");

            // DownloadListAsync writes the names into filelist.txt in the current directory; the
            // service sends them sorted.
            Assert.Equal(new[] { "a.xml", "b.txt" }, File.ReadAllLines("filelist.txt"));
        }

        [Fact]
        public async Task UnknownCaseGivesBadRequestMessage()
        {
            await service.LoginAsync();
            // Case 9999 has no folder under the service data, so the request is refused and the
            // client turns that refusal into this message.
            Http.ShoriNo = "9999";

            var e = await Assert.ThrowsAsync<Exception>(() => Http.DownloadListAsync(service.Url + "/list"));
            Assert.Equal("要求が正しくありません。処理番号を確認してください。", e.Message);
        }

        [Fact]
        public async Task DownloadExtractsIntoZipDirAndRefusesNameOutsideWorkDir()
        {
            await service.LoginAsync();

            await Http.DownloadAsync(service.Url + "/download", workDir, zipDir);

            Assert.True(File.Exists(Path.Combine(workDir, "1001.zip")));
            Assert.Equal("<doc/>", File.ReadAllText(Path.Combine(zipDir, "a.xml")));
            // "../evil.zip" would resolve outside workDir. The client must throw and leave no file
            // there.
            var e = await Assert.ThrowsAsync<Exception>(() => Http.DownloadAsync(service.Url + "/download", workDir, zipDir, "../evil.zip"));
            Assert.Equal("ファイルの取得に失敗しました。", e.Message);
            Assert.False(File.Exists(Path.Combine(workDir, "..", "evil.zip")));
        }

        [Fact]
        public async Task SignJobDownloadsSignsUploadsAndConfirms()
        {
            await service.LoginAsync();
            var ca = TestCerts.CreateCa("CN=Test Court CA, O=Japanese Judiciary");
            // The signer comes from a new test CA, not the service CA. Verification uses only the
            // certificate embedded in the XML, so no chain to a trusted root is needed.
            string p12 = TestCerts.SavePfx(TestCerts.Issue(ca, "CN=Judge, O=Japanese Judiciary", new byte[] { 0x41 }), "pw");
            string upload = Path.Combine(service.Data, "1001", "upload");

            // As SignWindow joins them: download, sign each XML, upload whole, confirm.
            await Http.DownloadAsync(service.Url + "/download", workDir, zipDir);
            foreach (string xml in Directory.GetFiles(zipDir, "*.xml"))
            {
                FileSign.Sign(xml, p12, "pw");
            }
            await Http.UploadAsync(service.Url + "/upload", workDir, zipDir, "1001.zip");
            await Http.PostConfirmAsync(service.Url + "/confirm", "確定", "0");

            // Extracting the uploaded archive over zipDir makes the checks below read what the
            // service received rather than the local copies.
            ZipFile.ExtractToDirectory(Path.Combine(upload, "1001.zip"), zipDir, true);
            Assert.True(FileSign.VerifySignature(Path.Combine(zipDir, "a.xml")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(zipDir, "b.txt")));
            Assert.Equal("確定 0\n", File.ReadAllText(Path.Combine(upload, "confirm.txt")));
        }

        [Fact]
        public async Task UploadAboveThePartSizeIsSplitAndJoinedBack()
        {
            await service.LoginAsync();
            string uploaded = Path.Combine(service.Data, "1001", "upload", "1001.zip");
            // Seeded random bytes hardly compress, so the zipped upload stays above 2,000,000
            // bytes, the size checked below, and the same bytes come back on every run.
            byte[] large = new byte[2200000];
            new Random(1).NextBytes(large);
            File.WriteAllBytes(Path.Combine(zipDir, "large.bin"), large);

            await Http.UploadAsync(service.Url + "/upload", workDir, zipDir, "1001.zip");

            Assert.True(new FileInfo(uploaded).Length > 2000000);
            using (ZipArchive zip = ZipFile.OpenRead(uploaded))
            using (var content = new MemoryStream())
            {
                zip.GetEntry("large.bin").Open().CopyTo(content);
                // A byte-for-byte match of the entry shows that the parts were joined complete and
                // in order.
                Assert.Equal(large, content.ToArray());
            }
        }
    }
}
