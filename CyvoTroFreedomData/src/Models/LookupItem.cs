using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table LookupItem: one entry of a picklist, the picklist named by Type.
    /// </summary>
    public class LookupItem : ILookupItem
    {
        private string _displayValue;

        public Guid Id { get; set; }
        public string SysCode { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public int Rank { get; set; }
        public string Type { get; set; }
        public Guid? ParentId { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsNew { get; set; }

        /// <summary>
        /// The text shown for the item: its Code unless set otherwise.
        /// </summary>
        public string DisplayValue
        {
            get => _displayValue ?? Code;
            set => _displayValue = value;
        }

        /// <summary>Pickers without a display binding show this text.</summary>
        public override string ToString() => DisplayValue ?? string.Empty;

        public ILookupItem Clone() => (ILookupItem)MemberwiseClone();

        object ICloneable.Clone() => Clone();
    }
}
