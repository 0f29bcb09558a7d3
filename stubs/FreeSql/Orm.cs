// Stand-in replacement for the FreeSql ORM written for this project (no registry serves it),
// running real SQL on MariaDB through MySql.Data. This file: IFreeSql, connections, transactions, unit of work.
using System.Data.Common;
using MySql.Data.MySqlClient;

namespace FreeSql;

/// <summary>One open connection, with its transaction when there is one.</summary>
internal sealed class Session(MySqlConnection connection, MySqlTransaction? transaction)
{
    public MySqlConnection Connection { get; } = connection;
    public MySqlTransaction? Transaction { get; set; } = transaction;
}

/// <summary>What one built IFreeSql owns: the connection string, the mapping and the ambient Transaction(Action).</summary>
internal sealed class OrmRoot(string connectionString)
{
    public string ConnectionString { get; } = connectionString;
    public Mapping Mapping { get; } = new();
    /// <summary>The transaction of Transaction(Action) on this async flow.</summary>
    public AsyncLocal<Session?> Ambient { get; } = new();

    public async Task<MySqlConnection> OpenAsync(bool async, CancellationToken ct)
    {
        var connection = new MySqlConnection(ConnectionString);
        try
        {
            if (async) await connection.OpenAsync(ct); else connection.Open();
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }
}

/// <summary>
/// IFreeSql over one OrmRoot. Unbound, each command takes a pooled connection of its own (or the
/// ambient Transaction(Action) one); bound to a unit of work, every command runs in its transaction.
/// </summary>
internal sealed class FreeSqlOrm(OrmRoot root, UnitOfWork? unit) : IFreeSql
{
    public OrmRoot Root { get; } = root;
    public ICodeFirst CodeFirst => Root.Mapping;
    public TableInfo Table<T>() => Root.Mapping.Get(typeof(T));

    public ISelect<T1> Select<T1>() where T1 : class => new Select<T1>(this);
    public ISelect<T1, T2> Select<T1, T2>() where T1 : class where T2 : class => new Select<T1, T2>(this);
    public IUpdate<T1> Update<T1>() where T1 : class => new Update<T1>(this);
    public IDelete<T1> Delete<T1>() where T1 : class => new Delete<T1>(this);
    public IInsert<T1> Insert<T1>(T1 source) where T1 : class => new Insert<T1>(this, source);
    public IInsertOrUpdate<T1> InsertOrUpdate<T1>() where T1 : class => new InsertOrUpdate<T1>(this);
    public IUnitOfWork CreateUnitOfWork() => new UnitOfWork(Root);

    public void Transaction(Action handler)
    {
        // Already inside a transaction (a unit of work or an outer Transaction): join it.
        if (unit != null || Root.Ambient.Value != null) { handler(); return; }
        using var connection = Root.OpenAsync(false, default).GetAwaiter().GetResult();
        using var transaction = connection.BeginTransaction();
        Root.Ambient.Value = new Session(connection, transaction);
        try
        {
            handler();
            transaction.Commit();
        }
        catch
        {
            try { transaction.Rollback(); } catch (Exception) { /* the handler's exception is the one to report */ }
            throw;
        }
        finally { Root.Ambient.Value = null; }
    }

    /// <summary>
    /// Runs work on this IFreeSql's connection: the unit's or ambient transaction, else a pooled
    /// connection of its own (in a transaction of its own when atomic is set).
    /// </summary>
    public async Task<T> RunAsync<T>(Func<MySqlConnection, MySqlTransaction?, Task<T>> work, bool atomic, bool async, CancellationToken ct)
    {
        var shared = unit?.Begin() ?? Root.Ambient.Value;
        if (shared != null) return await work(shared.Connection, shared.Transaction);
        var connection = await Root.OpenAsync(async, ct);
        try
        {
            if (!atomic) return await work(connection, null);
            using var transaction = connection.BeginTransaction();
            var result = await work(connection, transaction);
            transaction.Commit();
            return result;
        }
        finally
        {
            if (async) await connection.DisposeAsync(); else connection.Dispose();
        }
    }

    public static MySqlCommand Command(MySqlConnection connection, MySqlTransaction? transaction, string sql, SqlParams? ps)
    {
        var command = new MySqlCommand(sql, connection, transaction);
        ps?.CopyTo(command);
        return command;
    }

    public Task<List<T>> QueryAsync<T>(string sql, SqlParams ps, Func<object?[], T> read, bool async, CancellationToken ct)
        => RunAsync(async (connection, transaction) =>
        {
            using var command = Command(connection, transaction, sql, ps);
            using var reader = async ? await command.ExecuteReaderAsync(ct) : command.ExecuteReader();
            var list = new List<T>();
            while (async ? await reader.ReadAsync(ct) : reader.Read())
            {
                var row = new object?[reader.FieldCount];
                reader.GetValues(row!);
                list.Add(read(row));
            }
            return list;
        }, false, async, ct);

    public static async Task<int> NonQueryAsync(MySqlCommand command, bool async, CancellationToken ct)
        => async ? await command.ExecuteNonQueryAsync(ct) : command.ExecuteNonQuery();

    /// <summary>Runs the statements on one connection, atomically when there are several.</summary>
    public Task<int> ExecuteAsync(IReadOnlyList<(string Sql, SqlParams Ps)> statements, bool async, CancellationToken ct)
        => RunAsync(async (connection, transaction) =>
        {
            var total = 0;
            foreach (var (sql, ps) in statements)
            {
                using var command = Command(connection, transaction, sql, ps);
                total += await NonQueryAsync(command, async, ct);
            }
            return total;
        }, statements.Count > 1, async, ct);

    /// <summary>Inserts the entities (identity filled back), atomically when there are several.</summary>
    public Task<int> InsertAsync<T>(IReadOnlyList<T> entities, string verb, bool async, CancellationToken ct) where T : class
        => RunAsync(async (connection, transaction) =>
        {
            var total = 0;
            foreach (var entity in entities) total += await Writes.InsertOneAsync(Table<T>(), entity, verb, connection, transaction, async, ct);
            return total;
        }, entities.Count > 1, async, ct);

    public async Task<TEntity> InsertEntityAsync<TEntity>(TEntity entity, CancellationToken ct) where TEntity : class
    {
        await InsertAsync([entity], "INSERT", true, ct);
        return entity;
    }

    public async Task<List<TEntity>> InsertEntitiesAsync<TEntity>(IEnumerable<TEntity> entities, CancellationToken ct) where TEntity : class
    {
        var list = entities.ToList();
        if (list.Count > 0) await InsertAsync(list, "INSERT", true, ct);
        return list;
    }

    public void Dispose() { }
}

/// <summary>Unit of work: one connection and transaction, begun on first use, rolled back unless committed.</summary>
internal sealed class UnitOfWork : IUnitOfWork
{
    private readonly OrmRoot _root;
    private Session? _session;

    public UnitOfWork(OrmRoot root)
    {
        _root = root;
        Orm = new FreeSqlOrm(root, this);
    }

    public IFreeSql Orm { get; }

    public Session Begin()
    {
        if (_session != null) return _session;
        var connection = _root.OpenAsync(false, default).GetAwaiter().GetResult();
        try { _session = new Session(connection, connection.BeginTransaction()); }
        catch { connection.Dispose(); throw; }
        return _session;
    }

    public DbTransaction GetOrBeginTransaction(bool isCreate = true)
        => (isCreate ? Begin() : _session)?.Transaction!;

    public IBaseRepository<TEntity> GetRepository<TEntity>() where TEntity : class => new DefaultRepository<TEntity>(Orm);

    public void Commit() => End(commit: true, quiet: false);
    /// <summary>Rolls back whatever was not committed; never throws (it may run while an exception unwinds).</summary>
    public void Dispose() => End(commit: false, quiet: true);

    private void End(bool commit, bool quiet)
    {
        var session = _session;
        _session = null;
        if (session == null) return;
        try
        {
            if (commit) session.Transaction?.Commit();
            else session.Transaction?.Rollback();
        }
        catch (Exception) when (quiet) { }
        finally
        {
            session.Transaction?.Dispose();
            session.Connection.Dispose();
        }
    }
}
