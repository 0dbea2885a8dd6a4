/*
 * Defines a closed set of picklist descriptors, each pairing a source name string with a
 * HasEmptyDefault flag. Because the constructor is private, the static properties are the only
 * instances. With no Equals override, picklists compare by reference. Items lists them in the
 * order of the backing array. ToString yields the source name, so a descriptor can go straight
 * into string formatting.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyvoTro.Freedom.Data
{
    public class KnownPicklist
    {
        #region KnownPicklist definitions

        /// <summary>
        /// Source strings do not always match the property name. LUnit reads "LocationUnit", the
        /// OGI entries drop their prefix, and ProcessUnit and PAndID contain a space and an
        /// ampersand. Match on Source, not on nameof.
        /// </summary>
        public static KnownPicklist AnalyzerModel { get; } = new KnownPicklist("AnalyzerModel", true);
        public static KnownPicklist AvoType { get; } = new KnownPicklist("AvoType", false);
        public static KnownPicklist AvoWhy { get; } = new KnownPicklist("AvoWhy", false);
        public static KnownPicklist ChangeWhy { get; } = new KnownPicklist("ChangeWhy", false);
        public static KnownPicklist DetectorType { get; } = new KnownPicklist("DetectorType", true);

        public static KnownPicklist DTMWhy { get; } = new KnownPicklist("DTMWhy", true);

        public static KnownPicklist DTMHow { get; } = new KnownPicklist("DTMHow", true);

        public static KnownPicklist ExternalRegulations { get; } = new KnownPicklist("ExternalRegulations", true);
        public static KnownPicklist Insulation { get; } = new KnownPicklist("Insulation", true);
        public static KnownPicklist M21Variance { get; } = new KnownPicklist("M21Variance", true);
        public static KnownPicklist PhysicalState { get; } = new KnownPicklist("PhysicalState", false);
        public static KnownPicklist Profile { get; } = new KnownPicklist("Profile", false);
        public static KnownPicklist ProfileChangeWhy { get; } = new KnownPicklist("ProfileChangeWhy", true);
        public static KnownPicklist Size { get; } = new KnownPicklist("Size", true);
        public static KnownPicklist ComponentType { get; } = new KnownPicklist("ComponentType", false);
        public static KnownPicklist LUnit { get; } = new KnownPicklist("LocationUnit", false);
        public static KnownPicklist M21Why { get; } = new KnownPicklist("M21Why", false);
        public static KnownPicklist Stream { get; } = new KnownPicklist("Stream", false);
        public static KnownPicklist ActiveWhy { get; } = new KnownPicklist("ActiveWhy", true);
        public static KnownPicklist DeactivatedWhy { get; } = new KnownPicklist("DeactivatedWhy", true);
        public static KnownPicklist NonCoveredWhy { get; } = new KnownPicklist("NonCoveredWhy", true);
        public static KnownPicklist ReactiveWhy { get; } = new KnownPicklist("ReactiveWhy", true);
        public static KnownPicklist TUInServiceWhy { get; } = new KnownPicklist("TUInServiceWhy", true);
        public static KnownPicklist TUPurgedWhy { get; } = new KnownPicklist("TUPurgedWhy", true);
        public static KnownPicklist Plant { get; } = new KnownPicklist("Plant", true);
        public static KnownPicklist InspectionType { get; } = new KnownPicklist("InspectionType", true);
        public static KnownPicklist OGICameraMake { get; } = new KnownPicklist("CameraMake", true);
        public static KnownPicklist OGICameraModel { get; } = new KnownPicklist("CameraModel", true);
        public static KnownPicklist OGICameraSerial { get; } = new KnownPicklist("CameraSerial", true);
        public static KnownPicklist OGICylinderID { get; } = new KnownPicklist("CylinderID", true);
        public static KnownPicklist OGIGasMixture { get; } = new KnownPicklist("GasMixture", true);
        public static KnownPicklist UnsafeToMonitorReason { get; } = new KnownPicklist("UTMWhy", true);
        public static KnownPicklist ReferenceEquipmentNumber { get; } = new KnownPicklist("REN", true);
        public static KnownPicklist SubRen { get; } = new KnownPicklist("SubRen", true);
        public static KnownPicklist UnmonitoredReasons { get; } = new KnownPicklist("UnmonitoredReasons", true);
        public static KnownPicklist DesignType { get; } = new KnownPicklist("DesignType", true);
        public static KnownPicklist ProcessUnit { get; } = new KnownPicklist("Process Unit", true);
        public static KnownPicklist ComplianceGroups { get; } = new KnownPicklist("ComplianceGroup", true);
        public static KnownPicklist PAndID { get; } = new KnownPicklist("P&ID", true);
        public static KnownPicklist Exemption { get; } = new KnownPicklist("Exemption", true);
        public static KnownPicklist WorkPerformed { get; } = new KnownPicklist("WorkPerformed", true);

        #endregion

        /// <summary>
        /// AsEnumerable returns the cached array itself rather than a copy, so enumeration
        /// allocates no new collection. The order follows ItemsArray, which places ProcessUnit,
        /// PAndID, DesignType and ComplianceGroups differently from the declarations above.
        /// </summary>
        public static IEnumerable<KnownPicklist> Items => ItemsArray.AsEnumerable();

        /// <summary>
        /// Static initializers run in textual order, so this array must stay below every property
        /// it lists. If it were moved above them, it would be filled with nulls because the
        /// property backing fields would not yet be assigned. A new picklist must also be added
        /// here by hand to appear in Items.
        /// </summary>
        private static readonly KnownPicklist[] ItemsArray = new[]
        {
            AnalyzerModel,
            AvoType,
            AvoWhy,
            ChangeWhy,
            DetectorType,
            DTMWhy,
            DTMHow,
            ExternalRegulations,
            Insulation,
            M21Variance,
            PhysicalState,
            Profile,
            ProfileChangeWhy,
            Size,
            ComponentType,
            LUnit,
            M21Why,
            Stream,
            ActiveWhy,
            DeactivatedWhy,
            NonCoveredWhy,
            ReactiveWhy,
            TUInServiceWhy,
            TUPurgedWhy,
            Plant,
            InspectionType,
            OGICameraMake,
            OGICameraModel,
            OGICameraSerial,
            OGICylinderID,
            OGIGasMixture,
            UnsafeToMonitorReason,
            ReferenceEquipmentNumber,
            SubRen,
            UnmonitoredReasons,
            ProcessUnit,
            PAndID,
            DesignType,
            ComplianceGroups,
            Exemption,
            WorkPerformed
        };

        /// <summary>
        /// Only the static properties above call this. hasEmptyDefault defaults to true, although
        /// every declaration passes it explicitly, for example false for AvoType and true for
        /// AnalyzerModel.
        /// </summary>
        private KnownPicklist(string source, bool hasEmptyDefault = true)
        {
            Source = source;
            HasEmptyDefault = hasEmptyDefault;
        }

        public string Source { get; }

        public bool HasEmptyDefault { get; }

        /// <summary>
        /// Interpolating ProcessUnit therefore produces "Process Unit" rather than the property
        /// name.
        /// </summary>
        public override string ToString()
        {
            return Source;
        }
    }
}
