/*
 * Wraps an Entity Framework DbSet so that callers can query, add and remove entities through
 * IEntitySet. The query members forward to the DbSet's own expression and provider, so LINQ built
 * on the wrapper still runs as a database query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace Example.Persistence
{
    public class EntitySet<TEntity> : IEntitySet<TEntity> where TEntity : class
    {
        private readonly DbSet<TEntity> dbSet;

        public EntitySet(DbSet<TEntity> dbSet)
        {
            this.dbSet = dbSet;
        }
        /// <summary>
        /// Add and Remove return whatever DbSet returns. The database changes only when the owning
        /// context saves.
        /// </summary>
        public TEntity Add(TEntity entity)
        {
            return dbSet.Add(entity);
        }

        public TEntity Remove(TEntity entity)
        {
            return dbSet.Remove(entity);
        }

        public IEnumerator<TEntity> GetEnumerator()
        {
            return ((IEnumerable<TEntity>)dbSet).GetEnumerator();
        }

        public Type ElementType
        {
            get { return ((IQueryable)dbSet).ElementType; }
        }

        public Expression Expression
        {
            get { return ((IQueryable)dbSet).Expression; }
        }

        public IQueryProvider Provider
        {
            get { return ((IQueryable)dbSet).Provider; }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)dbSet).GetEnumerator();
        }

        /// <summary>
        /// The path names a navigation property to load eagerly with the results.
        /// </summary>
        public IQueryable<TEntity> Include(string path)
        {
            return dbSet.Include(path);
        }
    }
}
