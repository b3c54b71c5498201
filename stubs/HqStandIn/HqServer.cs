// Stand-in for head office's Web API, which cannot be had here. It answers the store's requests
// from JSON files in a data folder (one <Table>.json per table) and keeps every DTO the store
// sends under <data>/received/, so a run shows what head office would have received.
//   dotnet run --project stubs/HqStandIn -- --urls http://127.0.0.1:5080 --data DIR
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.HqStandIn
{
    public static class HqServer
    {
        public static async Task Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var app = Build(builder, builder.Configuration["data"] ?? throw new ArgumentException("--data DIR is required"));
            await app.RunAsync();
        }

        /// <summary>
        /// Starts the stand-in on the given address, for tests; dispose it to stop it.
        /// </summary>
        public static async Task<WebApplication> StartAsync(string url, string dataDirectory)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.ClearProviders();
            var app = Build(builder, dataDirectory);
            await app.StartAsync();
            return app;
        }

        private static WebApplication Build(WebApplicationBuilder builder, string dataDirectory)
        {
            var app = builder.Build();
            var received = new object();

            app.MapGet("/api/Server/Time", () => Results.Json(DateTime.Now));
            app.MapGet("/api/TableUpdates", () => Results.Json(Directory.GetFiles(dataDirectory, "*.json")
                .Select(file => new { TableName = Path.GetFileNameWithoutExtension(file), LastUpdateTime = File.GetLastWriteTime(file) })));

            app.MapGet("/api/{**path}", (string path, HttpRequest request) =>
            {
                var file = Path.Combine(dataDirectory, TablePath(path) + ".json");
                if (!File.Exists(file))
                {
                    return Results.NotFound();
                }
                var data = JsonNode.Parse(File.ReadAllText(file));
                return data is JsonArray rows ? Results.Json(Filter(rows, request.Query)) : Results.Json(data);
            });

            app.MapMethods("/api/{**path}", ["POST", "PUT", "DELETE"], async (string path, HttpRequest request) =>
            {
                var body = await JsonNode.ParseAsync(request.Body);
                var file = Path.Combine(dataDirectory, "received", TablePath(path) + ".json");
                lock (received)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    var list = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsArray() : new JsonArray();
                    list.Add(body);
                    File.WriteAllText(file, list.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                }
                return Results.Ok();
            });
            return app;
        }

        /// <summary>
        /// "PromotionDetails\5\" and "PromotionDetails/5/" both name PromotionDetails/5.
        /// </summary>
        private static string TablePath(string path) => path.Replace('\\', '/').TrimEnd('/');

        /// <summary>
        /// lastUpdateTime keeps rows changed after it; last&lt;Name&gt; keeps rows whose key is
        /// greater, in key order; skip and top page.
        /// </summary>
        private static IEnumerable<JsonNode?> Filter(JsonArray rows, IQueryCollection query)
        {
            IEnumerable<JsonNode?> result = rows;
            if (query["lastUpdateTime"].FirstOrDefault() is { } lastUpdateTime)
            {
                var since = DateTime.Parse(lastUpdateTime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                result = result.Where(row => new[] { "LastUpdateTime", "ModifyTime", "ReceivedTime" }
                    .Any(name => Value(row, name) is { } value && DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) > since));
            }
            foreach (var (name, value) in query.Where(q => q.Key.StartsWith("last", StringComparison.OrdinalIgnoreCase) && !q.Key.Equals("lastUpdateTime", StringComparison.OrdinalIgnoreCase)))
            {
                var keyName = name.Substring(4);
                var keys = rows.OfType<JsonObject>().SelectMany(row => row.Select(p => p.Key)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var key = keys.FirstOrDefault(k => k.Equals(keyName, StringComparison.OrdinalIgnoreCase))
                    ?? keys.Where(k => keyName.EndsWith(k, StringComparison.OrdinalIgnoreCase)).MaxBy(k => k.Length)
                    ?? keyName;
                var after = value.ToString();
                result = result.OrderBy(row => Value(row, key), KeyComparer.Instance);
                if (after.Length > 0)
                {
                    result = result.Where(row => KeyComparer.Instance.Compare(Value(row, key), JsonValue.Create(after)) > 0);
                }
            }
            if (int.TryParse(query["skip"], out var skip))
            {
                result = result.Skip(skip);
            }
            if (int.TryParse(query["top"], out var top))
            {
                result = result.Take(top);
            }
            return result.Select(row => row?.DeepClone()).ToList();
        }

        private static JsonNode? Value(JsonNode? row, string name)
            => (row as JsonObject)?.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

        /// <summary>
        /// Compares keys as numbers when both are numbers, otherwise as text.
        /// </summary>
        private sealed class KeyComparer : IComparer<JsonNode?>
        {
            public static readonly KeyComparer Instance = new();

            public int Compare(JsonNode? x, JsonNode? y)
            {
                var a = x?.ToString() ?? "";
                var b = y?.ToString() ?? "";
                return decimal.TryParse(a, CultureInfo.InvariantCulture, out var m) && decimal.TryParse(b, CultureInfo.InvariantCulture, out var n)
                    ? m.CompareTo(n)
                    : string.CompareOrdinal(a, b);
            }
        }
    }
}
