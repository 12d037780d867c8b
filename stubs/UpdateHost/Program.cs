// Stand-in for the launcher's update download host (stubs/): the updater downloads only over HTTPS
// from an allowed host name, so this serves the files of one folder on https://localhost:<port>/
// with the self-signed certificate beside it (localhost.crt, trusted through SSL_CERT_FILE).
// Usage: dotnet run --project stubs/UpdateHost -- <folder> [port, default 8443]
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.FileProviders;

var folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
var port = args.Length > 1 ? int.Parse(args[1]) : 8443;
var certificate = X509Certificate2.CreateFromPemFile(
    Path.Combine(AppContext.BaseDirectory, "localhost.crt"),
    Path.Combine(AppContext.BaseDirectory, "localhost.key"));

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(folder),
    ServeUnknownFileTypes = true
});
app.Run();
