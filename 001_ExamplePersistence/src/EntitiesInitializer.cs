/*
 * Drops and recreates the database whenever the model changes. The empty seed leaves it with no
 * rows.
 */
using System.Data.Entity;
using Example.Persistence.Account;

namespace Example.Persistence
{
    public class EntitiesInitializer : DropCreateDatabaseIfModelChanges<Entities>
    {
        protected override void Seed(Entities context)
        {
        }
    }
}
