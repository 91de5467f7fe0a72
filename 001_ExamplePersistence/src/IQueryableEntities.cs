/*
 * Read-only access: a query over entities of any class type.
 */
using System.Linq;

namespace Example.Persistence
{
    public interface IQueryableEntities
    {
        IQueryable<TEntity> Of<TEntity>() where TEntity : class;
    }
}
