namespace Cyvotro.Common.Ldar.LocationDescription
{
    /// <summary>
    /// A reference equipment number (REN) and the component's place relative to it.
    /// </summary>
    public class ReferenceEquipment
    {
        public string Value { get; set; }

        public Relational Relational { get; set; }
    }
}
