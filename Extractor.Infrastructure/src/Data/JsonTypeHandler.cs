using System.Data;
using System.Text.Json;
using Dapper;

namespace Extractor.Infrastructure.Data;

/// <summary>
/// Lets Dapper write a value into a BLOB column as UTF-8 JSON and read it back; used for
/// Tenant.Server, Tenant.Institution and Settings.ExtractionSchedule.
/// </summary>
public class JsonTypeHandler<T> : SqlMapper.TypeHandler<T>
{
    public override void SetValue(IDbDataParameter parameter, T? value)
    {
        parameter.Value = JsonSerializer.SerializeToUtf8Bytes(value);
    }

    public override T? Parse(object value)
    {
        return value is byte[] bytes ? JsonSerializer.Deserialize<T>(bytes) : JsonSerializer.Deserialize<T>((string)value);
    }
}
