/*
 * Starts the web front end: it sets up console and hourly file logging, initialises the hardware
 * before the host is built, and builds one EpsilonSystem over it. Both are registered as
 * singletons alongside the background services and page frameworks, then the endpoints are mapped
 * and the host runs until shutdown.
 */
using CfpFrontEnd;
using CfpFrontEnd.Tools;
using CfpLibrary.Hardware;
using CfpLibrary.Hosting;
using Microsoft.Extensions.FileProviders;
using Serilog;

var builder = WebApplication.CreateBuilder(args);
// Serves the framework's scripts from the build output in every environment.
builder.WebHost.UseStaticWebAssets();
var contentRootPath = builder.Environment.ContentRootPath;

// Rolling hourly makes the log{yyyyMMddHH}.txt files that LogFileModel serves.
Log.Logger = new LoggerConfiguration()
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(contentRootPath, "log.txt"), rollingInterval: RollingInterval.Hour)
    .CreateLogger();

var hardware = new HardwareManager();
// The switch setup runs here, before the system or any hosted service can use the hardware.
await hardware.InitialiseAsync();
var system = new EpsilonSystem(hardware, contentRootPath);

builder.Services.AddSingleton<IHardwareManager>(hardware);
builder.Services.AddSingleton(system);
// The same instance is registered under its concrete type and the interface, so both resolve to
// one object.
builder.Services.AddSingleton<ICfpApplication>(system);
builder.Services.AddScoped<UIState>();
builder.Services.AddHostedService<BackgroundUpdateTimer>();
builder.Services.AddHostedService<TslForwarder>();
builder.Services.AddRazorPages();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();

// Font files are served straight from the npm package folder, so the package must be installed
// under the content root.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(contentRootPath, "node_modules", "@fortawesome", "fontawesome-free")),
    RequestPath = "/lib/fontawesome"
});
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorPages();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();
