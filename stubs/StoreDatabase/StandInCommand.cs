// Part of the store database stand-in (see StoreDatabase.cs): a command that takes the program's
// T-SQL and parameters, SqlParameter included, and runs them on SQLite as SQL Server would.
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Stubs.StoreDatabase
{
    internal sealed class StandInCommand(SqliteCommand inner, ILogger logger) : DbCommand
    {
        private readonly ParameterList parameters = new();

        [AllowNull]
        public override string CommandText { get; set; } = string.Empty;
        public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }
        /// <summary>
        /// CommandType is only stored: SqlCommand runs CommandText as a procedure name when it is
        /// StoredProcedure, while this command runs a procedure only from an EXEC statement in the
        /// text.
        /// </summary>
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection? DbConnection { get => inner.Connection; set => inner.Connection = (SqliteConnection?)value; }
        protected override DbParameterCollection DbParameterCollection => parameters;
        protected override DbTransaction? DbTransaction { get => inner.Transaction; set => inner.Transaction = (SqliteTransaction?)value; }

        public override void Cancel() => inner.Cancel();
        /// <summary>
        /// Does nothing here, while SqlCommand.Prepare prepares the statement on the server.
        /// </summary>
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => inner.CreateParameter();

        public override int ExecuteNonQuery() => RunStatement() ?? inner.ExecuteNonQuery();
        public override object? ExecuteScalar() => RunStatement() ?? inner.ExecuteScalar();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            if (RunStatement() != null)
            {
                // A procedure call or SET statement read this way gives a reader with no rows,
                // whatever result set the procedure would return on SQL Server.
                inner.CommandText = "SELECT NULL WHERE 0";
                inner.Parameters.Clear();
            }
            return inner.ExecuteReader(behavior);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs a procedure call or a SET statement here and returns -1, as SQL Server does for
        /// them; any other statement is translated into the inner command and null is returned.
        /// </summary>
        private int? RunStatement()
        {
            var procedure = Regex.Match(CommandText, @"^\s*EXEC(?:UTE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (procedure.Success)
            {
                Procedures.Run(procedure.Groups[1].Value, BindArguments(procedure.Groups[2].Value), inner, logger);
                return -1;
            }
            var identityInsert = Regex.Match(CommandText, @"^\s*SET\s+IDENTITY_INSERT\s+(?:\[?dbo\]?\.)?(?:\[((?:[^\]]|\]\])*)\]|(\w+))\s+(?:ON|OFF)\s*$", RegexOptions.IgnoreCase);
            if (identityInsert.Success)
            {
                // SQLite takes explicit keys as they are, so only the table is checked.
                var table = identityInsert.Groups[1].Success ? identityInsert.Groups[1].Value.Replace("]]", "]") : identityInsert.Groups[2].Value;
                if (table.Length == 0)
                {
                    throw new InvalidOperationException("An object or column name is missing or empty.");
                }
                if (!Procedures.TableExists(inner, table))
                {
                    throw new InvalidOperationException($"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.");
                }
                return -1;
            }
            inner.CommandText = TSql.Translate(CommandText, inner);
            inner.Parameters.Clear();
            foreach (DbParameter parameter in parameters)
            {
                inner.Parameters.Add(parameter as SqliteParameter ?? new SqliteParameter(parameter.ParameterName, Supplied(parameter)));
            }
            return null;
        }

        /// <summary>
        /// Pairs each argument of a procedure call with its parameter: "@Name = @Value" gives the
        /// name, a bare "@Value [OUTPUT]" goes by position.
        /// </summary>
        private List<(string Name, DbParameter Parameter)> BindArguments(string arguments)
        {
            var bound = new List<(string, DbParameter)>();
            foreach (Match argument in Regex.Matches(arguments, @"(?:(@\w+)\s*=\s*)?(@\w+)(?:\s+OUT(?:PUT)?)?", RegexOptions.IgnoreCase))
            {
                var reference = argument.Groups[2].Value;
                var parameter = parameters.Find(reference)
                    ?? throw new InvalidOperationException($"Must declare the scalar variable \"{reference}\".");
                if (parameter.Direction == ParameterDirection.Input)
                {
                    Supplied(parameter);
                }
                bound.Add((argument.Groups[1].Success ? argument.Groups[1].Value : reference, parameter));
            }
            return bound;
        }

        /// <summary>
        /// SQL Server refuses an input parameter whose value was never set (null rather than
        /// DBNull).
        /// </summary>
        private object Supplied(DbParameter parameter)
            => parameter.Value ?? throw new InvalidOperationException($"The parameterized query expects the parameter '{parameter.ParameterName}', which was not supplied.");

        private sealed class ParameterList : DbParameterCollection
        {
            private readonly List<DbParameter> items = new();

            public DbParameter? Find(string name)
                => items.FirstOrDefault(p => p.ParameterName.TrimStart('@').Equals(name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));

            public override int Count => items.Count;
            public override object SyncRoot => items;
            public override int Add(object value)
            {
                items.Add((DbParameter)value);
                return items.Count - 1;
            }
            public override void AddRange(Array values)
            {
                foreach (var value in values)
                {
                    Add(value);
                }
            }
            public override void Clear() => items.Clear();
            public override bool Contains(object value) => items.Contains((DbParameter)value);
            public override bool Contains(string value) => Find(value) != null;
            public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
            public override IEnumerator GetEnumerator() => items.GetEnumerator();
            public override int IndexOf(object value) => items.IndexOf((DbParameter)value);
            public override int IndexOf(string parameterName) => Find(parameterName) is { } p ? items.IndexOf(p) : -1;
            public override void Insert(int index, object value) => items.Insert(index, (DbParameter)value);
            public override void Remove(object value) => items.Remove((DbParameter)value);
            public override void RemoveAt(int index) => items.RemoveAt(index);
            public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));
            protected override DbParameter GetParameter(int index) => items[index];
            /// <summary>
            /// An unknown name gives null here, where SqlParameterCollection throws
            /// IndexOutOfRangeException.
            /// </summary>
            protected override DbParameter GetParameter(string parameterName) => Find(parameterName)!;
            protected override void SetParameter(int index, DbParameter value) => items[index] = value;
            protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOf(parameterName)] = value;
        }
    }
}
