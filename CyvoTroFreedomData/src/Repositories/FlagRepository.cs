/*
 * Stores flags and their child rows in separate tables linked to the flag by FlagId. The child
 * rows are tag sequences and six kinds of typed property: boolean, date-time, decimal, integer,
 * lookup and string. Every data method opens its own connection from CreateConnection and disposes
 * it before returning, so calls share no state beyond the database itself. Writes go either table
 * by table through the bulk Insert methods or flag by flag through InsertFlag and UpdateFlag,
 * which walk the flag's child lists. Reads either return whole tables or rebuild flags with only
 * their current children: properties whose HistoricalEnd is set and tag sequences marked IsDeleted
 * are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvoTro.Freedom.Data.Models.Flag;

namespace CyvoTro.Freedom.Data.Repositories
{
    public class FlagRepository : SyncRepository<global::CyvoTro.Freedom.Data.Models.Flag.Flag>
    {
        public FlagRepository(DatabaseSettings databaseSettings) : base(databaseSettings)
        {
        }

        /// <summary>
        /// Registers eight tables on the supplied connection: the flag table, the tag sequence
        /// table and one table per property kind, matching the types every reader and writer below
        /// uses.
        /// </summary>
        protected override void CreateTables(RepoConnection connection)
        {
            connection.CreateTable<global::CyvoTro.Freedom.Data.Models.Flag.Flag>();
            connection.CreateTable<TagSequence>();
            connection.CreateTable<FlagBooleanProperty>();
            connection.CreateTable<FlagDateTimeProperty>();
            connection.CreateTable<FlagDecimalProperty>();
            connection.CreateTable<FlagIntegerProperty>();
            connection.CreateTable<FlagLookupProperty>();
            connection.CreateTable<FlagStringProperty>();
        }

        /// <summary>
        /// The bulk inserters, one per table, all funnel into InsertGeneric and never look inside a
        /// flag's child lists, so inserting flags here stores only the flag rows themselves.
        /// </summary>
        public void InsertFlags(IEnumerable<global::CyvoTro.Freedom.Data.Models.Flag.Flag> flags)
        {
            InsertGeneric(flags);
        }

        public void InsertTagSequences(IEnumerable<TagSequence> tagSequences)
        {
            InsertGeneric(tagSequences);
        }

        public void InsertFlagBooleanProperties(IEnumerable<FlagBooleanProperty> flagBooleanProperties)
        {
            InsertGeneric(flagBooleanProperties);
        }
        
        public void InsertFlagDateTimeProperties(IEnumerable<FlagDateTimeProperty> flagDateTimeProperties)
        {
            InsertGeneric(flagDateTimeProperties);
        }
        
        public void InsertFlagDecimalProperties(IEnumerable<FlagDecimalProperty> flagDecimalProperties)
        {
            InsertGeneric(flagDecimalProperties);
        }
        
        public void InsertFlagIntegerProperties(IEnumerable<FlagIntegerProperty> flagIntegerProperties)
        {
            InsertGeneric(flagIntegerProperties);
        }
        
        public void InsertFlagLookupProperties(IEnumerable<FlagLookupProperty> flagBooleanProperties)
        {
            InsertGeneric(flagBooleanProperties);
        }
        
        public void InsertFlagStringProperties(IEnumerable<FlagStringProperty> flagStringProperties)
        {
            InsertGeneric(flagStringProperties);
        }

        /// <summary>
        /// Hands the whole sequence to a single InsertAll call on a fresh connection; a lazily
        /// built sequence is enumerated inside the using block, before the connection is disposed.
        /// </summary>
        private void InsertGeneric<TType>(IEnumerable<TType> models) where TType: class, new()
        {
            using (var connection = CreateConnection())
            {
                connection.InsertAll(models);
            }
        }

        /// <summary>
        /// The table readers pass no filter, so unlike GetFlagDetails they return deleted tag
        /// sequences and properties with HistoricalEnd set, and attach nothing to any flag.
        /// </summary>
        public List<TagSequence> GetTagSequences()
        {
            using (var connection = CreateConnection())
            {
                return connection.List<TagSequence>();
            }
        }

        public List<FlagBooleanProperty> GetBooleanProperties()
        {
            using (var connection = CreateConnection())
            {
                return connection.List<FlagBooleanProperty>();
            }
        }
        
        public List<FlagDateTimeProperty> GetDateTimeProperties()
        {
            using (var connection = CreateConnection())
            {
                return connection.List<FlagDateTimeProperty>();
            }
        }
        
        public List<FlagDecimalProperty> GetDecimalProperties()
        {
            using (var connection = CreateConnection())
            {
                return connection.List<FlagDecimalProperty>();
            }
        }
        
        public List<FlagIntegerProperty> GetIntegerProperties()
        {
            using (var connection = CreateConnection())
            {
                return connection.List<FlagIntegerProperty>();
            }
        }

        public List<FlagLookupProperty> GetLookupProperties()
        {
            using (var connection = CreateConnection())
            {
                return connection.List<FlagLookupProperty>();
            }
        }
        
        public List<FlagStringProperty> GetStringProperties()
        {
            using (var connection = CreateConnection())
            {
                return connection.List<FlagStringProperty>();
            }
        }

        /// <summary>
        /// Inserts the flag row first and then each child list on the same connection. FlagId is
        /// not set on the children here, so the caller must already have set it to this flag's Id.
        /// </summary>
        public void InsertFlag(global::CyvoTro.Freedom.Data.Models.Flag.Flag flag)
        {
            using (var connection = CreateConnection())
            {
                connection.Insert(flag);
                // A null list and an empty list are treated alike, and the Any check keeps
                // InsertAll from being called with nothing to insert.
                if (flag.TagSequences != null && flag.TagSequences.Any())
                {
                    connection.InsertAll(flag.TagSequences);    
                }

                if (flag.BooleanProperties != null && flag.BooleanProperties.Any())
                {
                    connection.InsertAll(flag.BooleanProperties);
                }

                if (flag.DateTimeProperties != null && flag.DateTimeProperties.Any())
                {
                    connection.InsertAll(flag.DateTimeProperties);
                }

                if (flag.DecimalProperties != null && flag.DecimalProperties.Any())
                {
                    connection.InsertAll(flag.DecimalProperties);
                }

                if (flag.IntegerProperties != null && flag.IntegerProperties.Any())
                {
                    connection.InsertAll(flag.IntegerProperties);
                }

                if (flag.LookupProperties != null && flag.LookupProperties.Any())
                {
                    connection.InsertAll(flag.LookupProperties);
                }

                if (flag.StringProperties != null && flag.StringProperties.Any())
                {
                    connection.InsertAll(flag.StringProperties);
                }
            }
        }
        
        /// <summary>
        /// Loads every flag and keeps the highest SysCode that parses as an int, then returns one
        /// more as text. Because max starts at 0, codes that are negative or not numeric never
        /// raise it. Example: codes "7", "12" and "X3" give max 12 and return "13"; with no flags,
        /// or no numeric codes, the result is "1". Nothing is reserved, so the value depends only
        /// on the flags stored when the method runs.
        /// </summary>
        public string GetNextFlagNumber()
        {
            using (var connection = CreateConnection())
            {
                var max = 0;
                var flags = connection.List<global::CyvoTro.Freedom.Data.Models.Flag.Flag>();
                foreach (var flag in flags)
                {
                    // int.TryParse rejects null, empty, fractional and out-of-range text, and such
                    // codes leave max unchanged.
                    if (int.TryParse(flag.SysCode, out var result))
                    {
                        if (result > max)
                        {
                            max = result;
                        }
                    }
                }

                return (max + 1).ToString();
            }
        }

        public void AddTagSequence(TagSequence tagSequence)
        {
            using (var connection = CreateConnection())
            {
                connection.Insert(tagSequence);
            }
        }

        /// <summary>
        /// Writes the flag row with Update, then writes each child one at a time with
        /// InsertOrReplace rather than the Insert used by InsertFlag. No row is ever deleted here:
        /// a child dropped from a list stays in its table. A child kept in the list with
        /// HistoricalEnd or IsDeleted set is saved with that value, and the detail readers then
        /// leave it out.
        /// </summary>
        public void UpdateFlag(global::CyvoTro.Freedom.Data.Models.Flag.Flag flag)
        {
            using (var connection = CreateConnection())
            {
                connection.Update(flag);
                if (flag.TagSequences != null && flag.TagSequences.Any())
                {
                    foreach (var tagSequence in flag.TagSequences)
                    {
                        connection.InsertOrReplace(tagSequence);
                    }
                }

                if (flag.BooleanProperties != null && flag.BooleanProperties.Any())
                {
                    foreach (var flagBooleanProperty in flag.BooleanProperties)
                    {
                        connection.InsertOrReplace(flagBooleanProperty);
                    }
                }

                if (flag.DateTimeProperties != null && flag.DateTimeProperties.Any())
                {
                    foreach (var flagDateTimeProperty in flag.DateTimeProperties)
                    {
                        connection.InsertOrReplace(flagDateTimeProperty);
                    }
                }

                if (flag.DecimalProperties != null && flag.DecimalProperties.Any())
                {
                    foreach (var flagDecimalProperty in flag.DecimalProperties)
                    {
                        connection.InsertOrReplace(flagDecimalProperty);
                    }
                }

                if (flag.IntegerProperties != null && flag.IntegerProperties.Any())
                {
                    foreach (var flagIntegerProperty in flag.IntegerProperties)
                    {
                        connection.InsertOrReplace(flagIntegerProperty);
                    }
                }

                if (flag.LookupProperties != null && flag.LookupProperties.Any())
                {
                    foreach (var flagLookupProperty in flag.LookupProperties)
                    {
                        connection.InsertOrReplace(flagLookupProperty);
                    }
                }

                if (flag.StringProperties != null && flag.StringProperties.Any())
                {
                    foreach (var flagStringProperty in flag.StringProperties)
                    {
                        connection.InsertOrReplace(flagStringProperty);
                    }
                }
            }
        }

        /// <summary>
        /// Attaches only tag sequences not marked IsDeleted; the property lists are left as the
        /// loaded Flag objects hold them. One tag sequence query runs per flag, so N flags cost N+1
        /// queries.
        /// </summary>
        public List<global::CyvoTro.Freedom.Data.Models.Flag.Flag> GetFlagsNoDetails()
        {
            using (var connection = CreateConnection())
            {
                var flags = connection.List<global::CyvoTro.Freedom.Data.Models.Flag.Flag>();
                foreach (var flag in flags)
                {
                    flag.TagSequences =
                        connection.List<TagSequence>(p => p.FlagId == flag.Id && p.IsDeleted == false, false);
                }

                return flags;
            }
        }

        /// <summary>
        /// Rebuilds every flag with its current children using one query per child table instead of
        /// one per flag. Each flag gets fresh lists, the flags are indexed by Id, and each child
        /// row is appended to its owner through that index.
        /// </summary>
        public List<global::CyvoTro.Freedom.Data.Models.Flag.Flag> GetFlagsWithDetails()
        {
            using (var connection = CreateConnection())
            {
                var flags = connection.List<global::CyvoTro.Freedom.Data.Models.Flag.Flag>();
                foreach (var flag in flags)
                {
                    // Every list is assigned before any rows are read, so the Add calls below
                    // always have a list to append to. A flag with no current rows of a kind ends
                    // up with an empty list, not null.
                    flag.BooleanProperties = new List<FlagBooleanProperty>();
                    flag.DateTimeProperties = new List<FlagDateTimeProperty>();
                    flag.DecimalProperties = new List<FlagDecimalProperty>();
                    flag.IntegerProperties = new List<FlagIntegerProperty>();
                    flag.LookupProperties = new List<FlagLookupProperty>();
                    flag.StringProperties = new List<FlagStringProperty>();
                    flag.TagSequences = new List<TagSequence>();
                }

                // ToDictionary throws ArgumentException if two flags share an Id. The indexer
                // lookups below throw KeyNotFoundException for any child row whose FlagId matches
                // no loaded flag.
                var dict = flags.ToDictionary(f => f.Id);

                // The SQL condition HistoricalEnd is null is the same rule GetFlagDetails writes
                // as HistoricalEnd.HasValue == false, so both readers attach the same current
                // property rows.
                var booleanProperties = connection.Query<FlagBooleanProperty>("select * from FlagBooleanProperty p where p.HistoricalEnd is null");
                foreach (var flagBooleanProperty in booleanProperties)
                {
                    dict[flagBooleanProperty.FlagId].BooleanProperties.Add(flagBooleanProperty);
                }

                var dateTimeProperties = connection.Query<FlagDateTimeProperty>("select * from FlagDateTimeProperty p where p.HistoricalEnd is null");
                foreach (var flagDatetimeProperty in dateTimeProperties)
                {
                    dict[flagDatetimeProperty.FlagId].DateTimeProperties.Add(flagDatetimeProperty);
                }

                var decimalProperties = connection.Query<FlagDecimalProperty>("select * from FlagDecimalProperty p where p.HistoricalEnd is null");
                foreach (var flagDecimalProperty in decimalProperties)
                {
                    dict[flagDecimalProperty.FlagId].DecimalProperties.Add(flagDecimalProperty);
                }

                var integerProperties = connection.Query<FlagIntegerProperty>("select * from FlagIntegerProperty p where p.HistoricalEnd is null");
                foreach (var flagIntegerProperty in integerProperties)
                {
                    dict[flagIntegerProperty.FlagId].IntegerProperties.Add(flagIntegerProperty);
                }

                var lookupProperties = connection.Query<FlagLookupProperty>("select * from FlagLookupProperty p where p.HistoricalEnd is null");
                foreach (var flagLookupProperty in lookupProperties)
                {
                    dict[flagLookupProperty.FlagId].LookupProperties.Add(flagLookupProperty);
                }

                var stringProperties = connection.Query<FlagStringProperty>("select * from FlagStringProperty p where p.HistoricalEnd is null");
                foreach (var flagStringProperty in stringProperties)
                {
                    dict[flagStringProperty.FlagId].StringProperties.Add(flagStringProperty);
                }

                // IsDeleted = 0 is the SQL counterpart of the IsDeleted == false filter used in
                // GetFlagsNoDetails and GetFlagDetails.
                var tagSequences = connection.Query<TagSequence>("select * from TagSequence p where p.IsDeleted = 0");
                foreach (var sequence in tagSequences)
                {
                    dict[sequence.FlagId].TagSequences.Add(sequence);
                }

                return flags;
            }
        }

        /// <summary>
        /// Unlike GetFlagDetails and GetFlagsNoDetails, this applies no IsDeleted filter, so it
        /// returns the flag's deleted tag sequences as well.
        /// </summary>
        public List<TagSequence> GetTagSequences(Guid flagId)
        {
            using (var connection = CreateConnection())
            {
                return connection.List<TagSequence>(t => t.FlagId == flagId, false);
            }
        }

        /// <summary>
        /// Loads one flag and its current children with a separate filtered query per table, eight
        /// queries in all. The filters match those used by GetFlagsWithDetails.
        /// </summary>
        public global::CyvoTro.Freedom.Data.Models.Flag.Flag GetFlagDetails(Guid flagId)
        {
            using (var connection = CreateConnection())
            {
                var flag = connection.First<global::CyvoTro.Freedom.Data.Models.Flag.Flag>(f => f.Id == flagId, false);
                flag.BooleanProperties = connection.List<FlagBooleanProperty>(p => p.FlagId == flagId && p.HistoricalEnd.HasValue == false, false);
                flag.IntegerProperties = connection.List<FlagIntegerProperty>(p => p.FlagId == flagId && p.HistoricalEnd.HasValue == false, false);
                flag.DecimalProperties = connection.List<FlagDecimalProperty>(p => p.FlagId == flagId && p.HistoricalEnd.HasValue == false, false);
                flag.DateTimeProperties = connection.List<FlagDateTimeProperty>(p => p.FlagId == flagId && p.HistoricalEnd.HasValue == false, false);
                flag.LookupProperties = connection.List<FlagLookupProperty>(p => p.FlagId == flagId && p.HistoricalEnd.HasValue == false, false);
                flag.StringProperties = connection.List<FlagStringProperty>(p => p.FlagId == flagId && p.HistoricalEnd.HasValue == false, false);
                flag.TagSequences = connection.List<TagSequence>(p => p.FlagId == flagId && p.IsDeleted == false, false);
                return flag;
            }
        }

        public void UpdateTagSequence(TagSequence sequence)
        {
            using (var connection = CreateConnection())
            {
                connection.Update(sequence);
            }
        }

        /// <summary>
        /// GridState and CarryState are columns on the flag row itself, read here from a freshly
        /// loaded copy of that row.
        /// </summary>
        public (string GridState, string CarryState) GetFlagState(Guid flagId)
        {
            using (var connection = CreateConnection())
            {
                var sequence = connection.First<global::CyvoTro.Freedom.Data.Models.Flag.Flag>(f => f.Id == flagId, false);
                return (sequence.GridState, sequence.CarryState);
            }
        }

        /// <summary>
        /// Reads the stored flag row, replaces only the two state strings and writes the whole row
        /// back with Update, so every other column keeps the value that was just read.
        /// </summary>
        public void SaveFlagState(Guid flagId, string gridState, string carryState)
        {
            using (var connection = CreateConnection())
            {
                var sequence = connection.First<global::CyvoTro.Freedom.Data.Models.Flag.Flag>(f => f.Id == flagId, false);
                sequence.GridState = gridState;
                sequence.CarryState = carryState;
                connection.Update(sequence);
            }
        }
    }
}
