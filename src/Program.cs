/*
 * Turns the command line into one run of a SyncClient job. Main picks the job by name from
 * SyncClient's public parameterless Task methods. BuildServices assembles configuration, logging
 * and the store database context. The job is then awaited on a SyncClient resolved from a fresh
 * scope. When StandIn:Database is set, StoreDatabase.EnsureCreated runs before the provider is
 * returned, ahead of any job.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Models;
using NLog.Extensions.Logging;
using Stubs.StoreDatabase;
using SyncClient.Mappers;
using System.Reflection;

namespace SyncClient
{
    /// <summary>
    /// Builds one SyncClient and runs the job named by the first argument, a public parameterless
    /// method of SyncClient (StartSyncInPOS, SyncOutSS, OrdersFlow, ...). The other arguments
    /// override settings, as in --SyncWebApiEndpoint=http://127.0.0.1:5000/api/.
    /// </summary>
    public class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Jobs are found by reflection, so a new public parameterless method returning Task
            // becomes a job without registration. Names match case-insensitively, and ToDictionary
            // throws if two such methods differ only in case.
            var jobs = typeof(SyncClient).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.ReturnType == typeof(Task) && m.GetParameters().Length == 0)
                .ToDictionary(m => m.Name, StringComparer.OrdinalIgnoreCase);
            // A missing or unknown job name exits with code 1 before any service or database is
            // built.
            if (args.Length == 0 || !jobs.TryGetValue(args[0], out var job))
            {
                Console.Error.WriteLine("Usage: SyncClient <job> [--Setting=value ...]");
                Console.Error.WriteLine("Jobs: " + string.Join(", ", jobs.Keys.Order()));
                return 1;
            }

            // Only the arguments after the job name reach configuration.
            using var services = BuildServices(args.Skip(1).ToArray());
            using var scope = services.CreateScope();
            // The DbContext resolved for SyncClient belongs to this scope and is disposed with it
            // when Main returns.
            var syncClient = scope.ServiceProvider.GetRequiredService<SyncClient>();
            // A job that catches its own errors still ends with exit code 0. Only a rethrown
            // exception, as in ProductsFlow, escapes Main.
            await (Task)job.Invoke(syncClient, null)!;
            return 0;
        }

        /// <summary>
        /// Reads appsettings.json and the command line, and registers logging, the store database
        /// (SQL Server, or the SQLite stand-in when StandIn:Database is set), the mapping profile
        /// and SyncClient.
        /// </summary>
        public static ServiceProvider BuildServices(string[] args)
        {
            // Command-line values are added after the JSON file, so --Key=value overrides the same
            // key in appsettings.json.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .AddCommandLine(args)
                .Build();

            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(configuration);
            services.AddLogging(logging =>
            {
                // Console only; the framework's own messages below Warn are dropped.
                var nlog = new NLog.Config.LoggingConfiguration();
                // The final flag stops Microsoft.* events from Trace to Info at the null target,
                // so only their Warn and above reach the console rule.
                nlog.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Info, new NLog.Targets.NullTarget(), "Microsoft.*", true);
                // An absent LogLevel setting makes Info the console floor.
                nlog.AddRule(NLog.LogLevel.FromString(configuration["LogLevel"] ?? "Info"), NLog.LogLevel.Fatal, new NLog.Targets.ConsoleTarget("console"));
                // A Trace minimum lets every event reach NLog, whose rules then do all the
                // filtering.
                logging.SetMinimumLevel(LogLevel.Trace).AddNLog(nlog);
            });
            // A null value, meaning the key is absent, selects SQL Server in the options callback
            // below.
            var standInDatabase = configuration["StandIn:Database"];
            services.AddDbContext<AppDbContext>((provider, options) =>
            {
                if (standInDatabase == null)
                {
                    options.UseSqlServer(configuration.GetConnectionString("AppDbContext"));
                }
                else
                {
                    options.UseStoreDatabaseStandIn(standInDatabase, provider.GetRequiredService<ILoggerFactory>());
                }
            });
            services.AddAutoMapper(mapper => mapper.AddProfile<MappingProfile>());
            services.AddTransient<SyncClient>();

            var serviceProvider = services.BuildServiceProvider();
            if (standInDatabase != null)
            {
                using var scope = serviceProvider.CreateScope();
                // A scope of its own disposes the setup context before any job runs. StoreId and
                // CashRegister are passed as raw configuration strings, null when unset.
                StoreDatabase.EnsureCreated(scope.ServiceProvider.GetRequiredService<AppDbContext>(), configuration["StandIn:StoreId"], configuration["StandIn:CashRegister"]);
            }
            return serviceProvider;
        }
    }
}
