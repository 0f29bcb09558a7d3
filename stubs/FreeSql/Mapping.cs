// Stand-in replacement for the FreeSql ORM written for this project (no registry serves it),
// running real SQL on MariaDB through MySql.Data. This file: entity-to-table mapping and value conversion.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using FreeSql.DataAnnotations;

namespace FreeSql;

internal sealed class ColumnInfo
{
    public required PropertyInfo Property { get; init; }
    public required string Name { get; init; }
    public string Quoted => Sql.Quote(Name);
    public bool IsPrimary { get; init; }
    public bool IsIdentity { get; init; }
    public DateTimeKind ServerTime { get; init; }
    public Type? MapType { get; init; }

    /// <summary>The property's value as it goes to SQL (enums as their MapType or integer).</summary>
    public object? GetDbValue(object entity) => Values.ToDb(Property.GetValue(entity), MapType);

    public void SetFromDb(object entity, object? dbValue) => Property.SetValue(entity, Values.FromDb(dbValue, Property.PropertyType));
}

internal sealed class TableInfo
{
    public required Type Type { get; init; }
    /// <summary>Quoted, possibly schema-qualified name: `schema`.`table`.</summary>
    public required string Quoted { get; init; }
    public required IReadOnlyList<ColumnInfo> Columns { get; init; }
    public IReadOnlyList<ColumnInfo> Primary => Columns.Where(c => c.IsPrimary).ToList();
    public ColumnInfo? Identity => Columns.FirstOrDefault(c => c.IsIdentity);

    public ColumnInfo Column(MemberInfo member) =>
        Columns.FirstOrDefault(c => c.Property.Name == member.Name)
        ?? throw new NotSupportedException($"{Type.Name}.{member.Name} is not a mapped column.");

    /// <summary>Creates an entity from row[offset .. offset + Columns.Count).</summary>
    public object Materialize(object?[] row, int offset)
    {
        var entity = Activator.CreateInstance(Type)!;
        for (var i = 0; i < Columns.Count; i++) Columns[i].SetFromDb(entity, row[offset + i]);
        return entity;
    }
}

/// <summary>Per-IFreeSql mapping cache; CodeFirst.ConfigEntity overrides table names.</summary>
internal sealed class Mapping : ICodeFirst
{
    private readonly ConcurrentDictionary<Type, string> _names = new();
    private readonly ConcurrentDictionary<Type, TableInfo> _tables = new();

    public ICodeFirst ConfigEntity<T>(Action<TableFluent<T>> entity)
    {
        var fluent = new TableFluent<T>();
        entity(fluent);
        if (!string.IsNullOrWhiteSpace(fluent.TableName))
        {
            _names[typeof(T)] = fluent.TableName;
            _tables.TryRemove(typeof(T), out _);
        }
        return this;
    }

    public TableInfo Get(Type type) => _tables.GetOrAdd(type, Build);

    private TableInfo Build(Type type)
    {
        var name = _names.TryGetValue(type, out var configured) ? configured
            : type.GetCustomAttribute<TableAttribute>()?.Name is { Length: > 0 } attr ? attr : type.Name;
        var columns = new List<ColumnInfo>();
        foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (p.GetIndexParameters().Length > 0 || p.GetGetMethod() == null || p.GetSetMethod() == null) continue;
            var col = p.GetCustomAttribute<ColumnAttribute>();
            columns.Add(new ColumnInfo
            {
                Property = p,
                Name = string.IsNullOrWhiteSpace(col?.Name) ? p.Name : col.Name,
                IsPrimary = col?.IsPrimary ?? false,
                IsIdentity = col?.IsIdentity ?? false,
                ServerTime = col?.ServerTime ?? DateTimeKind.Unspecified,
                MapType = col?.MapType,
            });
        }
        return new TableInfo { Type = type, Quoted = Sql.QuoteTable(name), Columns = columns };
    }
}

internal static class Sql
{
    public static string Quote(string name) => "`" + name.Replace("`", "``") + "`";
    public static string QuoteTable(string name) => string.Join(".", name.Split('.').Select(Quote));
}

/// <summary>Conversions between CLR property values and what MySql.Data sends and returns.</summary>
internal static class Values
{
    public static object ToDb(object? value, Type? mapType = null)
    {
        if (value is null) return DBNull.Value;
        if (value is Enum)
            return Convert.ChangeType(value, mapType ?? Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
        if (mapType != null && mapType != value.GetType())
            return Convert.ChangeType(value, mapType, CultureInfo.InvariantCulture);
        return value;
    }

    public static object? FromDb(object? value, Type target)
    {
        var type = Nullable.GetUnderlyingType(target) ?? target;
        if (value is null || value is DBNull)
            return target.IsValueType && Nullable.GetUnderlyingType(target) == null ? Activator.CreateInstance(target) : null;
        if (type.IsInstanceOfType(value)) return value;
        if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
        if (type == typeof(bool)) return value is string b ? b is "1" or "true" or "True" : Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
        if (type == typeof(string)) return value is byte[] bytes ? System.Text.Encoding.UTF8.GetString(bytes) : Convert.ToString(value, CultureInfo.InvariantCulture);
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
}
