/*
 * Declares string constants naming component properties, each tagged with a KnownPropertyAttribute
 * that carries flag values. On first access to any grouping property, the Lazy field runs
 * GroupConstants once. GroupConstants reflects over this class's fields, splits each attribute's
 * flags into single enum members through GetFlags, and files the constant's string value into one
 * set per member. The public grouping properties then return those cached sets. A constant belongs
 * to a group only through its attribute, so a constant added without the attribute appears in no
 * group.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CyvoTro.Freedom.Data
{
    public static class KnownProperty
    {
        [KnownProperty(KnownPropertyFlags.None)]
        public const string Altitude = "Altitude";

        [KnownProperty(KnownPropertyFlags.None)]
        public const string Area = "Area";

        /// <summary>
        /// The name and value differ here, so groupings hold "ComponentProfile", not "Profile".
        /// </summary>
        [KnownProperty(KnownPropertyFlags.Required)]
        public const string Profile = "ComponentProfile";

        [KnownProperty(KnownPropertyFlags.Virtual |
                       KnownPropertyFlags.Hidden |
                       KnownPropertyFlags.Create)]
        public const string ComponentProfileChangeEffectiveDate = "ComponentProfileChangeEffectiveDate";

        [KnownProperty(KnownPropertyFlags.None)]
        public const string ComponentSize = "ComponentSize";

        [KnownProperty(KnownPropertyFlags.Virtual |
                       KnownPropertyFlags.Hidden)]
        public const string DateAdded = "DateAdded";

        [KnownProperty(KnownPropertyFlags.Required)]
        public const string DTM = "DTM";

        [KnownProperty(KnownPropertyFlags.Virtual | KnownPropertyFlags.Hidden)]
        public const string FixtagDone = "FixtagDone";

        [KnownProperty(KnownPropertyFlags.Virtual | KnownPropertyFlags.Hidden)]
        public const string FixtagDoneTech = "FixtagDoneTech";

        [KnownProperty(KnownPropertyFlags.Virtual | KnownPropertyFlags.Hidden)]
        public const string FixtagDoneTime = "FixtagDoneTime";

        [KnownProperty(KnownPropertyFlags.Virtual |
                       KnownPropertyFlags.Hidden |
                       KnownPropertyFlags.Create)]
        public const string Id = "Id";

        [KnownProperty(KnownPropertyFlags.Virtual |
                       KnownPropertyFlags.Hidden)]
        public const string ImageDocumentId = "ImageDocumentId";

        [KnownProperty(KnownPropertyFlags.Virtual |
                       KnownPropertyFlags.Hidden)]
        public const string IsNew = "IsNew";

        /// <summary>
        /// Shares its string with LastExternalInspection below. Groups store values, so this string
        /// appears once in ReadOnly and also in Hidden through the other constant's flags.
        /// </summary>
        [KnownProperty(KnownPropertyFlags.ReadOnly)]
        public const string LastExternalInspectionDate = "Last External Inspection Date";

        [KnownProperty(KnownPropertyFlags.Virtual | KnownPropertyFlags.ReadOnly)]
        public const string LastAVOPassed = "LastAVOPassed";

        [KnownProperty(KnownPropertyFlags.Virtual | KnownPropertyFlags.ReadOnly)]
        public const string LastM21Passed = "LastM21Passed";

        [KnownProperty(KnownPropertyFlags.None)]
        public const string Latitude = "Latitude";

        [KnownProperty(KnownPropertyFlags.Virtual | KnownPropertyFlags.ReadOnly)]
        public const string LeakWorkOrder = "LeakWorkOrder";

        [KnownProperty(KnownPropertyFlags.Required)]
        public const string LocationDescription = "LocationDescription";

        [KnownProperty(KnownPropertyFlags.Required)]
        public const string LocationUnit = "LocationUnit";

        [KnownProperty(KnownPropertyFlags.None)]
        public const string Longitude = "Longitude";

        [KnownProperty(KnownPropertyFlags.None)]
        public const string MonitoringAccessMethod = "MonitoringAccessMethod";

        [KnownProperty(KnownPropertyFlags.None)]
        public const string MonitoringDifficultyReason = "MonitoringDifficultyReason";

        [KnownProperty(KnownPropertyFlags.None)]
        public const string UnsafeToMonitor = "UnsafeToMonitor";

        [KnownProperty(KnownPropertyFlags.None)]
        public const string UnsafeToMonitorReason = "UnsafeToMonitorReason";

        [KnownProperty(KnownPropertyFlags.None)]
        public const string OGISiteIdentifier = "OGI Site Identifier";

        [KnownProperty(KnownPropertyFlags.Virtual | KnownPropertyFlags.Hidden)]
        public const string OGITourPathDocumentId = "OGITourPathDocumentId";

        [KnownProperty(KnownPropertyFlags.Virtual |
                       KnownPropertyFlags.Hidden)]
        public const string ComponentProfileStartDate = "ComponentProfileStartDate";

        [KnownProperty(KnownPropertyFlags.Virtual |
                       KnownPropertyFlags.Create)]
        public const string PendingComponentProfileChangeReasonId = "PendingComponentProfileChangeReasonId";

        [KnownProperty(KnownPropertyFlags.Virtual |
                       KnownPropertyFlags.Create)]
        public const string PendingComponentProfileDate = "PendingComponentProfileDate";

        [KnownProperty(KnownPropertyFlags.Virtual |
                       KnownPropertyFlags.Create)]
        public const string PendingComponentProfileId = "PendingComponentProfileId";

        [KnownProperty(KnownPropertyFlags.Virtual |
                       KnownPropertyFlags.Create)]
        public const string ProfileChangeReasonId = "ProfileChangeReasonId";

        [KnownProperty(KnownPropertyFlags.None)]
        public const string ReferenceEquipmentNumber = "ReferenceEquipmentNumber";

        [KnownProperty(KnownPropertyFlags.None)]
        public const string RouteSequence = "RouteSequence";

        [KnownProperty(KnownPropertyFlags.Required)]
        public const string Stream = "Stream";

        [KnownProperty(KnownPropertyFlags.None)]
        public const string SubSubType = "SubSubType";

        [KnownProperty(KnownPropertyFlags.None)]
        public const string SubType = "SubType";

        [KnownProperty(KnownPropertyFlags.Virtual | KnownPropertyFlags.Hidden)]
        public const string Suggester = "Suggester";

        [KnownProperty(KnownPropertyFlags.Required)]
        public const string Tag = "Tag";

        [KnownProperty(KnownPropertyFlags.Virtual | KnownPropertyFlags.Hidden)]
        public const string TriggerPpm = "TriggerPpm";

        [KnownProperty(KnownPropertyFlags.Virtual | KnownPropertyFlags.Create)]
        public const string TUDateAvailable = "TUDateAvailable";

        [KnownProperty(KnownPropertyFlags.Virtual | KnownPropertyFlags.Create)]
        public const string TUSource = "TUSource";

        [KnownProperty(KnownPropertyFlags.Required)]
        public const string Type = "Type";

        [KnownProperty(KnownPropertyFlags.Required)]
        public const string PhysicalState = "PhysicalState";

        [KnownProperty(KnownPropertyFlags.ReadOnly)]
        public const string ConfinedSpace = "ConfinedSpace";

        [KnownProperty(KnownPropertyFlags.ReadOnly)]
        public const string SafetyEquipment = "SafetyEquipment";

        /// <summary>
        /// nameof makes the value equal to the constant's own name, here "Flag".
        /// </summary>
        [KnownProperty(KnownPropertyFlags.ReadOnly)]
        public const string Flag = nameof(Flag);

        [KnownProperty(KnownPropertyFlags.Hidden)]
        public const string ExternalRegulations = nameof(ExternalRegulations);

        [KnownProperty(KnownPropertyFlags.None)]
        public const string PAndID = nameof(PAndID);

        [KnownProperty(KnownPropertyFlags.None)]
        public const string NDE = "NoDetectableEmissions";

        [KnownProperty(KnownPropertyFlags.None)]
        public const string CVS = "ClosedVentSystem";

        /// <summary>
        /// Same string as LastExternalInspectionDate, so this Hidden flag puts that value in
        /// HiddenProperties whichever constant a caller uses.
        /// </summary>
        [KnownProperty(KnownPropertyFlags.Hidden | KnownPropertyFlags.ReadOnly)]
        public const string LastExternalInspection = "Last External Inspection Date";

        [KnownProperty(KnownPropertyFlags.ReadOnly)]
        public const string MmqGroup = "Mmq123";

        [KnownProperty(KnownPropertyFlags.ReadOnly)]
        public const string MmqPhase = nameof(MmqPhase);

        [KnownProperty(KnownPropertyFlags.ReadOnly)]
        public const string QqaPhase = nameof(QqaPhase);

        [KnownProperty(KnownPropertyFlags.ReadOnly)]
        public const string QqaGroup = "Qqa1234";

        /// <summary>
        /// Builds a map from every enum member of KnownPropertyFlags to the set of constant values
        /// whose attribute includes that member.
        /// </summary>
        private static Dictionary<KnownPropertyFlags, HashSet<string>> GroupConstants()
        {
            var results = new Dictionary<KnownPropertyFlags, HashSet<string>>();
            // An empty set is created for every member first. As a result, a grouping property for
            // a flag that no constant uses returns an empty sequence instead of throwing
            // KeyNotFoundException.
            foreach (KnownPropertyFlags flag in Enum.GetValues(typeof(KnownPropertyFlags)))
                results[flag] = new HashSet<string>();

            // GetRuntimeFields also returns the private PropertyGroupings field. That field
            // carries no KnownPropertyAttribute, so the null check skips it along with any other
            // untagged field.
            foreach (var constant in typeof(KnownProperty).GetRuntimeFields())
            {
                var attr = constant.GetCustomAttribute<KnownPropertyAttribute>();
                if (attr == null)
                    continue;
                // Each single member from the combined flags receives the value. For example, Id,
                // tagged Virtual | Hidden | Create, goes into the Virtual, Hidden and Create sets.
                // GetValue(null) works because const fields are static. HashSet.Add ignores a
                // repeat of the same string.
                foreach (var flag in GetFlags(attr.Flags))
                    results[(KnownPropertyFlags)flag].Add((string)constant.GetValue(null));
            }
            return results;
        }

        /// <summary>
        /// Yields every member of the input's enum type that HasFlag reports as set. If the enum
        /// has a zero-valued member, HasFlag is true for it on any input, so that member's set
        /// collects every tagged constant. A member that combines several bits is yielded only when
        /// all of those bits are present.
        /// </summary>
        private static IEnumerable<Enum> GetFlags(Enum input)
        {
            foreach (Enum value in Enum.GetValues(input.GetType()))
                if (input.HasFlag(value))
                    yield return value;
        }

        /// <summary>
        /// Each getter triggers the lazy build on first use. It returns the shared HashSet instance
        /// typed as IEnumerable, so repeated calls do no further reflection.
        /// </summary>
        public static IEnumerable<string> RequiredProperties => PropertyGroupings.Value[KnownPropertyFlags.Required];
        public static IEnumerable<string> VirtualProperties => PropertyGroupings.Value[KnownPropertyFlags.Virtual];
        public static IEnumerable<string> HiddenProperties => PropertyGroupings.Value[KnownPropertyFlags.Hidden];
        public static IEnumerable<string> ReadOnlyProperties => PropertyGroupings.Value[KnownPropertyFlags.ReadOnly];
        public static IEnumerable<string> CreateProperties => PropertyGroupings.Value[KnownPropertyFlags.Create];

        /// <summary>
        /// A Lazy created with only a factory uses the thread-safe ExecutionAndPublication mode, so
        /// concurrent first calls build the groupings exactly once. Its position after the
        /// constants does not matter, because the getters read it only when they are called.
        /// </summary>
        private static readonly Lazy<Dictionary<KnownPropertyFlags, HashSet<string>>> PropertyGroupings = new Lazy<Dictionary<KnownPropertyFlags, HashSet<string>>>(GroupConstants);
    }

    /// <summary>
    /// Limited to fields and without AllowMultiple. Each constant therefore carries one attribute,
    /// whose Flags combine all its groups with bitwise OR.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class KnownPropertyAttribute : Attribute
    {
        /// <summary>
        /// The combined value is stored as given; GetFlags splits it into single members later,
        /// when the groupings are built.
        /// </summary>
        public KnownPropertyAttribute(KnownPropertyFlags flags)
        {
            Flags = flags;
        }

        public KnownPropertyFlags Flags { get; }
    }
}
