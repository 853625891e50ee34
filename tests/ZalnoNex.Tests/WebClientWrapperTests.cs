/*
 * Runs a local HttpListener that WebClientWrapper calls, to test cookies, basic authorization,
 * gzip responses and request timeouts. The constructor takes a free loopback port and starts a
 * background loop that answers each request. Dispose closes the listener, which ends the loop.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

public class WebClientWrapperTests : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string url;

    public WebClientWrapperTests()
    {
        // Port 0 makes the system pick a free port. The TcpListener is stopped right away so
        // HttpListener can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(Serve);
    }

    public void Dispose()
    {
        listener.Close();
    }

    // /login sets a cookie, /gzip answers gzip-encoded, /slow answers after two seconds, and any
    // other path echoes the Cookie and Authorization headers it was sent.
    private async Task Serve()
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes($"cookie={context.Request.Headers["Cookie"]};auth={context.Request.Headers["Authorization"]}");
            if (context.Request.Url.AbsolutePath == "/login")
                context.Response.Headers.Add("Set-Cookie", "session=abc; Path=/");
            if (context.Request.Url.AbsolutePath == "/slow")
                await Task.Delay(2000);
            if (context.Request.Url.AbsolutePath == "/gzip")
            {
                var zipped = new MemoryStream();
                using (var gzip = new GZipStream(zipped, CompressionMode.Compress, true))
                    gzip.Write(Encoding.UTF8.GetBytes("unzipped body"));
                body = zipped.ToArray();
                context.Response.AddHeader("Content-Encoding", "gzip");
            }
            try
            {
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
            catch (HttpListenerException)
            {
            }
        }
    }

    [Fact]
    public void DownloadsKeepCookiesAndSendAuthorization()
    {
        using (var client = new WebClientWrapper(5000))
        {
            client.AddBasicAuthorization("ann", "pw");
            client.DownloadString(url + "login");
            // The cookie set by /login is stored in the wrapper's container for this URL.
            Assert.Equal("abc", WebClientWrapper.GetCookies(client, url).GetCookies(new Uri(url))["session"].Value);

            // The stored cookie and the basic credentials, base64 of user:password, are both sent
            // on the next request.
            Assert.Equal("cookie=session=abc;auth=Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("ann:pw")), client.DownloadString(url + "echo"));
            // The echo response set no cookie, and the container for this URL is then empty.
            Assert.Empty(WebClientWrapper.GetCookies(client, url).GetCookies(new Uri(url)));
            // The gzip body comes back already decompressed.
            Assert.Equal("unzipped body", client.DownloadString(url + "gzip"));
        }
    }

    [Fact]
    public void RequestLongerThanTheTimeoutFails()
    {
        using (var client = new WebClientWrapper(300))
        {
            // The server waits 2000 ms against a 300 ms timeout, so the download fails with a
            // WebException.
            Assert.Throws<WebException>(() => client.DownloadString(url + "slow"));
        }
    }
}
