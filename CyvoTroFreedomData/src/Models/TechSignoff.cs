/*
 * Plain row recording a technician's signoff: who signed, when, and the signature as raw bytes,
 * keyed on Id through the SQLite PrimaryKey attribute.
 */
using System;
using SQLite;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table TechSignoff.
    /// </summary>
    public class TechSignoff
    {
        [PrimaryKey] public Guid Id { get; set; }
        public Guid TechId { get; set; }
        public DateTime DateSigned { get; set; }
        public byte[] Signature { get; set; }
    }
}
