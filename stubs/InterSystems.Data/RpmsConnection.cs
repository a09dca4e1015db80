// Stand-in for the InterSystems Caché/IRIS ADO.NET clients (not served by the package registry):
// a connection to the RPMS database on this machine, kept as a SQLite file. The connection
// string's Server must name this machine; its Namespace chooses the file <Namespace>.sqlite in the
// folder named by the RPMS_DATA environment variable (else "data" under the current directory; a
// rooted Namespace is the file's own path without the extension). Port, User ID and Password are
// taken but not checked. Commands are rewritten from Caché SQL by CacheSql.
using System.Data;
using System.Data.Common;
using System.Net;
using Microsoft.Data.Sqlite;

namespace InterSystems.Data
{
    public abstract class RpmsConnection : DbConnection
    {
        private readonly SqliteConnection sqlite = new();
        private readonly Dictionary<string, IReadOnlyDictionary<string, (string Table, string Column)>> pointers = new(StringComparer.OrdinalIgnoreCase);
        private string server = string.Empty;
        private string nameSpace = string.Empty;

        protected RpmsConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }

        public override string Database => nameSpace;

        public override string DataSource => server;

        public override string ServerVersion => sqlite.ServerVersion;

        public override ConnectionState State => sqlite.State;

        /// <summary>
        /// Opens the namespace's SQLite file; a server other than this machine, or a namespace with
        /// no file, fails as an unreachable server or unknown namespace would.
        /// </summary>
        public override void Open()
        {
            var values = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            server = values.TryGetValue("Server", out var s) ? Convert.ToString(s)!.Trim() : string.Empty;
            nameSpace = values.TryGetValue("Namespace", out var n) ? Convert.ToString(n)!.Trim() : string.Empty;
            if (!IsThisMachine(server))
                throw new InvalidOperationException($"Cannot connect to server '{server}': the RPMS stand-in serves only this machine (localhost).");

            var folder = Environment.GetEnvironmentVariable("RPMS_DATA") ?? Path.Combine(Environment.CurrentDirectory, "data");
            var file = Path.Combine(folder, nameSpace + ".sqlite");
            if (string.IsNullOrEmpty(nameSpace) || !File.Exists(file))
                throw new InvalidOperationException($"Namespace '{nameSpace}' does not exist on server '{server}' (no file {file}).");

            sqlite.ConnectionString = new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWrite }.ToString();
            sqlite.Open();
            // Caché string functions SQLite has not got.
            sqlite.CreateFunction("LEFT", (string text, int length) => text?.Substring(0, Math.Clamp(length, 0, text.Length)));
            sqlite.CreateFunction("RIGHT", (string text, int length) => text?.Substring(text.Length - Math.Clamp(length, 0, text.Length)));
        }

        public override void Close() => sqlite.Close();

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => sqlite.BeginTransaction(isolationLevel);

        protected override DbCommand CreateDbCommand() => new RpmsCommand(this, sqlite.CreateCommand());

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                sqlite.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The pointer fields of a table (column to the table and column it points at), read from
        /// the table's REFERENCES clauses.
        /// </summary>
        internal IReadOnlyDictionary<string, (string Table, string Column)> PointersOf(string table)
        {
            if (pointers.TryGetValue(table, out var found))
                return found;
            var map = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
            using (var command = sqlite.CreateCommand())
            {
                command.CommandText = "SELECT \"from\", \"table\", \"to\" FROM pragma_foreign_key_list($table)";
                command.Parameters.AddWithValue("$table", table);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    map[reader.GetString(0)] = (reader.GetString(1), reader.IsDBNull(2) ? "IEN" : reader.GetString(2));
            }
            return pointers[table] = map;
        }

        private static bool IsThisMachine(string host)
        {
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                   || (IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address));
        }
    }
}

namespace InterSystems.Data.CacheClient
{
    /// <summary>Caché client connection, handing on to the RPMS SQLite file (see RpmsConnection).</summary>
    public class CacheADOConnection : InterSystems.Data.RpmsConnection
    {
        public CacheADOConnection(string connectionString) : base(connectionString)
        {
        }
    }
}

namespace InterSystems.Data.IRISClient
{
    /// <summary>IRIS client connection, handing on to the RPMS SQLite file (see RpmsConnection).</summary>
    public class IRISADOConnection : InterSystems.Data.RpmsConnection
    {
        public IRISADOConnection(string connectionString) : base(connectionString)
        {
        }
    }
}
