/*
 * A named group of statements that can be enabled or disabled, with one true statement and the
 * false ones held together in FalseStatements as a single string.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table DtmQuestionGroup.
    /// </summary>
    public class DtmQuestionGroup
    {
        public Guid Id { get; set; }
        public string GroupName { get; set; }
        public string TrueStatement { get; set; }
        public string FalseStatements { get; set; }
        public bool Enabled { get; set; }
    }
}
