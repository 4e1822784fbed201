// Stand-in for SQL Server, not part of the library: no SQL Server can be had on these machines.
// The connection reports SqlClient's provider factory and its commands take SqlParameters, as SQL
// Server's client does, but every statement runs on the SQLite connection it wraps. It adapts only
// the T-SQL the library sends and SQLite lacks: OUTPUT INSERTED, CONVERT(VARCHAR(MAX), x) and string
// +, and stored procedures and table-valued functions, whose bodies it keeps from their CREATE
// statements and runs with the call's parameters.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace Stubs
{
    public class SqlServerStandIn : DbConnection
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly SQLiteConnection sqlite;
        private readonly Dictionary<string, string> routines = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SqlServerStandIn(SQLiteConnection sqlite)
        {
            this.sqlite = sqlite;
        }

        protected override DbProviderFactory DbProviderFactory => SqlClientFactory.Instance;
        public override string ConnectionString { get => sqlite.ConnectionString; set => sqlite.ConnectionString = value; }
        public override string Database => sqlite.Database;
        public override string DataSource => sqlite.DataSource;
        public override string ServerVersion => sqlite.ServerVersion;
        public override ConnectionState State => sqlite.State;
        public override void ChangeDatabase(string databaseName) => sqlite.ChangeDatabase(databaseName);
        public override void Open() => sqlite.Open();
        public override void Close() => sqlite.Close();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => sqlite.BeginTransaction(isolationLevel);
        protected override DbCommand CreateDbCommand() => new Command { Connection = this };

        /// <summary>
        /// The SQLite command for a T-SQL statement, or null for a CREATE of a routine, which is kept.
        /// </summary>
        private SQLiteCommand Translate(Command source)
        {
            string sql = source.CommandText.Trim();
            Match routine = Regex.Match(sql, @"^CREATE\s+(?:PROCEDURE\s+(\w+).*?\bAS|FUNCTION\s+(\w+)\s*\(.*?\)\s*RETURNS\s+TABLE\s+AS\s+RETURN)\s+(.*)$", Options);
            if (routine.Success)
            {
                routines[routine.Groups[1].Value + routine.Groups[2].Value] = routine.Groups[3].Value;
                return null;
            }
            Match exec = Regex.Match(sql, @"^EXEC\s+(\w+)", Options);
            if (exec.Success)
            {
                sql = routines[exec.Groups[1].Value];
            }
            sql = Regex.Replace(sql, @"\bFROM\s+(\w+)\s*\([^)]*\)", x => routines.TryGetValue(x.Groups[1].Value, out string body) ? "FROM (" + body + ")" : x.Value, Options);
            sql = Regex.Replace(sql, @"\s+OUTPUT\s+INSERTED\.(\w+)(\s+VALUES\s*\(.*\))$", "$2 RETURNING $1", Options);
            sql = Regex.Replace(sql, @"CONVERT\(\s*VARCHAR\(MAX\)\s*,\s*(\w+)\s*\)", "CAST($1 AS TEXT)", Options);
            sql = Regex.Replace(sql, @"(?<='\s*)\+|\+(?=\s*')", "||");

            var command = new SQLiteCommand(sql, sqlite, (SQLiteTransaction)source.Transaction);
            foreach (SqlParameter parameter in source.Parameters)
            {
                string name = parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName;
                command.Parameters.AddWithValue(name, parameter.Value);
            }
            return command;
        }

        private class Command : DbCommand
        {
            private readonly SqlParameterCollection parameters = new SqlCommand().Parameters;

            public override string CommandText { get; set; }
            public override int CommandTimeout { get; set; }
            public override CommandType CommandType { get; set; }
            public override bool DesignTimeVisible { get; set; }
            public override UpdateRowSource UpdatedRowSource { get; set; }
            protected override DbConnection DbConnection { get; set; }
            protected override DbTransaction DbTransaction { get; set; }
            protected override DbParameterCollection DbParameterCollection => parameters;
            private SqlServerStandIn StandIn => (SqlServerStandIn)DbConnection;

            public override void Cancel() { }
            public override void Prepare() { }
            protected override DbParameter CreateDbParameter() => new SqlParameter();

            public override int ExecuteNonQuery()
            {
                using (SQLiteCommand command = StandIn.Translate(this))
                {
                    return command == null ? -1 : command.ExecuteNonQuery();
                }
            }

            public override object ExecuteScalar()
            {
                using (SQLiteCommand command = StandIn.Translate(this))
                {
                    return command.ExecuteScalar();
                }
            }

            protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
            {
                return StandIn.Translate(this).ExecuteReader(behavior);
            }
        }
    }
}
