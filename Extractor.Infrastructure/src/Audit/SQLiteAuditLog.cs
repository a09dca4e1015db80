/*
 * Writes audit events into the AuditEvents table of data/logging.sqlite under the content root,
 * the table that AuditQueryHandler reads. The constructor creates the table if it does not exist,
 * so it is present before the first insert. Each Audit call then opens its own connection, stores
 * one event and closes it.
 */
using Cqm.Shared.Audit;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;

namespace Extractor.Infrastructure.Audit;

public class SQLiteAuditLog : IAuditLog
{
    private readonly string _connectionString;

    public SQLiteAuditLog(IHostEnvironment env)
    {
        _connectionString = $"Data Source={env.ContentRootPath}/data/logging.sqlite;";
        InitializeDatabase();
    }

    private void InitializeDatabase()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = new SqliteCommand(
            @"
        CREATE TABLE IF NOT EXISTS AuditEvents (
            Id TEXT PRIMARY KEY,
            TenantId TEXT,
            UserId TEXT,
            EventDateTime TEXT,
            Event TEXT,
            Description TEXT,
            Type TEXT,
            Category TEXT,
            Hash INTEGER,
            SecurityHash TEXT
        )",
            connection);

        command.ExecuteNonQuery();

        connection.Close();
    }

    public Task Audit(IAuditEvent @event)
    {
        // Upper-casing happens before the hash is computed, so SecurityHash covers the Event text
        // as stored, and the query handler's upper-case prefix search finds it.
        @event.Event = @event.Event.ToUpper();

        @event.SecurityHash = @event.CalculateHash();

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        // INSERT OR REPLACE overwrites an existing row with the same Id instead of failing on the
        // primary key.
        using var command = new SqliteCommand(
            @"
        INSERT OR REPLACE INTO AuditEvents
        (Id, TenantId, UserId, EventDateTime, Event, Description, Type, Category, Hash, SecurityHash)
        VALUES
        (@Id, @TenantId, @UserId, @EventDateTime, @Event, @Description, @Type, @Category, @Hash, @SecurityHash)",
            connection);

        command.Parameters.AddWithValue("@Id", @event.Id);
        // Null tenant or user ids are stored as empty strings.
        command.Parameters.AddWithValue("@TenantId", @event.TenantId ?? string.Empty);
        command.Parameters.AddWithValue("@UserId", @event.UserId ?? string.Empty);
        command.Parameters.AddWithValue("@EventDateTime", @event.EventDateTime.ToString("o"));
        command.Parameters.AddWithValue("@Event", @event.Event);
        command.Parameters.AddWithValue("@Description", @event.Description);
        command.Parameters.AddWithValue("@Type", @event.Type.ToString());
        command.Parameters.AddWithValue("@Category", @event.Category.ToString());
        command.Parameters.AddWithValue("@Hash", @event.Hash);
        command.Parameters.AddWithValue("@SecurityHash", @event.SecurityHash);

        command.ExecuteNonQuery();

        connection.Close();

        // The insert has already run synchronously by this point.
        return Task.CompletedTask;
    }
}
