using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table Stream.
    /// </summary>
    public class Stream
    {
        public Guid Id { get; set; }
        public string Desc { get; set; }
        public string Name { get; set; }
        public string DetectorTypeName { get; set; }
    }
}
