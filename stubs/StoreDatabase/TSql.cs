// Part of the store database stand-in (see StoreDatabase.cs): the T-SQL the program sends,
// rewritten into SQLite's dialect, and the store database's procedures.
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace Stubs.StoreDatabase
{
    internal static class TSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        public static string Translate(string sql, SqliteCommand command)
        {
            sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", "", Options);
            sql = Regex.Replace(sql, @"\bsys\.extended_properties\b", "extended_properties", Options);
            sql = Regex.Replace(sql, @"\bCONVERT\s*\(\s*n?varchar\s*\(\s*\d+\s*\)\s*,\s*(\w+)\s*\)", "CAST($1 AS TEXT)", Options);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", Options);
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "datetime('now','localtime')", Options);
            // The store's document-id function: no ids are free here.
            sql = Regex.Replace(sql, @"\bfnSetupNextDocumentIdsBetween\s*\([^)]*\)", "(SELECT NULL AS Id WHERE 0)", Options);
            // T-SQL needs no separator between statements ("... = 1COMMIT TRANSACTION").
            sql = Regex.Replace(sql, @"\bBEGIN\s+TRAN(?:SACTION)?\b", "$0;", Options);
            sql = Regex.Replace(sql, @"(?<![A-Za-z_@])(?:COMMIT\s+TRAN(?:SACTION)?|DELETE\s+FROM)\b", ";$0", Options);
            // T-SQL lets SET name the updated table's columns as table.column.
            var update = Regex.Match(sql, @"\bUPDATE\s+\[?(\w+)\]?\s+SET\b", Options);
            if (update.Success)
            {
                var table = update.Groups[1].Value;
                EnsureActiveContactTable(command, table);
                sql = Regex.Replace(sql, @"(?:\b" + table + @"|\[" + table + @"\])\.(?=\[?\w)", "", Options);
            }
            return sql;
        }

        /// <summary>
        /// The store's active-contact table, which the contact flows move, holds one counter row.
        /// It is made the first time a statement names it.
        /// </summary>
        private static void EnsureActiveContactTable(SqliteCommand command, string table)
        {
            if (!table.EndsWith("ActiveContact", StringComparison.OrdinalIgnoreCase) || Procedures.TableExists(command, table))
            {
                return;
            }
            Procedures.Execute(command, $"CREATE TABLE [{table}] (ActiveContact INTEGER NOT NULL, LastUpdateTime TEXT); INSERT INTO [{table}] (ActiveContact) VALUES (0)");
        }
    }

    internal static class Procedures
    {
        public static void Run(string name, List<(string Name, DbParameter Parameter)> arguments, SqliteCommand command, ILogger logger)
        {
            logger.LogInformation("EXEC {Procedure} {Arguments}", name, string.Join(", ", arguments.Select(a => $"{a.Name}={a.Parameter.Value}")));
            switch (name.ToLowerInvariant())
            {
                case "hqrproductsgetnextproductid":
                    // The next free four-digit ProductId, into the first (output) argument.
                    var highest = Execute(command, "SELECT MAX(CAST(ProductId AS INTEGER)) FROM Products WHERE length(ProductId) = 4 AND ProductId NOT GLOB '*[^0-9]*'");
                    arguments[0].Parameter.Value = ((highest is long number ? number : 0) + 1).ToString("D4");
                    break;
                case "spdeleteproducts":
                    // @Values holds the ids as '0001","0002'.
                    var ids = arguments[0].Parameter.Value!.ToString()!.Trim('\'').Split("\",\"", StringSplitOptions.RemoveEmptyEntries);
                    if (ids.Length > 0)
                    {
                        Execute(command, "DELETE FROM Products WHERE ProductId IN (" + string.Join(",", ids.Select((_, i) => "@id" + i)) + ")",
                            ids.Select((id, i) => new SqliteParameter("@id" + i, id)).ToArray());
                    }
                    break;
                case "spopendeposit":
                case "sponeoralldetails":
                case "sprearrangedetails":
                case "spgetcontacttables":
                case "spapscreatestoreopencashregisterday":
                case "spsetupupdatenewdocumentids":
                    // Stock, document numbering and cash register days are not kept here; the call
                    // is logged above.
                    break;
                default:
                    throw new InvalidOperationException($"Could not find stored procedure '{name}'.");
            }
        }

        public static bool TableExists(SqliteCommand command, string table)
            => Execute(command, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @name COLLATE NOCASE", new SqliteParameter("@name", table)) is long count && count > 0;

        public static object? Execute(SqliteCommand command, string sql, params SqliteParameter[] parameters)
        {
            using var statement = command.Connection!.CreateCommand();
            statement.Transaction = command.Transaction;
            statement.CommandText = sql;
            statement.Parameters.AddRange(parameters);
            return statement.ExecuteScalar();
        }
    }
}
