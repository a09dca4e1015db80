using System.Data;
using Dapper;
using Newtonsoft.Json;

namespace Extractor.Infrastructure.Data;

/// <summary>
/// Lets Dapper read a JSON text column that the RPMS SQL builds (JSON_OBJECT, JSON_ARRAYAGG);
/// used for the code lists, the providers and the newborn and EKG finding lists.
/// </summary>
public class JsonTextTypeHandler<T> : SqlMapper.TypeHandler<T>
{
    public override void SetValue(IDbDataParameter parameter, T? value)
    {
        parameter.Value = JsonConvert.SerializeObject(value);
    }

    public override T? Parse(object value)
    {
        return JsonConvert.DeserializeObject<T>((string)value);
    }
}
