using System.Data;
using System.Globalization;
using Dapper;

namespace RadioAutomation.Data.Repositories;

/// <summary>Reads and writes TimeSpan columns as "hh:mm:ss" text (SQLite has no time type).</summary>
internal sealed class TimeSpanHandler : SqlMapper.TypeHandler<TimeSpan>
{
    public override void SetValue(IDbDataParameter parameter, TimeSpan value)
    {
        parameter.DbType = DbType.String;
        parameter.Value = value.ToString("c", CultureInfo.InvariantCulture);
    }

    public override TimeSpan Parse(object value) => TimeSpan.Parse((string)value, CultureInfo.InvariantCulture);
}
