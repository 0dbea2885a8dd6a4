using System;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models.Flag;

namespace CyvoTro.Freedom.Util
{
    /// <summary>
    /// Counts on smart flags.
    /// </summary>
    public static class FlagHelper
    {
        /// <summary>
        /// The tags of the flag's tag sequences that no component has yet, i.e. still to be
        /// documented (the rows the documenter grid offers). Null when the count cannot be made.
        /// </summary>
        public static async Task<int?> GetPendingCount(IDatabaseProvider databaseProvider, Flag flag)
        {
            try
            {
                var allTags = (await databaseProvider.GetMobileDatabase().Components.GetAllTagsAsync()).ToHashSet();
                return flag.TagSequences
                    .SelectMany(s => TagSequenceGenerator.Generate(s.FirstTag, s.LastTag))
                    .Count(tag => !allTags.Contains(tag));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
