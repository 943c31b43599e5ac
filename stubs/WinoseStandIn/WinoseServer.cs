// WINOSE LIMS STAND-IN: a small working replacement for the LIMS web service that EvoControl reads
// and writes (Stores/WinoseStore.cs, the named HttpClient "winose"), which can't be had here.
// An ASP.NET minimal API on 127.0.0.1 that checks Basic auth against the user and password in
// winose-data.json, serves the panelists, samples and devices with calibration from that file,
// keeps in memory the measurements and rounds it is sent (giving each an id) and serves them back
// per sample. It is not the real service; it knows only the calls the program makes.
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace WinoseStandIn;

public sealed class WinoseServer : IAsyncDisposable
{
    public const int DefaultPort = 5080;

    private readonly JsonObject _data;
    private readonly string _token;
    private readonly List<JsonObject> _measurements = [];
    private long _lastMeasurementId;
    private long _lastRoundId;

    public WebApplication App { get; }

    /// <summary>Base address it listens on, with the port actually bound (after start).</summary>
    public string Url => App.Urls.First();

    private WinoseServer(int port, string dataFile)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        _token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_data["user"]}:{_data["password"]}"));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        App = builder.Build();
        App.Urls.Add($"http://127.0.0.1:{port}");
        App.Use(CheckBasicAuth);

        App.MapGet("/rst/panelists/", () => Json(_data["panelists"]));
        App.MapGet("/rst/allsamples/", () => Json(_data["samples"]));
        App.MapGet("/rst/deviceswithcalib/", () => Json(_data["devices"]));

        App.MapPost("/rst/postmeasurement/", async (HttpRequest request) =>
        {
            var measurement = (await JsonNode.ParseAsync(request.Body))!.AsObject();
            lock (_measurements)
            {
                measurement["id"] = ++_lastMeasurementId;
                AssignRoundIds(measurement);
                _measurements.Add(measurement);
                return Json(measurement, StatusCodes.Status201Created);
            }
        });

        App.MapPut("/rst/putmeasurement/{id:long}/", async (HttpRequest request, long id) =>
        {
            var measurement = (await JsonNode.ParseAsync(request.Body))!.AsObject();
            lock (_measurements)
            {
                int index = _measurements.FindIndex(m => (long?)m["id"] == id);
                if (index < 0)
                    return Results.NotFound();
                measurement["id"] = id;
                AssignRoundIds(measurement);
                _measurements[index] = measurement;
                return Json(measurement);
            }
        });

        App.MapPost("/rst/postnewrounds/", async (HttpRequest request, long m) =>
        {
            var rounds = (await JsonNode.ParseAsync(request.Body))!.AsArray();
            lock (_measurements)
            {
                var measurement = _measurements.Find(x => (long?)x["id"] == m);
                if (measurement == null)
                    return Results.NotFound();
                if (measurement["rounds"] is not JsonArray stored)
                    measurement["rounds"] = stored = [];
                foreach (var round in rounds)
                    stored.Add(round!.DeepClone());
                AssignRoundIds(measurement);
                return Json(stored, StatusCodes.Status201Created);
            }
        });

        App.MapGet("/rst/im/", (long sid) =>
        {
            lock (_measurements)
                return Json(new JsonArray(_measurements.Where(m => (long?)m["sample"] == sid).Select(m => m.DeepClone()).ToArray()));
        });
    }

    public static async Task<WinoseServer> StartAsync(int port = DefaultPort, string? dataFile = null)
    {
        var server = new WinoseServer(port, dataFile ?? Path.Combine(AppContext.BaseDirectory, "winose-data.json"));
        await server.App.StartAsync();
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }

    /// <summary>Answers 401 with a Basic challenge unless the request carries the data file's user and password.</summary>
    private Task CheckBasicAuth(HttpContext context, RequestDelegate next)
    {
        if (AuthenticationHeaderValue.TryParse(context.Request.Headers.Authorization, out var auth)
            && auth.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase) && auth.Parameter == _token)
            return next(context);

        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"winose\"";
        return Task.CompletedTask;
    }

    /// <summary>Gives every round without an id the next round id and links it to its measurement.</summary>
    private void AssignRoundIds(JsonObject measurement)
    {
        foreach (var round in measurement["rounds"] as JsonArray ?? [])
        {
            round!["id"] ??= ++_lastRoundId;
            round["measurement"] = measurement["id"]!.DeepClone();
        }
    }

    private static IResult Json(JsonNode? node, int statusCode = StatusCodes.Status200OK) =>
        Results.Text(node?.ToJsonString() ?? "[]", "application/json", Encoding.UTF8, statusCode);
}
