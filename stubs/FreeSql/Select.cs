// Stand-in replacement for the FreeSql ORM written for this project (no registry serves it),
// running real SQL on MariaDB through MySql.Data. This file: SELECT builders.
using System.Linq.Expressions;
using System.Text;

namespace FreeSql;

/// <summary>The parts of one SELECT; the first table's alias is a placeholder until the SQL is built (As may change it).</summary>
internal sealed class SelectCore(FreeSqlOrm orm, params TableInfo[] tables)
{
    public const string FirstAlias = "\u0001";
    public FreeSqlOrm Orm { get; } = orm;
    public TableInfo[] Tables { get; } = tables;
    public string[] Aliases { get; } = tables.Length == 1 ? [FirstAlias] : ["a", "b"];
    public SqlParams Ps { get; } = new();
    public string Alias { get; set; } = "a";
    public string? JoinOn { get; set; }
    public List<string> Wheres { get; } = [];
    public List<string> Orders { get; } = [];
    public int? Limit { get; set; }
    public bool Distinct { get; set; }
    public string? Lock { get; set; }

    public string Where(LambdaExpression exp) => ExprSql.Where(exp, Aliases, Tables, Ps);
    public string Value(LambdaExpression exp) => ExprSql.Value(exp, Aliases, Tables, Ps);

    public string Sql(IEnumerable<string> columns, string? groupBy = null, int? limit = null, bool count = false)
    {
        var sql = new StringBuilder("SELECT ");
        if (Distinct && !count) sql.Append("DISTINCT ");
        sql.Append(string.Join(", ", columns)).Append(" FROM ").Append(Tables[0].Quoted).Append(' ').Append(Aliases[0]);
        if (Tables.Length > 1)
            sql.Append(" INNER JOIN ").Append(Tables[1].Quoted).Append(' ').Append(Aliases[1]).Append(" ON ").Append(JoinOn ?? "1=1");
        if (Wheres.Count > 0) sql.Append(" WHERE ").Append(string.Join(" AND ", Wheres));
        if (groupBy != null) sql.Append(" GROUP BY ").Append(groupBy);
        if (!count)
        {
            if (Orders.Count > 0) sql.Append(" ORDER BY ").Append(string.Join(", ", Orders));
            if ((limit ?? Limit) is int n) sql.Append(" LIMIT ").Append(n);
            if (Lock != null) sql.Append(Lock);
        }
        return sql.ToString().Replace(FirstAlias, Alias);
    }

    public Task<List<T>> QueryAsync<T>(LambdaExpression? selector, bool async, CancellationToken ct, int? limit = null, string? groupBy = null)
    {
        if (selector == null)
        {
            var columns = Tables[0].Columns.Select(c => $"{Aliases[0]}.{c.Quoted}");
            return Orm.QueryAsync(Sql(columns, groupBy, limit), Ps, row => (T)Tables[0].Materialize(row, 0), async, ct);
        }
        var (selected, read) = Projection.Build<T>(selector, Aliases, Tables, groupBy);
        return Orm.QueryAsync(Sql(selected, groupBy, limit), Ps, read, async, ct);
    }
}

internal sealed class Select<T1>(FreeSqlOrm orm) : ISelect<T1> where T1 : class
{
    private readonly SelectCore _core = new(orm, orm.Table<T1>());

    public ISelect<T1> Where(Expression<Func<T1, bool>> exp) { _core.Wheres.Add(_core.Where(exp)); return this; }
    public ISelect<T1> Where(string sql) { _core.Wheres.Add($"({sql})"); return this; }
    public ISelect<T1> WhereIf(bool condition, Expression<Func<T1, bool>> exp) => condition ? Where(exp) : this;
    public ISelect<T1> As(string alias = "a") { _core.Alias = alias; return this; }
    public ISelect<T1> OrderBy<TMember>(Expression<Func<T1, TMember>> column) { _core.Orders.Add(_core.Value(column)); return this; }
    public ISelect<T1> OrderByDescending<TMember>(Expression<Func<T1, TMember>> column) { _core.Orders.Add(_core.Value(column) + " DESC"); return this; }
    public ISelect<T1> Limit(int limit) { _core.Limit = limit; return this; }
    public ISelect<T1> Distinct() { _core.Distinct = true; return this; }
    public ISelect<T1> ForUpdate() { _core.Lock = " FOR UPDATE"; return this; }

    public T1 First() => FirstCore(false, default).GetAwaiter().GetResult();
    public Task<T1> FirstAsync(CancellationToken cancellationToken = default) => FirstCore(true, cancellationToken);
    private async Task<T1> FirstCore(bool async, CancellationToken ct) => (await _core.QueryAsync<T1>(null, async, ct, limit: 1)).FirstOrDefault()!;

    public List<T1> ToList() => _core.QueryAsync<T1>(null, false, default).GetAwaiter().GetResult();
    public Task<List<T1>> ToListAsync(CancellationToken cancellationToken = default) => _core.QueryAsync<T1>(null, true, cancellationToken);
    public Task<List<TReturn>> ToListAsync<TReturn>(Expression<Func<T1, TReturn>> select, CancellationToken cancellationToken = default)
        => _core.QueryAsync<TReturn>(select, true, cancellationToken);

    public async Task<long> CountAsync(CancellationToken cancellationToken = default)
    {
        var rows = await _core.Orm.QueryAsync(_core.Sql(["COUNT(1)"], count: true), _core.Ps, row => Convert.ToInt64(row[0]), true, cancellationToken);
        return rows[0];
    }

    public ISelectGrouping<TKey, T1> GroupBy<TKey>(Expression<Func<T1, TKey>> exp) => new Grouping<TKey, T1>(_core, _core.Value(exp));
}

internal sealed class Grouping<TKey, TValue>(SelectCore core, string keySql) : ISelectGrouping<TKey, TValue>
{
    public Task<List<TReturn>> ToListAsync<TReturn>(Expression<Func<ISelectGroupingAggregate<TKey, TValue>, TReturn>> select, CancellationToken cancellationToken = default)
        => core.QueryAsync<TReturn>(select, true, cancellationToken, groupBy: keySql);
}

/// <summary>Two tables, aliases a and b, joined with INNER JOIN.</summary>
internal sealed class Select<T1, T2>(FreeSqlOrm orm) : ISelect<T1, T2> where T1 : class where T2 : class
{
    private readonly SelectCore _core = new(orm, orm.Table<T1>(), orm.Table<T2>());

    public ISelect<T1, T2> InnerJoin(Expression<Func<T1, T2, bool>> exp) { _core.JoinOn = _core.Where(exp); return this; }
    public ISelect<T1, T2> Where(Expression<Func<T1, T2, bool>> exp) { _core.Wheres.Add(_core.Where(exp)); return this; }
    public ISelect<T1, T2> OrderByDescending<TMember>(Expression<Func<T1, T2, TMember>> column) { _core.Orders.Add(_core.Value(column) + " DESC"); return this; }
    public List<TReturn> ToList<TReturn>(Expression<Func<T1, T2, TReturn>> select) => _core.QueryAsync<TReturn>(select, false, default).GetAwaiter().GetResult();
}
