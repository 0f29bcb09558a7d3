/*
 * Base repository that maps its entity to the table wxxd.<class name>, e.g. User to wxxd.User.
 */
using FreeSql;

namespace Store.Framework.Repositorys;

public abstract class WxRepository<TEntity> : BaseRepository<TEntity> where TEntity : class
{
    protected WxRepository(IFreeSql fsql) : base(fsql)
    {
        fsql.CodeFirst.ConfigEntity<TEntity>(a => { a.Name("wxxd." + typeof(TEntity).Name); });
    }
}
