/*
 * Confined-space lookup entry: code, description and rank, deletion and read-only flags, and the
 * location unit it belongs to. It also holds a notice text and flags for whether permit,
 * fire-watch and time-keeper names and signatures are required.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    public interface IConfinedSpace
    {

        Guid Id { get; set; }
        string SysCode { get; set; }
        string Code { get; set; }
        string Desc { get; set; }
        int Rank { get; set; }
        bool IsDeleted { get; set; }
        bool IsDeletable { get; set; }
        bool IsReadOnly { get; set; }
        Guid LocationUnitId { get; set; }
        string CustomerIdNumber { get; set; }
        bool FireWatchRequired { get; set; }
        bool FireWatchSignatureRequired { get; set; }
        string Notice { get; set; }
        bool PermitNumberRequired { get; set; }
        bool PermitSignatureRequired { get; set; }
        bool TimeKeeperRequired { get; set; }
        bool TimeKeeperSignatureRequired { get; set; }
    }
}
