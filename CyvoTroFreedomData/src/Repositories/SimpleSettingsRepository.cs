/*
 * Serves settings from an in-memory map keyed by the pair of primary and secondary name. Reads
 * never touch the database. RefreshCache reloads the map from the table, and Save writes to the
 * table and then updates the map. Before the first RefreshCache, reads see only what Save has
 * stored. GetSettingValue converts the stored text Value to the type named in the setting's Type.
 */
using CG.Commons.Collections;
using CyvoTro.Freedom.Data.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvoTro.Freedom.Data.Repositories
{
    public class SimpleSettingsRepository : SyncRepository<SimpleSetting>, ICachedRepository
    {
        private readonly CompositeKeyMap<string, string, SimpleSetting> _cache = new CompositeKeyMap<string, string, SimpleSetting>();

        public SimpleSettingsRepository(DatabaseSettings databaseSettings) : base(databaseSettings) { }

        public void Save(SimpleSetting simpleSetting)
        {
            using (var connection = CreateConnection())
            {
                // An unsaved setting takes the Id of any stored row with the same name pair, so
                // InsertOrReplace overwrites that row instead of adding a duplicate. The lookup
                // uses the default in-memory filter and reads the whole table.
                if (simpleSetting.Id == Guid.Empty)
                {
                    var existing = connection.FirstOrDefault<SimpleSetting>(ss => ss.PrimaryName == simpleSetting.PrimaryName && ss.SecondaryName == simpleSetting.SecondaryName);
                    if (existing == null)
                    {
                        simpleSetting.Id = Guid.NewGuid();
                    }
                    else
                    {
                        simpleSetting.Id = existing.Id;
                    }
                }
                connection.InsertOrReplace(simpleSetting);
            }

            // The map is updated only after InsertOrReplace succeeds, and it holds the caller's
            // own object.
            _cache[simpleSetting.PrimaryName, simpleSetting.SecondaryName] = simpleSetting;
        }

        public SimpleSetting GetSetting(string primaryName, string secondaryName)
        {
            if (_cache.ContainsKey(primaryName, secondaryName)) return _cache[primaryName, secondaryName];
            // A miss returns a new setting with only the names filled in. It is not added to the
            // map or the table.
            return new SimpleSetting() { PrimaryName = primaryName, SecondaryName = secondaryName };
        }

        public List<SimpleSetting> GetSettings(string primaryName)
        {
            // Null or empty primaryName returns every cached setting.
            if (string.IsNullOrEmpty(primaryName)) return _cache.Select(v => v.Value).ToList();
            return _cache.Where(c => c.Key.Item1 == primaryName).Select(v => v.Value).ToList();
        }

        public Dictionary<string, string> GetSettingsDictionary(string primaryName)
        {
            // Keys are secondary names and values are the raw Value strings. A null primaryName
            // matches only entries whose primary name is null.
            return _cache
                .Where(c => c.Key.Item1 == primaryName)
                .ToDictionary(k => k.Key.Item2, v => v.Value.Value);
        }

        public T GetSettingValue<T>(string primaryName, string secondaryName)
        {
            var 
                kvp = _cache.ContainsKey(primaryName, secondaryName)
                ? _cache[primaryName, secondaryName] : null;
            if (kvp == null)
            {
                return default(T);
            }
            // For example, Type "Integer" and Value "42" resolve to typeof(int), and ChangeType
            // yields 42 before the cast to T. Returns default(T) when the pair is not cached.
            return (T)Convert.ChangeType(kvp.Value, GetTypeFromString(kvp.Type));
        }

        private Type GetTypeFromString(string stringType)
        {
            // Matching is case-insensitive. Names not listed go to Type.GetType, which needs a
            // full type name such as "System.Int64".
            switch (stringType.ToLowerInvariant())
            {
                case "int":
                case "integer":
                    return typeof(int);
                case "string":
                    return typeof(string);
                case "bool":
                case "boolean":
                    return typeof(bool);
                case "decimal":
                    return typeof(decimal);
                case "double":
                    return typeof(double);
                case "datetime":
                case "date":
                    return typeof(DateTime);
                default:
                    return Type.GetType(stringType);
            }
        }

        public void RefreshCache()
        {
            // The map is cleared before reading, so if loading fails the cache stays empty. When
            // the table holds two rows with the same name pair, the first row read wins.
            _cache.Clear();
            using (var connection = CreateConnection())
            {
                var dbCache = connection.List<SimpleSetting>();
                foreach (var setting in dbCache)
                {
                    if (!_cache.ContainsKey(setting.PrimaryName, setting.SecondaryName))
                        _cache.Add(setting.PrimaryName, setting.SecondaryName, setting);
                }
            }
        }
        public int RefreshOrder => 0;
    }
}
