/*
 * Gives each entity a Guid key. The key is generated on first read while it is still empty.
 */
using System;

namespace Example.Persistence
{
    public abstract class Entity
    {
        private Guid id;
        public Guid Id
        {
            get
            {
                if (id == Guid.Empty)
                {
                    id = Guid.NewGuid();
                }
                return id;
            }
            set { id = value; }
        }
    }
}
