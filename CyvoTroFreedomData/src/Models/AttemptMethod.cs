/*
 * Lookup entry for an attempt method, ordered by Rank and tied to one attempt type.
 */
using System;
using System.Collections.Generic;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table AttemptMethod.
    /// </summary>
    public class AttemptMethod
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsNew { get; set; }
        public int Rank { get; set; }
        public Guid AttemptTypeId { get; set; }
        /// <summary>
        /// No initializer, so this stays null until it is assigned. Check it before iterating.
        /// </summary>
        public List<Guid> ComponentTypeIds { get; set; }
    }
}
