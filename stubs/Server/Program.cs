// Stand-in for the game's server: the program's start (settings, TLS, Kestrel), written for this project.
// Usage: Server --cert FILE [--version X.Y.Z] [--avatars DIR] [--grid N]
using System;
using System.IO;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Server;

string certFile = null;
string version = "1.0.0";
string avatarDir = Path.Combine(AppContext.BaseDirectory, "avatars");
int grid = 3;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--cert": certFile = args[i + 1]; break;
        case "--version": version = args[i + 1]; break;
        case "--avatars": avatarDir = args[i + 1]; break;
        case "--grid": grid = int.Parse(args[i + 1]); break;
        default: certFile = null; i = args.Length; break;
    }
}
if (certFile == null || args.Length % 2 != 0)
{
    Console.Error.WriteLine("usage: Server --cert FILE [--version X.Y.Z] [--avatars DIR] [--grid N]");
    return 2;
}

var certificate = ServerCertificate.Create(certFile);
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(7114, listen =>
    {
        listen.Protocols = HttpProtocols.Http1AndHttp2;
        listen.UseHttps(certificate);
    });
});
var app = builder.Build();
app.Use(async (context, next) =>
{
    var request = context.Request;
    Console.WriteLine($"{request.Method} {request.Path}{request.QueryString} {request.Protocol}");
    await next(context);
});
new WebApi(version, avatarDir, grid).Map(app);
new LocationHub().Map(app);
new VivoxTokenApi().Map(app);

await app.StartAsync();
Console.WriteLine("Server listening on https://localhost:7114");
await app.WaitForShutdownAsync();
return 0;
