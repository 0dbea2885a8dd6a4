/*
 * Stores InspectionWhy rows. The SaveAll override inserts the whole list with one InsertAll call
 * on a single connection and returns true whenever that call does not throw.
 */
using CyvoTro.Freedom.Data.Models;
using System.Collections.Generic;
namespace CyvoTro.Freedom.Data.Repositories
{
    public class InspectionWhyRepository : SyncRepository<InspectionWhy>
    {
        public InspectionWhyRepository(DatabaseSettings databaseSettings) : base(databaseSettings)
        {

        }

        public override bool SaveAll(List<InspectionWhy> models)
        {
            using (var db = CreateConnection())
            {
                db.InsertAll(models);
                return true;
            }
         }
    }
}
