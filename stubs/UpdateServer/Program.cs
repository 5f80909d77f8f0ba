// Stand-in for the update server at https://www.ValroVex.example, which can't be had here. Listens on
// https://127.0.0.1:443 (stubs/setup.sh makes and trusts its certificate) and serves the folder given on its
// command line, laid out <folder>/<directory>/<branch>/<files>.
using System.Net;
using System.Security.Cryptography.X509Certificates;

var root = Path.GetFullPath(args[0]);
const string name = "www.ValroVex.example";
var certificate = X509Certificate2.CreateFromPemFile($"/usr/local/share/ca-certificates/{name}.crt",
                                                     $"/etc/ssl/private/{name}.key");
var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(certificate)));
builder.Logging.ClearProviders();
var app = builder.Build();

string Folder(HttpRequest r) => Path.Combine(root, r.Query["directory"], r.Query["branch"]);
string[] Files(HttpRequest r) => Directory.GetFiles(Folder(r), "*", SearchOption.AllDirectories);
string FileOf(HttpRequest r) => Path.Combine(Folder(r), r.Query["file"]);

app.MapGet("/Updater/Files", (HttpRequest r) =>
    string.Join('\n', Files(r).Select(f => Path.GetRelativePath(Folder(r), f).Replace('\\', '/'))));
app.MapGet("/Updater/GetSize", (HttpRequest r) => Files(r).Sum(f => new FileInfo(f).Length).ToString());
app.MapGet("/Updater/GetFileSize", (HttpRequest r) => new FileInfo(FileOf(r)).Length.ToString());
app.MapGet("/Updater/GetFile", (HttpRequest r) => Results.File(File.ReadAllBytes(FileOf(r))));
app.MapPost("/Updater/Error/updater", async (HttpRequest r) =>
{
    var report = await new StreamReader(r.Body).ReadToEndAsync();
    await File.AppendAllTextAsync(Path.Combine(root, "error-reports.log"), report + "\n");
    Console.WriteLine(report);
});
app.Run();
