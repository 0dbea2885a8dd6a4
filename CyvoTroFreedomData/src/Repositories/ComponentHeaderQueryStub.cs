using System;

namespace CyvoTro.Freedom.Data.Repositories
{
    /// <summary>
    /// One row of the component header query, named as its columns; the text columns are parsed
    /// into a ComponentHeader.
    /// </summary>
    public class ComponentHeaderQueryStub
    {
        public Guid Id { get; set; }
        public string Tag { get; set; }
        public string IsNew { get; set; }
        public string LUnit { get; set; }
        public string LocationDescription { get; set; }
        public string RouteSequence { get; set; }
        public string Dtm { get; set; }
        public string Cvs { get; set; }
        public string Nde { get; set; }
        public string Stream { get; set; }
        public int IsEdited { get; set; }
        public int IsMonitored { get; set; }
        public int IsRepaired { get; set; }
        public int IsLeaking { get; set; }
        public string LastM21Passed { get; set; }
        public string LastAvoPassed { get; set; }
    }
}
