// Stand-in replacement for the FreeSql ORM written for this project (no registry serves it),
// running real SQL on MariaDB through MySql.Data. This file: the public API that the project calls.
// Signatures are nullable-oblivious, like the original package, so callers see the same warnings.
#nullable disable
using System.Data.Common;
using System.Linq.Expressions;
using FreeSql;

/// <summary>One database: query, write and transaction entry points (global namespace, as callers expect).</summary>
public interface IFreeSql : IDisposable
{
    ISelect<T1> Select<T1>() where T1 : class;
    ISelect<T1, T2> Select<T1, T2>() where T1 : class where T2 : class;
    IUpdate<T1> Update<T1>() where T1 : class;
    IDelete<T1> Delete<T1>() where T1 : class;
    IInsert<T1> Insert<T1>(T1 source) where T1 : class;
    IInsertOrUpdate<T1> InsertOrUpdate<T1>() where T1 : class;
    /// <summary>Runs the handler in one transaction: commit at the end, rollback when it throws.</summary>
    void Transaction(Action handler);
    /// <summary>A unit of work with its own connection and transaction (begun on first use).</summary>
    IUnitOfWork CreateUnitOfWork();
    ICodeFirst CodeFirst { get; }
}

namespace FreeSql
{
    public enum DataType { MySql = 0 }

    public interface ICodeFirst
    {
        ICodeFirst ConfigEntity<T>(Action<TableFluent<T>> entity);
    }

    public sealed class TableFluent<T>
    {
        internal string TableName;
        /// <summary>Table name, may be schema-qualified ("wxxd.User").</summary>
        public TableFluent<T> Name(string name) { TableName = name; return this; }
    }

    public interface ISelect<T1> where T1 : class
    {
        ISelect<T1> Where(Expression<Func<T1, bool>> exp);
        /// <summary>Raw SQL condition; may name the alias set with As.</summary>
        ISelect<T1> Where(string sql);
        ISelect<T1> WhereIf(bool condition, Expression<Func<T1, bool>> exp);
        ISelect<T1> As(string alias = "a");
        ISelect<T1> OrderBy<TMember>(Expression<Func<T1, TMember>> column);
        ISelect<T1> OrderByDescending<TMember>(Expression<Func<T1, TMember>> column);
        ISelect<T1> Limit(int limit);
        ISelect<T1> Distinct();
        ISelect<T1> ForUpdate();
        T1 First();
        Task<T1> FirstAsync(CancellationToken cancellationToken = default);
        List<T1> ToList();
        Task<List<T1>> ToListAsync(CancellationToken cancellationToken = default);
        Task<List<TReturn>> ToListAsync<TReturn>(Expression<Func<T1, TReturn>> select, CancellationToken cancellationToken = default);
        Task<long> CountAsync(CancellationToken cancellationToken = default);
        ISelectGrouping<TKey, T1> GroupBy<TKey>(Expression<Func<T1, TKey>> exp);
    }

    public interface ISelect<T1, T2> where T1 : class where T2 : class
    {
        ISelect<T1, T2> InnerJoin(Expression<Func<T1, T2, bool>> exp);
        ISelect<T1, T2> Where(Expression<Func<T1, T2, bool>> exp);
        ISelect<T1, T2> OrderByDescending<TMember>(Expression<Func<T1, T2, TMember>> column);
        List<TReturn> ToList<TReturn>(Expression<Func<T1, T2, TReturn>> select);
    }

    public interface ISelectGrouping<TKey, TValue>
    {
        Task<List<TReturn>> ToListAsync<TReturn>(Expression<Func<ISelectGroupingAggregate<TKey, TValue>, TReturn>> select, CancellationToken cancellationToken = default);
    }

    /// <summary>What a GroupBy projection may read: the key and the row count (translated to SQL).</summary>
    public interface ISelectGroupingAggregate<TKey, TValue>
    {
        TKey Key { get; }
        int Count();
    }

    public interface IUpdate<T1> where T1 : class
    {
        IUpdate<T1> Set<TMember>(Expression<Func<T1, TMember>> column, TMember value);
        IUpdate<T1> Where(Expression<Func<T1, bool>> exp);
        /// <summary>Updates every non-key column of the entity, matched by its primary key.</summary>
        IUpdate<T1> SetSource(T1 source);
        /// <summary>Updates each entity matched by the given key columns (default: the primary key).</summary>
        IUpdate<T1> SetSource(IEnumerable<T1> source, Expression<Func<T1, object>> tempPrimarys = null);
        /// <summary>Limits SetSource to these columns (a => new { a.Col1, a.Col2 } or a => a.Col).</summary>
        IUpdate<T1> UpdateColumns(Expression<Func<T1, object>> columns);
        int ExecuteAffrows();
        Task<int> ExecuteAffrowsAsync(CancellationToken cancellationToken = default);
    }

    public interface IDelete<T1> where T1 : class
    {
        IDelete<T1> Where(Expression<Func<T1, bool>> exp);
        int ExecuteAffrows();
        Task<int> ExecuteAffrowsAsync(CancellationToken cancellationToken = default);
    }

    public interface IInsert<T1> where T1 : class
    {
        int ExecuteAffrows();
    }

    public interface IInsertOrUpdate<T1> where T1 : class
    {
        IInsertOrUpdate<T1> SetSource(T1 source);
        /// <summary>A row whose key already exists is left as it is (INSERT IGNORE, the only form run).</summary>
        IInsertOrUpdate<T1> IfExistsDoNothing();
        Task<int> ExecuteAffrowsAsync(CancellationToken cancellationToken = default);
    }

    public interface IUnitOfWork : IDisposable
    {
        /// <summary>The unit's transaction, begun now if it has not been (and isCreate is true).</summary>
        DbTransaction GetOrBeginTransaction(bool isCreate = true);
        /// <summary>An IFreeSql whose every command runs in this unit's transaction.</summary>
        IFreeSql Orm { get; }
        void Commit();
        IBaseRepository<TEntity> GetRepository<TEntity>() where TEntity : class;
    }

    public interface IBaseRepository<TEntity> where TEntity : class
    {
        IFreeSql Orm { get; }
        ISelect<TEntity> Select { get; }
        IUpdate<TEntity> UpdateDiy { get; }
        Task<TEntity> InsertAsync(TEntity entity, CancellationToken cancellationToken = default);
        Task<List<TEntity>> InsertAsync(IEnumerable<TEntity> entitys, CancellationToken cancellationToken = default);
        Task<int> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default);
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
    }
}
