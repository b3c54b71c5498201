// Stand-in for the store's SQL Server database, which these machines do not have. EF Core's SQLite
// provider holds the data; every command goes through StandInCommand, which runs the program's
// T-SQL as SQL Server would. Used only when the setting StandIn:Database names a file.
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Data.Common;

namespace Stubs.StoreDatabase
{
    public static class StoreDatabase
    {
        /// <summary>
        /// Points the context at the SQLite file. Foreign keys are enforced, with the cascades the
        /// model declares, as the store's SQL Server enforces them.
        /// </summary>
        public static DbContextOptionsBuilder UseStoreDatabaseStandIn(this DbContextOptionsBuilder options, string path, ILoggerFactory loggerFactory)
        {
            var connectionString = new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true }.ToString();
            return options.UseSqlite(connectionString)
                .AddInterceptors(new StandInInterceptor(loggerFactory.CreateLogger("StoreDatabase")));
        }

        /// <summary>
        /// Creates the file when it is missing: the context's tables, the tables only raw SQL names,
        /// and the extended properties that hold the store and cash register.
        /// </summary>
        public static void EnsureCreated(DbContext context, string? storeId, string? cashRegister)
        {
            if (!context.Database.EnsureCreated())
            {
                return;
            }
            context.Database.ExecuteSqlRaw(
                "CREATE TABLE extended_properties (name TEXT NOT NULL PRIMARY KEY, value TEXT);" +
                "CREATE TABLE movementsets (MovementSetId INTEGER PRIMARY KEY, ReceiptId INTEGER);" +
                "CREATE TABLE receiptotherconcepts (ReceiptOtherConceptId INTEGER PRIMARY KEY, ReceiptId INTEGER);");
            foreach (var (name, value) in new[] { ("StoreId", storeId), ("CashRegister", cashRegister) })
            {
                if (value != null)
                {
                    context.Database.ExecuteSqlRaw("INSERT INTO extended_properties (name, value) VALUES ({0}, {1})", name, value);
                }
            }
        }

        private sealed class StandInInterceptor(ILogger logger) : DbCommandInterceptor
        {
            public override DbCommand CommandCreated(CommandEndEventData eventData, DbCommand result)
                => new StandInCommand((SqliteCommand)result, logger);
        }
    }
}
