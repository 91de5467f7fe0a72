/*
 * An Entity Framework context that hands out typed entity sets and saves changes through
 * IEntities. A static constructor installs the database initializer before the context is first
 * used. The model explicitly registers User.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;
using System.Linq;
using System.Linq.Expressions;
using Example.Persistence.Account;

namespace Example.Persistence
{
    public class Entities : DbContext, IEntities
    {
        static Entities()
        {
            Database.SetInitializer(new EntitiesInitializer());
        }

        public IEntitySet<TEntity> Of<TEntity>()
            where TEntity : class
        {
            return new EntitySet<TEntity>(Set<TEntity>());
        }

        /// <summary>
        /// The read-only interface view returns the same wrapped set, exposed only as a query.
        /// </summary>
        IQueryable<T> IQueryableEntities.Of<T>()
        {
            return Of<T>();
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<User>();
        }
        
        private readonly IDictionary<Type, object> sets = new Dictionary<Type, object>();
    }
}
