/*
 * An entity set that can be queried and can also add, remove and eager-load related data by path.
 */
using System.Linq;

namespace Example.Persistence
{
    public interface IEntitySet<TEntity> : IQueryable<TEntity> where TEntity : class
    {
        TEntity Add(TEntity entity);
        TEntity Remove(TEntity entity);
        IQueryable<TEntity> Include(string path);
    }
}
