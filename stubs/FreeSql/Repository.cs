// Stand-in replacement for the FreeSql ORM written for this project (no registry serves it),
// running real SQL on MariaDB through MySql.Data. This file: repositories and the builder.
using System.Linq.Expressions;

namespace FreeSql;

/// <summary>Builds an IFreeSql over a MySQL/MariaDB connection string.</summary>
public class FreeSqlBuilder
{
    private string? _connectionString;

    public FreeSqlBuilder UseConnectionString(DataType dataType, string connectionString)
    {
        if (dataType != DataType.MySql) throw new NotSupportedException($"Only DataType.MySql is supported, not {dataType}.");
        _connectionString = connectionString;
        return this;
    }

    /// <summary>Connections always come from MySql.Data's own pool; the flag is accepted as is.</summary>
    public FreeSqlBuilder UseAdoConnectionPool(bool value) => this;

    public IFreeSql Build()
    {
        if (string.IsNullOrWhiteSpace(_connectionString))
            throw new ArgumentException("FreeSqlBuilder: a connection string is required (UseConnectionString).");
        return new FreeSqlOrm(new OrmRoot(_connectionString), null);
    }
}

/// <summary>Repository over one entity type; everything runs through Orm.</summary>
public abstract class BaseRepository<TEntity> : IBaseRepository<TEntity> where TEntity : class
{
    protected BaseRepository(IFreeSql fsql) => Orm = fsql ?? throw new ArgumentNullException(nameof(fsql));

    public IFreeSql Orm { get; }
    public ISelect<TEntity> Select => Orm.Select<TEntity>();
    public IUpdate<TEntity> UpdateDiy => Orm.Update<TEntity>();

    /// <summary>Inserts the entity and fills its identity column back.</summary>
    public virtual Task<TEntity> InsertAsync(TEntity entity, CancellationToken cancellationToken = default)
        => ((FreeSqlOrm)Orm).InsertEntityAsync(entity, cancellationToken);

    /// <summary>Inserts the entities in order (all or none), filling identities back.</summary>
    public virtual Task<List<TEntity>> InsertAsync(IEnumerable<TEntity> entitys, CancellationToken cancellationToken = default)
        => ((FreeSqlOrm)Orm).InsertEntitiesAsync(entitys, cancellationToken);

    public virtual Task<int> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default)
        => Orm.Update<TEntity>().SetSource(entity).ExecuteAffrowsAsync(cancellationToken);

    public virtual Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        => Orm.Delete<TEntity>().Where(predicate).ExecuteAffrowsAsync(cancellationToken);
}

/// <summary>The repository that IUnitOfWork.GetRepository hands out.</summary>
internal sealed class DefaultRepository<TEntity>(IFreeSql fsql) : BaseRepository<TEntity>(fsql) where TEntity : class;
