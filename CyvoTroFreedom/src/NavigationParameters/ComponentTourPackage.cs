using System;
using System.Collections.Generic;

namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// The components being walked through (and the tours they came from, if any), passed between
    /// pages under Key; CurrentComponentId is the one on screen.
    /// </summary>
    public class ComponentTourPackage
    {
        public static string Key => "ComponentTourPackage";

        public Guid CurrentComponentId { get; set; }
        public List<Guid> ComponentIds { get; set; }
        public List<Guid> TourIds { get; set; }
    }
}
