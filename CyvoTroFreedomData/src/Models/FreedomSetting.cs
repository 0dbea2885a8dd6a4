using System;
using SQLite;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table FreedomSetting.
    /// </summary>
    public class FreedomSetting
    {
        [PrimaryKey] public string Name { get; set; }
        public string Value { get; set; }
    }
}
