/*
 * Read-only lookup entry with a code, description, rank and optional parent. Its Clone hides the
 * object-returning Clone of ICloneable with a typed copy, and NoneLabel is a shared label
 * constant.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    public interface ILookupItem : ICloneable
    {
        const string NoneLabel = "<None>";
        Guid Id { get; }
        string SysCode { get; }
        string Code { get; }
        string Description { get; }
        int Rank { get; }
        string Type { get; }
        Guid? ParentId { get; }
        bool IsDeleted { get; }
        bool IsNew { get; } //is a local item
        string DisplayValue { get; set; }
        new ILookupItem Clone();

    }
}
