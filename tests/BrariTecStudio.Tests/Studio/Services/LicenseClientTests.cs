/*
 * Runs a local HttpListener licence server on a free loopback port. Checks that LicenseClient
 * never allows usage from an error answer, from a status outside its allowed list, or once the
 * server is gone. The cached state must stay blocked as well. The local cache is cleared before
 * and after, so no earlier state decides the result.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BrariTecRadioStudio.Services.Licensing;

namespace BrariTecStudio.Tests.Studio.Services;

public class LicenseClientTests
{
    [Fact]
    public async Task RefusingLicenceServerKeepsTheStudioBlockedOnlineAndOffline()
    {
        // Binding to port 0 lets the OS pick a free port, and stopping at once frees it for the
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var url = $"http://127.0.0.1:{port}/api/";
        using var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        // Validate answers an HTTP error that claims an active licence; the demo start answers
        // success with a status outside the allowed list. Neither may unlock the program.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is stopped, which ends this loop.
                try { ctx = await server.GetContextAsync(); } catch { return; }
                var validate = ctx.Request.Url!.AbsolutePath.EndsWith("/validate");
                ctx.Response.StatusCode = validate ? 500 : 200;
                var body = Encoding.UTF8.GetBytes(validate ? "{\"status\":\"active\",\"ok\":true}" : "{\"status\":\"unknown\",\"ok\":true}");
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        var client = new LicenseClient();
        // Starting from an empty cache means no earlier licence can make the checks below pass.
        client.ClearLocalCache();
        try
        {
            var keyed = await client.CheckLicenseOrDemoAsync(url, "KEY-1");
            Assert.False(keyed.Ok);
            Assert.False(keyed.IsUsageAllowed);
            var demo = await client.CheckLicenseOrDemoAsync(url, "");
            Assert.False(demo.IsUsageAllowed);

            // With the listener stopped, the next request cannot connect, so the client reports
            // server_unavailable.
            server.Stop();
            var offline = await client.CheckLicenseOrDemoAsync(url, "KEY-1");
            Assert.Equal("server_unavailable", offline.Status);
            Assert.False(offline.IsUsageAllowed);
            // Neither refused answer above may have left an allowing state in the cache.
            Assert.False(client.GetCachedState().IsUsageAllowed);
        }
        finally
        {
            client.ClearLocalCache();
        }
    }
}
