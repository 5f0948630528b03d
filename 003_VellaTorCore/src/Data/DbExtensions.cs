using System.Data;
using System.Data.Common;
using System.Globalization;

namespace VellaTor.Core.Data;

/// <summary>
/// Backend-neutral helpers for commands and readers, so the same <c>@name</c> SQL runs on SQLite
/// and PostgreSQL. SQLite stores booleans and small integers as 64-bit INTEGER, and the PostgreSQL
/// schema maps those columns to BIGINT; these helpers keep both sides reading and writing the same
/// shapes.
/// </summary>
public static class DbExtensions
{
    /// <summary>Adds a parameter without a value; the caller sets <see cref="DbParameter.Value"/> before each execution.</summary>
    public static DbParameter AddParam(this DbCommand command, string name)
    {
        ArgumentNullException.ThrowIfNull(command);
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = DBNull.Value;
        command.Parameters.Add(parameter);
        return parameter;
    }

    /// <summary>A command on <paramref name="connection"/> inside <paramref name="transaction"/> (none when
    /// null), with each value added through <see cref="AddParam(DbCommand, string, object?)"/>.</summary>
    public static DbCommand Command(this DbConnection connection, DbTransaction? transaction, string sql,
        params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.AddParam(name, value);
        return command;
    }

    /// <summary>Adds a parameter; null becomes SQL NULL and a boolean becomes 1 or 0.</summary>
    public static DbParameter AddParam(this DbCommand command, string name, object? value)
    {
        var parameter = command.AddParam(name);
        parameter.Value = Normalize(value);
        return parameter;
    }

    /// <summary>Adds a parameter with an explicit database type.</summary>
    public static DbParameter AddParam(this DbCommand command, string name, object? value, DbType type)
    {
        var parameter = command.AddParam(name, value);
        parameter.DbType = type;
        return parameter;
    }

    /// <summary>
    /// Reads a 64-bit integer whatever the provider returned for the column (SQLite INTEGER,
    /// PostgreSQL int2/int4/int8/numeric/boolean, or digits stored as text).
    /// </summary>
    public static long GetI64(this DbDataReader reader, int ordinal)
    {
        ArgumentNullException.ThrowIfNull(reader);
        return ToInt64(reader.GetValue(ordinal), reader.GetName(ordinal));
    }

    /// <summary>Reads a 32-bit integer; a value outside the int range throws <see cref="OverflowException"/>.</summary>
    public static int GetI32(this DbDataReader reader, int ordinal) =>
        checked((int)reader.GetI64(ordinal));

    private static object Normalize(object? value) => value switch
    {
        null => DBNull.Value,
        bool flag => flag ? 1L : 0L,
        _ => value,
    };

    private static long ToInt64(object value, string column) => value switch
    {
        long number => number,
        int number => number,
        short number => number,
        byte number => number,
        sbyte number => number,
        ushort number => number,
        uint number => number,
        ulong number => checked((long)number),
        bool flag => flag ? 1L : 0L,
        decimal number => decimal.ToInt64(number),
        double number => checked((long)number),
        float number => checked((long)number),
        string text when long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
        DBNull => throw new InvalidCastException($"Column '{column}' is NULL; check IsDBNull before reading it."),
        _ => throw new InvalidCastException($"Column '{column}' holds {value.GetType().Name}, not an integer."),
    };
}
