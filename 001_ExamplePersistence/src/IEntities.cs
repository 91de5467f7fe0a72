/*
 * Full data access: writable entity sets by type, plus saving pending changes.
 */
namespace Example.Persistence
{
    public interface IEntities : IQueryableEntities
    {
        IEntitySet<T> Of<T>() where T : class;
        int SaveChanges();
    }
}
