/*
 * Plain row for a named setting; the SQLite PrimaryKey attribute makes Id the table key, and Value
 * is kept as text beside a Type string.
 */
using System;
using SQLite;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table SimpleSetting.
    /// </summary>
    public class SimpleSetting
    {
        [PrimaryKey] public Guid Id { get; set; }
        public string PrimaryName { get; set; }
        public string SecondaryName { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
    }
}
