// Stand-in for the InterSystems Caché/IRIS ADO.NET clients (not served by the package registry):
// a command that runs its Caché SQL on the connection's SQLite file after CacheSql has rewritten
// it. A stored procedure call runs the procedure's SQL kept in the STORED_PROCEDURE table under the
// name called, with the call's parameters.
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace InterSystems.Data
{
    /// <summary>
    /// Wraps a SqliteCommand and forwards parameters, timeout, transaction and cancellation to it.
    /// Each execute method first sets the SQLite text from CommandText. For a stored procedure,
    /// that text is first swapped for the body stored under the procedure's name, and the result is
    /// then rewritten by CacheSql using the connection's pointer map. Because of this, CommandType
    /// and CommandText must be set before executing.
    /// </summary>
    internal sealed class RpmsCommand : DbCommand
    {
        private readonly RpmsConnection connection;
        private readonly SqliteCommand sqlite;

        public RpmsCommand(RpmsConnection connection, SqliteCommand sqlite)
        {
            this.connection = connection;
            this.sqlite = sqlite;
        }

        public override string CommandText { get; set; } = string.Empty;

        public override int CommandTimeout
        {
            get => sqlite.CommandTimeout;
            set => sqlite.CommandTimeout = value;
        }

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get => connection;
            set
            {
                if (!ReferenceEquals(value, connection))
                    throw new NotSupportedException("A command stays on the connection that made it.");
            }
        }

        protected override DbParameterCollection DbParameterCollection => sqlite.Parameters;

        protected override DbTransaction DbTransaction
        {
            get => sqlite.Transaction;
            set => sqlite.Transaction = (SqliteTransaction)value;
        }

        public override void Cancel() => sqlite.Cancel();

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter() => sqlite.CreateParameter();

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            sqlite.CommandText = SqliteText();
            return sqlite.ExecuteReader(behavior);
        }

        public override int ExecuteNonQuery()
        {
            sqlite.CommandText = SqliteText();
            return sqlite.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            sqlite.CommandText = SqliteText();
            return sqlite.ExecuteScalar();
        }

        private string SqliteText()
        {
            var text = CommandText;
            if (CommandType == CommandType.StoredProcedure)
            {
                using var lookup = connection.CreateCommand();
                lookup.CommandText = "SELECT BODY FROM STORED_PROCEDURE WHERE NAME = @Name";
                var name = lookup.CreateParameter();
                name.ParameterName = "Name";
                name.Value = CommandText;
                lookup.Parameters.Add(name);
                text = lookup.ExecuteScalar() as string
                       ?? throw new InvalidOperationException($"Stored procedure '{CommandText}' does not exist.");
            }

            return CacheSql.Rewrite(text, connection.PointersOf);
        }
    }
}
