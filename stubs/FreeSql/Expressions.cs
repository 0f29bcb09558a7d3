// Stand-in replacement for the FreeSql ORM written for this project (no registry serves it),
// running real SQL on MariaDB through MySql.Data. This file: C# expression trees to SQL.
// Anything that does not read a lambda parameter is evaluated client side and sent as a parameter.
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using MySql.Data.MySqlClient;

namespace FreeSql;

/// <summary>Parameters of one SQL statement: @{prefix}0, @{prefix}1, ...</summary>
internal sealed class SqlParams(string prefix = "p")
{
    private readonly List<(string Name, object Value)> _items = [];

    public string Add(object? value, Type? mapType = null)
    {
        var name = "@" + prefix + _items.Count;
        _items.Add((name, Values.ToDb(value, mapType)));
        return name;
    }

    /// <summary>These parameters followed by the other's (their prefixes differ).</summary>
    public SqlParams With(SqlParams other)
    {
        var all = new SqlParams(prefix);
        all._items.AddRange(_items);
        all._items.AddRange(other._items);
        return all;
    }

    public void CopyTo(MySqlCommand command)
    {
        foreach (var (name, value) in _items) command.Parameters.AddWithValue(name, value);
    }
}

/// <summary>Translates lambdas whose parameters stand for tables (alias null: bare column names).</summary>
internal sealed class ExprSql
{
    private readonly Dictionary<ParameterExpression, (string? Alias, TableInfo Table)> _scope = [];
    private readonly SqlParams _ps;

    public ExprSql(LambdaExpression lambda, IReadOnlyList<string?> aliases, IReadOnlyList<TableInfo> tables, SqlParams ps)
    {
        for (var i = 0; i < lambda.Parameters.Count; i++) _scope[lambda.Parameters[i]] = (aliases[i], tables[i]);
        _ps = ps;
    }

    public static string Where(LambdaExpression lambda, IReadOnlyList<string?> aliases, IReadOnlyList<TableInfo> tables, SqlParams ps)
        => new ExprSql(lambda, aliases, tables, ps).Predicate(lambda.Body);

    public static string Value(LambdaExpression lambda, IReadOnlyList<string?> aliases, IReadOnlyList<TableInfo> tables, SqlParams ps)
        => new ExprSql(lambda, aliases, tables, ps).Value(lambda.Body);

    public string Predicate(Expression e)
    {
        switch (e.NodeType)
        {
            case ExpressionType.AndAlso when e is BinaryExpression b:
                return $"({Predicate(b.Left)} AND {Predicate(b.Right)})";
            case ExpressionType.OrElse when e is BinaryExpression b:
                return $"({Predicate(b.Left)} OR {Predicate(b.Right)})";
            case ExpressionType.Not when e is UnaryExpression u && u.Type == typeof(bool):
                return $"NOT ({Predicate(u.Operand)})";
            case ExpressionType.Equal or ExpressionType.NotEqual or ExpressionType.LessThan or ExpressionType.LessThanOrEqual
                or ExpressionType.GreaterThan or ExpressionType.GreaterThanOrEqual:
                return Comparison((BinaryExpression)e);
            // Only Contains is recognised here, and only over a client-side collection (see the
            // check below). Any other method call, such as string StartsWith, falls through to the
            // NotSupportedException at the end of Predicate unless it reads no lambda parameter.
            // FreeSql translates many string and date methods to SQL.
            case ExpressionType.Call when e is MethodCallExpression { Method.Name: "Contains" } call:
                return In(call);
        }
        if (!UsesScope(e)) return Equals(Evaluate(e), true) ? "1=1" : "1=0";
        if (StripConvert(e).Type is var t && (t == typeof(bool) || t == typeof(bool?))) return $"{Value(e)} = 1";
        throw new NotSupportedException($"FreeSql stand-in cannot translate the condition {e} to SQL.");
    }

    private string Comparison(BinaryExpression b)
    {
        if (b.NodeType is ExpressionType.Equal or ExpressionType.NotEqual)
        {
            var not = b.NodeType == ExpressionType.NotEqual ? " NOT" : "";
            if (IsNull(b.Right)) return $"{Value(b.Left)} IS{not} NULL";
            if (IsNull(b.Left)) return $"{Value(b.Right)} IS{not} NULL";
        }
        var op = b.NodeType switch
        {
            ExpressionType.Equal => "=", ExpressionType.NotEqual => "<>", ExpressionType.LessThan => "<",
            ExpressionType.LessThanOrEqual => "<=", ExpressionType.GreaterThan => ">", _ => ">=",
        };
        return $"{Value(b.Left)} {op} {Value(b.Right)}";
    }

    private bool IsNull(Expression e) => !UsesScope(e) && Evaluate(e) is null;

    /// <summary>source.Contains(item) for lists, arrays (also as MemoryExtensions.Contains over a span): IN (...).</summary>
    private string In(MethodCallExpression call)
    {
        Expression source, item;
        if (call.Object != null && call.Arguments.Count == 1) (source, item) = (call.Object, call.Arguments[0]);
        else if (call.Object == null && call.Arguments.Count >= 2 && (call.Arguments.Count == 2 || IsNull(call.Arguments[2])))
            (source, item) = (call.Arguments[0], call.Arguments[1]);
        else throw new NotSupportedException($"FreeSql stand-in cannot translate {call} to SQL.");
        source = UnwrapSpan(source);
        // a.Col.Contains("x") on a string column throws in this stub. FreeSql translates it to a
        // LIKE condition.
        if (source.Type == typeof(string) || UsesScope(source))
            throw new NotSupportedException($"FreeSql stand-in cannot translate {call} to SQL (only a client-side collection may hold the values).");
        var column = Value(item);
        var values = ((IEnumerable?)Evaluate(source) ?? Array.Empty<object>()).Cast<object?>().ToList();
        return values.Count == 0 ? "1=0" : $"{column} IN ({string.Join(", ", values.Select(v => _ps.Add(v)))})";
    }

    /// <summary>C# 14 binds array.Contains(x) to MemoryExtensions.Contains(ReadOnlySpan&lt;T&gt;, T): take the array back.</summary>
    private static Expression UnwrapSpan(Expression e)
    {
        if (!e.Type.IsGenericType || (e.Type.GetGenericTypeDefinition() != typeof(ReadOnlySpan<>) && e.Type.GetGenericTypeDefinition() != typeof(Span<>)))
            return e;
        return e switch
        {
            MethodCallExpression { Method.Name: "op_Implicit", Arguments.Count: 1 } m => m.Arguments[0],
            UnaryExpression { NodeType: ExpressionType.Convert } u => u.Operand,
            NewExpression { Arguments.Count: 1 } n => n.Arguments[0],
            _ => throw new NotSupportedException($"FreeSql stand-in cannot read the span {e}."),
        };
    }

    public string Value(Expression e)
    {
        if (!UsesScope(e)) return _ps.Add(Evaluate(e));
        e = StripConvert(e);
        if (e is MemberExpression { Expression: ParameterExpression p } m && _scope.TryGetValue(p, out var table))
        {
            var column = table.Table.Column(m.Member).Quoted;
            return table.Alias is null ? column : $"{table.Alias}.{column}";
        }
        throw new NotSupportedException($"FreeSql stand-in cannot translate {e} to SQL.");
    }

    private static Expression StripConvert(Expression e)
    {
        while (e is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } u) e = u.Operand;
        return e;
    }

    private bool UsesScope(Expression e) => ScopeFinder.Uses(e, _scope.Keys);

    /// <summary>Client-side value of an expression that reads no lambda parameter.</summary>
    public static object? Evaluate(Expression e)
        => Expression.Lambda<Func<object?>>(Expression.Convert(e, typeof(object))).Compile(preferInterpretation: true)();

    private sealed class ScopeFinder(ICollection<ParameterExpression> scope) : ExpressionVisitor
    {
        private bool _found;
        public static bool Uses(Expression e, ICollection<ParameterExpression> scope)
        {
            var finder = new ScopeFinder(scope);
            finder.Visit(e);
            return finder._found;
        }
        protected override Expression VisitParameter(ParameterExpression node)
        {
            _found |= scope.Contains(node);
            return node;
        }
    }
}

/// <summary>
/// Turns a projection lambda into SELECT columns plus a row reader: each column read of a lambda
/// parameter (and g.Key / g.Count() of a grouping) becomes a selected SQL expression; the rest of
/// the lambda runs client side on the row.
/// </summary>
internal sealed class Projection : ExpressionVisitor
{
    private static readonly MethodInfo FromDb = typeof(Values).GetMethod(nameof(Values.FromDb))!;
    private readonly Dictionary<ParameterExpression, (string Alias, TableInfo Table)> _scope = [];
    private readonly ParameterExpression _row = Expression.Parameter(typeof(object?[]), "row");
    private readonly Dictionary<string, int> _index = [];
    private ParameterExpression? _group;
    private string? _groupKey;
    public List<string> Columns { get; } = [];

    /// <summary>Columns and reader for a lambda over tables (aliases given), or over one grouping.</summary>
    public static (List<string> Columns, Func<object?[], TResult> Read) Build<TResult>(
        LambdaExpression selector, IReadOnlyList<string> aliases, IReadOnlyList<TableInfo> tables, string? groupKeySql = null)
    {
        var p = new Projection();
        if (groupKeySql != null) (p._group, p._groupKey) = (selector.Parameters[0], groupKeySql);
        else for (var i = 0; i < selector.Parameters.Count; i++) p._scope[selector.Parameters[i]] = (aliases[i], tables[i]);
        var body = p.Visit(selector.Body);
        var read = Expression.Lambda<Func<object?[], TResult>>(Expression.Convert(body, typeof(TResult)), p._row).Compile();
        return (p.Columns, read);
    }

    private Expression Leaf(string sql, Type type)
    {
        if (!_index.TryGetValue(sql, out var i)) { i = Columns.Count; Columns.Add(sql); _index[sql] = i; }
        return Expression.Convert(Expression.Call(FromDb, Expression.ArrayIndex(_row, Expression.Constant(i)), Expression.Constant(type)), type);
    }

    protected override Expression VisitMember(MemberExpression node)
    {
        if (node.Expression is ParameterExpression p && _scope.TryGetValue(p, out var t))
            return Leaf($"{t.Alias}.{t.Table.Column(node.Member).Quoted}", node.Type);
        if (node.Expression is ParameterExpression g && g == _group && node.Member.Name == "Key")
            return Leaf(_groupKey!, node.Type);
        return base.VisitMember(node);
    }

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        if (node.Object is ParameterExpression g && g == _group && node.Method.Name == "Count")
            return Leaf("COUNT(1)", node.Type);
        return base.VisitMethodCall(node);
    }
}
