// UPDATE SERVER STAND-IN: a small working replacement for the update host that the About page's
// update check (ViewModels/AboutViewModel.cs) reads, which these machines lack. It serves the files
// of the folder updates/ beside it on 127.0.0.1, port 5090 unless another is given:
//   dotnet run --project stubs/UpdateStandIn -- [port]
// updates/version.json is the version metadata (Major, Minor, Build); a setup is looked for there
// as ToEvoSetup_<version>.exe.
using Microsoft.Extensions.FileProviders;

int port = args.Length > 0 ? int.Parse(args[0]) : 5090;
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "updates")) });
app.Urls.Add($"http://127.0.0.1:{port}");
await app.StartAsync();
Console.WriteLine($"Update stand-in serving {Path.Combine(AppContext.BaseDirectory, "updates")} on {app.Urls.First()} (Ctrl+C stops it)");
await app.WaitForShutdownAsync();
