using System;
using System.Threading.Tasks;
using Xunit;
using Http = HttpConnection.HttpConnection;

namespace Security.Tests
{
    public class HttpConnectionTests
    {
        [Fact]
        public async Task CallBeforeLoginIsRefused()
        {
            Http.DeleteAccessToken();
            var e = await Assert.ThrowsAsync<Exception>(() => Http.GetCertAsync("http://127.0.0.1/cert"));
            Assert.Equal("ログインしていません。ログインしてから操作してください。", e.Message);
        }
    }
}
