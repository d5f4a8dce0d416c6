/*
 * Runs a reverse proxy that forwards requests by the routes in the "ReverseProxy" configuration
 * section and stamps each forwarded request with a venue id, a Unix-seconds timestamp and an
 * HMAC-SHA256 signature of the two. Settings come from the "Proxy" section. The venue key is
 * decoded once at startup and captured by the per-request transform, while the venue id comes from
 * a singleton VenueIdProvider. When hosted as a Windows service, the content root moves to the
 * application directory and logs also go to the Event Log.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WelmeRo;
using Yarp.ReverseProxy.Transforms;


static class Program
{
    static void Main(string[] args)
    {
        // When running as a Windows Service, ContentRoot defaults to System32, which blocks config discovery.
        // Session 0 means a service only on Windows; elsewhere it is a plain session, such as a container's.
        bool lRunningAsWindowsService = OperatingSystem.IsWindows() && (System.Diagnostics.Process.GetCurrentProcess().SessionId == 0 ||
            Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService());

        WebApplicationBuilder lBuilder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = lRunningAsWindowsService ? AppContext.BaseDirectory : null
        });

        if (lRunningAsWindowsService)
        {
            // Integrate with the Windows Service Control Manager and write logs to the Event Log.
            lBuilder.Services.AddSingleton<Microsoft.Extensions.Hosting.IHostLifetime, Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceLifetime>();
            lBuilder.Logging.AddEventLog();
        }

        ProxyOptions lProxyOptions = new ProxyOptions();
        lBuilder.Configuration.GetSection("Proxy").Bind(lProxyOptions);

        // Decoded once and shared by every request; a value that isn't valid base64 throws here
        // and stops startup before the host is built.
        byte[] lVenueKeyBytes = Convert.FromBase64String(lProxyOptions.ResolveVenueKey());

        lBuilder.Services.AddSingleton(new VenueIdProvider(lProxyOptions.VenueId));

        lBuilder.WebHost.ConfigureKestrel(kestrelOptions =>
        {
            // Null removes Kestrel's body size limit, so large request bodies are forwarded rather
            // than rejected.
            kestrelOptions.Limits.MaxRequestBodySize = null;
            // Parse throws on a malformed address, and Kestrel then listens on this one endpoint.
            System.Net.IPAddress lListenAddress = System.Net.IPAddress.Parse(lProxyOptions.ListenAddress);
            kestrelOptions.Listen(lListenAddress, lProxyOptions.ListenPort);
        });

        lBuilder.Services.AddReverseProxy()
            .LoadFromConfig(lBuilder.Configuration.GetSection("ReverseProxy"))
            .AddTransforms(transforms =>
            {
                transforms.AddRequestTransform(transformContext =>
                {
                    VenueIdProvider lVenueIdProvider = transformContext.HttpContext.RequestServices.GetRequiredService<VenueIdProvider>();
                    string lVenueId = lVenueIdProvider.GetVenueId();
                    // The invariant culture keeps the digits culture-independent, and the same
                    // string is both signed and sent, so the receiver can recompute the signature
                    // from the headers.
                    string lTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string lSignature = VenueSignature.Sign(lVenueKeyBytes, lVenueId, lTimestamp);

                    // Removing first replaces any header of this name already on the request
                    // instead of adding a second value beside it.
                    transformContext.ProxyRequest.Headers.Remove(lProxyOptions.ApiKeyHeaderName);
                    transformContext.ProxyRequest.Headers.TryAddWithoutValidation(lProxyOptions.ApiKeyHeaderName, lSignature);

                    transformContext.ProxyRequest.Headers.Remove(lProxyOptions.VenueIdHeaderName);
                    transformContext.ProxyRequest.Headers.TryAddWithoutValidation(lProxyOptions.VenueIdHeaderName, lVenueId);

                    transformContext.ProxyRequest.Headers.Remove(lProxyOptions.TimestampHeaderName);
                    transformContext.ProxyRequest.Headers.TryAddWithoutValidation(lProxyOptions.TimestampHeaderName, lTimestamp);

                    return ValueTask.CompletedTask;
                });
            });

        WebApplication lApp = lBuilder.Build();

        lApp.MapReverseProxy();

        lApp.Run();
    }
}
