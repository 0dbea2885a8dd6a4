using System.Collections.Generic;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data.Repositories
{
    /// <summary>
    /// Picklist entries by picklist.
    /// </summary>
    public interface ILookupRepository
    {
        List<LookupItem> GetAll(KnownPicklist picklist, bool includeDeleted);
    }
}
