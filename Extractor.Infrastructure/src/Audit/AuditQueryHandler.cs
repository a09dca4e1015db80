/*
 * Answers an AuditQuery by building one SQLite SELECT over the AuditEvents table in the
 * logging.sqlite file that SQLiteAuditLog writes. Each filter the request sets adds a
 * parameterised condition. The filtered SQL and its parameters are saved before sorting and paging
 * are appended, so a second COUNT query over the same filters gives the total across all pages.
 * The rows of the page are mapped back into AuditEvent objects and returned with that total, Take
 * and Skip.
 */
using System.Text;
using Cqm.Shared.Audit;
using Cqm.Shared.Models;
using Dapper;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;

namespace Extractor.Infrastructure.Audit;

public class AuditQueryHandler : IRequestHandler<AuditQuery, QueryResult<AuditEvent>>
{
    private readonly string _connectionString;

    public AuditQueryHandler(IWebHostEnvironment env)
    {
        // Builds the same path as SQLiteAuditLog, so reads see the table it creates and fills.
        _connectionString = $"Data Source={env.ContentRootPath}/data/logging.sqlite;";
    }

    public async Task<QueryResult<AuditEvent>> Handle(AuditQuery request, CancellationToken cancellationToken)
    {
        using var connection = new SqliteConnection(_connectionString);

        connection.Open();

        // WHERE 1=1 lets each optional filter below be appended as " AND ..." without tracking
        // whether it is the first.
        var query = new StringBuilder("SELECT * FROM AuditEvents WHERE 1=1");
        var parameters = new List<SqliteParameter>();

        if (!string.IsNullOrEmpty(request.TenantId))
        {
            query.Append(" AND TenantId = @TenantId");
            parameters.Add(new SqliteParameter("@TenantId", request.TenantId));
        }

        if (request.Category is not null)
        {
            query.Append(" AND Category = @Category");
            parameters.Add(new SqliteParameter("@Category", request.Category.Value.ToString()));
        }

        if (request.Type is not null)
        {
            query.Append(" AND Type = @Type");
            parameters.Add(new SqliteParameter("@Type", request.Type.Value.ToString()));
        }

        if (!string.IsNullOrEmpty(request.Event))
        {
            query.Append(" AND Event LIKE @Event");
            // Upper-casing matches the form SQLiteAuditLog.Audit stores Event in, and the trailing
            // % makes this a prefix match: "log" is sent as "LOG%" and matches LOGIN and LOGOUT.
            parameters.Add(new SqliteParameter("@Event", $"{request.Event.ToUpper()}%"));
        }

        if (!string.IsNullOrEmpty(request.UserName))
        {
            query.Append(" AND UserId LIKE @UserName");
            // Prefix match on UserId: a UserName of "ann" is sent as "ANN%".
            parameters.Add(new SqliteParameter("@UserName", $"{request.UserName.ToUpper()}%"));
        }

        if (request.FromDateTime is not null)
        {
            query.Append(" AND EventDateTime >= @FromDateTime");
            // The round-trip "o" format is the layout SQLiteAuditLog writes EventDateTime in, so
            // the TEXT column is compared with a string of the same shape.
            parameters.Add(new SqliteParameter("@FromDateTime", request.FromDateTime.Value.ToString("o")));
        }

        if (request.ToDateTime is not null)
        {
            query.Append(" AND EventDateTime <= @ToDateTime");
            // The bound is moved one day later, so a ToDateTime of midnight admits events up to
            // and including midnight of the following day.
            parameters.Add(new SqliteParameter("@ToDateTime", request.ToDateTime.Value.AddDays(1).ToString("o")));
        }

        // Captured before ORDER BY and LIMIT are added and before @Take and @Skip join the list,
        // so the count query carries only the filters.
        var filter = query.ToString();
        var filterParameters = parameters.ToArray();

        // A missing or unrecognised sort falls back to newest first.
        if (request.SortBy is not null)
        {
            switch (request.SortBy)
            {
                case AuditQuerySort.TimeDescending:
                    query.Append(" ORDER BY EventDateTime DESC");
                    break;
                case AuditQuerySort.TimeAscending:
                    query.Append(" ORDER BY EventDateTime ASC");
                    break;
                case AuditQuerySort.Category:
                    query.Append(" ORDER BY Category ASC");
                    break;
                case AuditQuerySort.Type:
                    query.Append(" ORDER BY Type ASC");
                    break;
                case AuditQuerySort.Event:
                    query.Append(" ORDER BY Event ASC");
                    break;
                default:
                    query.Append(" ORDER BY EventDateTime DESC");
                    break;
            }
        }
        else
        {
            query.Append(" ORDER BY EventDateTime DESC");
        }

        // Take is the page size and Skip the rows before it: Take 20 and Skip 40 return rows 41 to
        // 60 of the sorted result.
        query.Append(" LIMIT @Take OFFSET @Skip");
        parameters.Add(new SqliteParameter("@Take", request.Take));
        parameters.Add(new SqliteParameter("@Skip", request.Skip));

        using var command = new SqliteCommand(query.ToString(), connection);
        command.Parameters.AddRange(parameters.ToArray());

        using var reader = await command.ExecuteReaderAsync(cancellationToken);

        var auditEvents = new List<AuditEvent>();

        // Enum.Parse and long.Parse throw if a stored Type, Category or Hash value is not a member
        // name or a number.
        while (reader.Read())
        {
            auditEvents.Add(new AuditEvent
            {
                Id = reader["Id"].ToString()!,
                TenantId = reader["TenantId"].ToString()!,
                UserId = reader["UserId"].ToString()!,
                EventDateTime = DateTimeOffset.Parse(reader["EventDateTime"].ToString()!),
                Event = reader["Event"].ToString()!,
                Description = reader["Description"].ToString()!,
                Type = Enum.Parse<AuditType>(reader["Type"].ToString()!),
                Category = Enum.Parse<AuditEventCategory>(reader["Category"].ToString()!),
                Hash = long.Parse(reader["Hash"].ToString()!),
                SecurityHash = reader["SecurityHash"].ToString()!
            });
        }

        // The total counts the rows that pass the same filters, so the page count fits the search.
        using var countCommand = new SqliteCommand($"SELECT COUNT(*) FROM ({filter})", connection);
        // The count command gets new parameter objects with the same names and values rather than
        // the ones already attached to the page command.
        countCommand.Parameters.AddRange(filterParameters.Select(p => new SqliteParameter(p.ParameterName, p.Value)).ToArray());
        var total = Convert.ToInt32(await countCommand.ExecuteScalarAsync(cancellationToken));

        connection.Close();

        return QueryResult<AuditEvent>.Result(auditEvents, total, request.Take, request.Skip);
    }
}
