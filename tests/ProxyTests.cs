/*
 * Checks the proxy from outside: one test compares VenueSignature.Sign with an HMAC worked out
 * elsewhere, and the others launch the built WelmeRo.dll through dotnet as a child process with
 * command-line settings. The forwarding test starts an in-process Kestrel backend on a free
 * loopback port, points the proxy's venue cluster at it, and has the backend record what reaches
 * it into locals that the asserts then read. Each launched proxy is killed in a finally block, so
 * a failing assert does not leave it running.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace WelmeRo.Tests;

/// <summary>
/// Tests of the signature, and of the built proxy started as its own process.
/// </summary>
public sealed class ProxyTests
{
    /// <summary>
    /// The tests' venue key.
    /// </summary>
    private static readonly byte[] mKey = Encoding.UTF8.GetBytes("test-key");

    [Fact]
    public void SignMatchesHmacComputedOutsideTheCode()
    {
        // From Python: base64(hmac.new(b"test-key", b"venue-7\n1700000000", sha256).digest())
        Assert.Equal("7mdPxS4qhjGBVgQU7Z5aQwQlh+0RvuT7BZznSpwy2Is=", VenueSignature.Sign(mKey, "venue-7", "1700000000"));
    }

    [Fact]
    public async Task ForwardsLargeBodyUnchangedWithOwnSignatureHeaders()
    {
        int lBackendPort = FreePort();
        int lProxyPort = FreePort();
        // Written by the backend's handler and read after SendAsync returns, which happens only
        // once the backend has answered.
        string lSeenSignature = null, lSeenVenue = null, lSeenTimestamp = null;
        byte[] lSeenBody = null;
        WebApplicationBuilder lBuilder = WebApplication.CreateBuilder();
        lBuilder.WebHost.ConfigureKestrel(kestrelOptions =>
        {
            // Lifts the backend's own body limit, so a 31 MB body that the proxy forwards is not
            // rejected here.
            kestrelOptions.Limits.MaxRequestBodySize = null;
            kestrelOptions.Listen(IPAddress.Loopback, lBackendPort);
        });
        await using WebApplication lBackend = lBuilder.Build();
        lBackend.Run(async context =>
        {
            lSeenSignature = context.Request.Headers["X-Api-Key"];
            lSeenVenue = context.Request.Headers["X-Venue-Id"];
            lSeenTimestamp = context.Request.Headers["X-Timestamp"];
            MemoryStream lBody = new MemoryStream();
            await context.Request.Body.CopyToAsync(lBody);
            lSeenBody = lBody.ToArray();
        });
        await lBackend.StartAsync();

        using Process lProxy = StartProxy("--Proxy:ListenPort=" + lProxyPort, "--Proxy:VenueId=venue-7",
            "--ReverseProxy:Clusters:venue:Destinations:backend:Address=http://127.0.0.1:" + lBackendPort + "/");
        try
        {
            // At most 30 s, so a proxy that never listens fails the test instead of hanging it.
            for (int lTry = 0; ; lTry++)
            {
                try
                {
                    using TcpClient lProbe = new TcpClient();
                    await lProbe.ConnectAsync(IPAddress.Loopback, lProxyPort);
                    break;
                }
                catch (SocketException) when (!lProxy.HasExited && lTry < 150)
                {
                    await Task.Delay(200);
                }
            }
            // Larger than Kestrel's default 30 MB request body limit.
            byte[] lBody = new byte[31 * 1024 * 1024];
            Random.Shared.NextBytes(lBody);
            HttpRequestMessage lRequest = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + lProxyPort + "/orders");
            lRequest.Content = new ByteArrayContent(lBody);
            // Forged values for all three signed headers, so the asserts below prove that the
            // proxy replaces them and does not pass them on.
            lRequest.Headers.Add("X-Api-Key", "forged");
            lRequest.Headers.Add("X-Venue-Id", "forged");
            lRequest.Headers.Add("X-Timestamp", "1");
            using HttpClient lClient = new HttpClient();
            HttpResponseMessage lResponse = await lClient.SendAsync(lRequest);

            // OK means the proxy passed the body on instead of stopping it at its own default
            // limit.
            Assert.Equal(HttpStatusCode.OK, lResponse.StatusCode);
            Assert.Equal("venue-7", lSeenVenue);
            long lNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The timestamp must be Unix seconds from the last minute, so a stale or future value
            // fails.
            Assert.InRange(long.Parse(lSeenTimestamp), lNow - 60, lNow);
            // Recomputes the signature over the venue id, a newline and the timestamp the backend
            // received, so it matches whatever second the proxy signed.
            Assert.Equal(Convert.ToBase64String(HMACSHA256.HashData(mKey, Encoding.UTF8.GetBytes("venue-7\n" + lSeenTimestamp))), lSeenSignature);
            Assert.Equal(lBody, lSeenBody);
        }
        finally
        {
            lProxy.Kill();
        }
    }

    [Theory]
    [InlineData("--Proxy:ProtectedVenueKey=bm90IGJhc2U2NCE=")] // key text "not base64!"
    [InlineData("--Proxy:ListenAddress=not-an-address")]
    public void RefusesToStart(string pArg)
    {
        using Process lProxy = StartProxy("--Proxy:ListenPort=" + FreePort(), pArg);
        try
        {
            // Returns false if the proxy is still running after 30 s, so a proxy that starts
            // despite the bad setting fails here.
            Assert.True(lProxy.WaitForExit(30000));
            Assert.NotEqual(0, lProxy.ExitCode);
        }
        finally
        {
            lProxy.Kill();
        }
    }

    /// <summary>
    /// Starts the built proxy with the tests' key (as the DPAPI stand-in takes it) and the given settings.
    /// </summary>
    private static Process StartProxy(params string[] pArgs)
    {
        ProcessStartInfo lStart = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory };
        lStart.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WelmeRo.dll"));
        // Two layers to match ProxyOptions.ProtectedVenueKey: the inner base64 is the venue key
        // text, and the outer base64 wraps those text bytes as the blob. A later argument with the
        // same key replaces this one.
        lStart.ArgumentList.Add("--Proxy:ProtectedVenueKey=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToBase64String(mKey))));
        foreach (string lArg in pArgs)
        {
            lStart.ArgumentList.Add(lArg);
        }
        return Process.Start(lStart);
    }

    /// <summary>
    /// Returns a port on 127.0.0.1 that is free now.
    /// </summary>
    private static int FreePort()
    {
        // Port 0 lets the system choose a free port; stopping the listener releases it for the
        // caller to bind.
        TcpListener lListener = new TcpListener(IPAddress.Loopback, 0);
        lListener.Start();
        int lPort = ((IPEndPoint)lListener.LocalEndpoint).Port;
        lListener.Stop();
        return lPort;
    }
}
