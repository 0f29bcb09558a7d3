// Stand-in replacement for the FreeSql ORM written for this project (no registry serves it),
// running real SQL on MariaDB through MySql.Data. This file: the mapping attributes.
namespace FreeSql.DataAnnotations;

/// <summary>Maps a class to a table; Name may be schema-qualified ("schema.table").</summary>
[AttributeUsage(AttributeTargets.Class)]
public class TableAttribute : Attribute
{
    public string? Name { get; set; }
    /// <summary>Accepted for compatibility; this replacement never changes the schema.</summary>
    public bool DisableSyncStructure { get; set; }
}

/// <summary>Maps a property to a column.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class ColumnAttribute : Attribute
{
    public string? Name { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsIdentity { get; set; }
    /// <summary>Schema hints only (DbType, StringLength, IsNullable): the schema is created elsewhere.</summary>
    public string? DbType { get; set; }
    public int StringLength { get; set; }
    public bool IsNullable { get; set; }
    /// <summary>On insert, a default DateTime value is replaced by the current time of this kind.</summary>
    public DateTimeKind ServerTime { get; set; }
    /// <summary>The CLR type the value is stored as (for example an enum stored as Int32).</summary>
    public Type? MapType { get; set; }
}
