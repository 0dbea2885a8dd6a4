/*
 * Adds bulk operations on top of SqLiteRepository: clear the model's table, insert many rows, and
 * save a list. Each operation opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;

namespace CyvoTro.Freedom.Data.Repositories
{
    public class SyncRepository<TModel> : SqLiteRepository<TModel> where TModel : class, new()
    {
        public SyncRepository(DatabaseSettings databaseSettings) : base(databaseSettings) { }
        
        public virtual bool ClearAll()
        {
            using (var connection = CreateConnection())
            {
                connection.DeleteAll<TModel>();
            }
            // Always returns true when DeleteAll does not throw.
            return true;
        }
        
        public virtual void InsertAll(IEnumerable<TModel> models)
        {
            using (var connection = CreateConnection())
            {
                try
                {
                    // The batch runs in one transaction, so after a failure nothing from it is
                    // stored. The fallback then writes each model with InsertOrReplace, so rows
                    // whose key already exists are replaced.
                    connection.InsertAll(models);
                }
                catch (Exception)
                {
                    foreach (var model in models)
                    {
                        connection.InsertOrReplace(model);
                    }
                }
            }
        }

        public virtual bool SaveAll(List<TModel> models)
        {
            // Dispatches virtually, so a subclass override of InsertAll, such as
            // StreamRepository's, decides how the list is written.
            InsertAll(models);
            return true;
        }
    }
}
