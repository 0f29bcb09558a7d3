// Stand-in replacement for the FreeSql ORM written for this project (no registry serves it),
// running real SQL on MariaDB through MySql.Data. This file: UPDATE, DELETE and INSERT builders.
using System.Linq.Expressions;
using MySql.Data.MySqlClient;

namespace FreeSql;

internal static class Writes
{
    /// <summary>Members named by x => x.Col, x => (object)x.Col or x => new { x.A, x.B }.</summary>
    public static List<ColumnInfo> Columns(TableInfo table, LambdaExpression exp)
    {
        var body = exp.Body;
        while (body is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } u) body = u.Operand;
        IEnumerable<Expression> members = body is NewExpression n ? n.Arguments : [body];
        return members.Select(m => m is MemberExpression { Expression: ParameterExpression } me
            ? table.Column(me.Member)
            : throw new NotSupportedException($"FreeSql stand-in: {m} does not name a column.")).ToList();
    }

    /// <summary>
    /// INSERT of one entity. ServerTime columns get the current time; an identity column left at
    /// its default is omitted and filled back from LAST_INSERT_ID.
    /// </summary>
    public static async Task<int> InsertOneAsync(TableInfo table, object entity, string verb,
        MySqlConnection connection, MySqlTransaction? transaction, bool async, CancellationToken ct)
    {
        // ServerTime columns are filled from the application's clock and written back into the
        // entity before the INSERT. FreeSql instead puts the database server's time function into
        // the SQL for such columns.
        foreach (var c in table.Columns.Where(c => c.ServerTime != DateTimeKind.Unspecified
            && (Nullable.GetUnderlyingType(c.Property.PropertyType) ?? c.Property.PropertyType) == typeof(DateTime)))
        {
            // Whole seconds, so the entity holds what a DATETIME column stores.
            var now = c.ServerTime == DateTimeKind.Utc ? DateTime.UtcNow : DateTime.Now;
            c.Property.SetValue(entity, now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)));
        }
        var identity = table.Identity;
        var fillIdentity = identity != null && IsDefault(identity.Property.GetValue(entity));
        var columns = table.Columns.Where(c => !(fillIdentity && c == identity)).ToList();
        var ps = new SqlParams();
        var values = columns.Select(c => ps.Add(c.GetDbValue(entity))).ToList();
        var sql = $"{verb} INTO {table.Quoted} ({string.Join(", ", columns.Select(c => c.Quoted))}) VALUES ({string.Join(", ", values)})";
        using var command = FreeSqlOrm.Command(connection, transaction, sql, ps);
        var affected = await FreeSqlOrm.NonQueryAsync(command, async, ct);
        if (fillIdentity && affected > 0)
            identity!.Property.SetValue(entity, Values.FromDb(command.LastInsertedId, identity.Property.PropertyType));
        return affected;
    }

    private static bool IsDefault(object? value)
        => value is null || (value.GetType().IsValueType && value.Equals(Activator.CreateInstance(value.GetType())));
}

internal sealed class Update<T1>(FreeSqlOrm orm) : IUpdate<T1> where T1 : class
{
    private readonly TableInfo _table = orm.Table<T1>();
    private readonly SqlParams _ps = new();
    private readonly List<string> _sets = [];
    private readonly List<string> _wheres = [];
    private readonly List<T1> _sources = [];
    private List<ColumnInfo>? _keys;
    private List<ColumnInfo>? _only;

    public IUpdate<T1> Set<TMember>(Expression<Func<T1, TMember>> column, TMember value)
    {
        var c = Writes.Columns(_table, column).Single();
        _sets.Add($"{c.Quoted} = {_ps.Add(value, c.MapType)}");
        return this;
    }

    public IUpdate<T1> Where(Expression<Func<T1, bool>> exp)
    {
        _wheres.Add(ExprSql.Where(exp, [null], [_table], _ps));
        return this;
    }

    public IUpdate<T1> SetSource(T1 source) { _sources.Add(source); return this; }

    public IUpdate<T1> SetSource(IEnumerable<T1> source, Expression<Func<T1, object>>? tempPrimarys = null)
    {
        _sources.AddRange(source);
        if (tempPrimarys != null) _keys = Writes.Columns(_table, tempPrimarys);
        return this;
    }

    public IUpdate<T1> UpdateColumns(Expression<Func<T1, object>> columns) { _only = Writes.Columns(_table, columns); return this; }

    public int ExecuteAffrows() => ExecuteCore(false, default).GetAwaiter().GetResult();
    public Task<int> ExecuteAffrowsAsync(CancellationToken cancellationToken = default) => ExecuteCore(true, cancellationToken);

    private Task<int> ExecuteCore(bool async, CancellationToken ct)
    {
        var statements = new List<(string, SqlParams)>();
        if (_sources.Count == 0)
        {
            // Like FreeSql, an update without SET or WHERE changes nothing rather than every row.
            if (_sets.Count == 0 || _wheres.Count == 0) return Task.FromResult(0);
            statements.Add(($"UPDATE {_table.Quoted} SET {string.Join(", ", _sets)} WHERE {string.Join(" AND ", _wheres)}", _ps));
        }
        else
        {
            var keys = _keys ?? _table.Primary.ToList();
            if (keys.Count == 0) throw new InvalidOperationException($"FreeSql stand-in: {_table.Type.Name} has no primary key for SetSource.");
            var columns = _only ?? _table.Columns.Where(c => !c.IsPrimary && !c.IsIdentity && !keys.Contains(c)).ToList();
            foreach (var source in _sources)
            {
                // Each statement carries the shared SET/WHERE parameters (@p..) and its own (@s..).
                var own = new SqlParams("s");
                var sets = columns.Select(c => $"{c.Quoted} = {own.Add(c.GetDbValue(source))}").Concat(_sets);
                var where = keys.Select(c => $"{c.Quoted} = {own.Add(c.GetDbValue(source))}").Concat(_wheres);
                statements.Add(($"UPDATE {_table.Quoted} SET {string.Join(", ", sets)} WHERE {string.Join(" AND ", where)}", _ps.With(own)));
            }
        }
        return orm.ExecuteAsync(statements, async, ct);
    }
}

internal sealed class Delete<T1>(FreeSqlOrm orm) : IDelete<T1> where T1 : class
{
    private readonly TableInfo _table = orm.Table<T1>();
    private readonly SqlParams _ps = new();
    private readonly List<string> _wheres = [];

    public IDelete<T1> Where(Expression<Func<T1, bool>> exp)
    {
        _wheres.Add(ExprSql.Where(exp, [null], [_table], _ps));
        return this;
    }

    public int ExecuteAffrows() => ExecuteCore(false, default).GetAwaiter().GetResult();
    public Task<int> ExecuteAffrowsAsync(CancellationToken cancellationToken = default) => ExecuteCore(true, cancellationToken);

    // Like FreeSql, a delete without WHERE deletes nothing rather than every row.
    private Task<int> ExecuteCore(bool async, CancellationToken ct) => _wheres.Count == 0 ? Task.FromResult(0)
        : orm.ExecuteAsync([($"DELETE FROM {_table.Quoted} WHERE {string.Join(" AND ", _wheres)}", _ps)], async, ct);
}

internal sealed class Insert<T1>(FreeSqlOrm orm, T1 source) : IInsert<T1> where T1 : class
{
    public int ExecuteAffrows() => orm.InsertAsync([source], "INSERT", false, default).GetAwaiter().GetResult();
}

internal sealed class InsertOrUpdate<T1>(FreeSqlOrm orm) : IInsertOrUpdate<T1> where T1 : class
{
    private readonly List<T1> _sources = [];

    public IInsertOrUpdate<T1> SetSource(T1 source) { _sources.Add(source); return this; }
    /// <summary>
    /// This call changes nothing here, because ExecuteAffrowsAsync always issues INSERT IGNORE and
    /// so never updates an existing row. In FreeSql, leaving this call out makes an existing row be
    /// updated from the source.
    /// </summary>
    public IInsertOrUpdate<T1> IfExistsDoNothing() => this;

    public Task<int> ExecuteAffrowsAsync(CancellationToken cancellationToken = default)
        => orm.InsertAsync(_sources, "INSERT IGNORE", true, cancellationToken);
}
