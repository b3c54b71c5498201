using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Stubs.HqStandIn;
using System.Text.Json;
using System.Text.Json.Nodes;

// The jobs write to the console log and share NLog's configuration, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncClient.Tests
{
    /// <summary>
    /// One store for one test: a temporary folder holding HQ's data and the store database, the
    /// HQ stand-in serving it on a free loopback port, and the program composed by Program.
    /// </summary>
    public sealed class StoreFixture : IAsyncDisposable
    {
        private readonly WebApplication hq;
        public string Data { get; }
        public string Database { get; }

        private StoreFixture(WebApplication hq, string data)
        {
            this.hq = hq;
            Data = data;
            Database = Path.Combine(data, "store.db");
        }

        public static async Task<StoreFixture> StartAsync()
        {
            var data = Directory.CreateTempSubdirectory("sync-test-").FullName;
            var store = new StoreFixture(await HqServer.StartAsync("http://127.0.0.1:0", data), data);
            store.Table("SyncStores", new { IsSyncInApplicationLogEnabled = true });
            return store;
        }

        public string Endpoint => hq.Urls.First() + "/api/";

        private string[] Settings(string[] extra) =>
            [$"--SyncWebApiEndpoint={Endpoint}", $"--StandIn:Database={Database}", "--StandIn:StoreId=7", "--StandIn:CashRegister=2", .. extra];

        /// <summary>
        /// Runs a job as the command line does and returns what it wrote to the console.
        /// </summary>
        public async Task<string> RunAsync(string job, params string[] settings)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, await Program.Main([job, .. Settings(settings)]));
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// The store database, as the program composes it.
        /// </summary>
        public AppDbContext Db(params string[] settings)
        {
            var services = Program.BuildServices(Settings(settings));
            return services.GetRequiredService<AppDbContext>();
        }

        public void Seed(params object[] rows)
        {
            using var db = Db();
            db.AddRange(rows);
            db.SaveChanges();
        }

        /// <summary>
        /// Writes HQ's table file; rows are serialized as they are.
        /// </summary>
        public void Table(string path, object rows)
        {
            var file = Path.Combine(Data, path + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(rows));
        }

        /// <summary>
        /// What HQ received at a path; empty when nothing came.
        /// </summary>
        public JsonArray Received(string path)
        {
            var file = Path.Combine(Data, "received", path + ".json");
            return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsArray() : new JsonArray();
        }

        /// <summary>
        /// Makes HQ fail every post to a path, as a server that cannot store it.
        /// </summary>
        public void Refuse(string path) => Directory.CreateDirectory(Path.Combine(Data, "received", path + ".json"));

        public async ValueTask DisposeAsync()
        {
            await hq.DisposeAsync();
            Directory.Delete(Data, true);
        }
    }
}
