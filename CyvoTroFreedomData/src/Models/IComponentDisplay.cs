/*
 * View of one component for display: each shown field is a ComponentProperty instead of a plain
 * string, with flags for done, subtype requirement and new status.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    public interface IComponentDisplay
    {
        Guid ComponentId { get; set; }
        ComponentProperty Tag { get; set; }
        ComponentProperty Type { get; set; }
        ComponentProperty SubType { get; set; }
        ComponentProperty Size { get; set; }
        ComponentProperty Ren { get; set; }
        ComponentProperty Location { get; set; }
        ComponentProperty LastMonitored { get; set; }
        ComponentProperty Profile { get; set; }
        bool Done { get; set; }
        bool SubTypeRequired { get; set; }
        bool IsNew { get; set; }

    }
}
