using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table Document.
    /// </summary>
    public class Document
    {
        public Guid Id { get; set; }
        public byte[] contentBytes { get; set; }
        public bool IsNew { get; set; }
    }
}
