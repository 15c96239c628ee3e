// Starts the web host: one IrisService, created at start so that it hooks the SDK's events and
// begins its background initialization before the first request, and its public calls as routes.
using MantraSingleIrisService;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<IrisService>();
var app = builder.Build();
var iris = app.Services.GetRequiredService<IrisService>();

app.MapGet("/api/iris/status", () => iris.CheckDeviceStatus());
app.MapGet("/api/iris/deviceinfo", () =>
{
    try
    {
        return Results.Ok(iris.GetDeviceInfo());
    }
    catch (InvalidOperationException ex) // ObjectDisposedException included
    {
        return Results.BadRequest(new { status = "Error", message = ex.Message });
    }
});
app.MapPost("/api/iris/capture", () => iris.CaptureIris());
app.MapPost("/api/iris/quality", (int quality, int upperQuality) => iris.SetQuality(quality, upperQuality));
app.Run();
