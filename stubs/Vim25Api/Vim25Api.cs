// Stand-in for VMware's Vim25Api proxy types (the vSphere web service's data objects), which no package
// registry serves: only the types and members that EsxWebService uses, as public read-write properties.
using System;

namespace Vim25Api
{
    public class ManagedObjectReference
    {
        /// <summary>
        /// Empty in this stub, while the vSphere ResourceConfigSpec carries the entity, its change
        /// version and its CPU and memory allocations.
        /// </summary>
        public string type { get; set; }
        public string Value { get; set; }
    }

    public class ServiceContent
    {
        public ManagedObjectReference rootFolder { get; set; }
        public ManagedObjectReference propertyCollector { get; set; }
        public ManagedObjectReference sessionManager { get; set; }
        public ManagedObjectReference searchIndex { get; set; }
        public ManagedObjectReference perfManager { get; set; }
    }

    public class UserSession
    {
        public string userName { get; set; }
        public DateTime loginTime { get; set; }
    }

    public class DynamicProperty
    {
        public string name { get; set; }
        public object val { get; set; }
    }

    public class ObjectContent
    {
        public ManagedObjectReference obj { get; set; }
        public DynamicProperty[] propSet { get; set; }
    }

    public class SelectionSpec
    {
        public string name { get; set; }
    }

    public class TraversalSpec : SelectionSpec
    {
        public string type { get; set; }
        public string path { get; set; }
        public bool skip { get; set; }
        public SelectionSpec[] selectSet { get; set; }
    }

    public class ObjectSpec
    {
        public ManagedObjectReference obj { get; set; }
        public bool skip { get; set; }
        public SelectionSpec[] selectSet { get; set; }
    }

    public class PropertySpec
    {
        public string type { get; set; }
        public bool all { get; set; }
        public bool allSpecified { get; set; }
        public string[] pathSet { get; set; }
    }

    public class PropertyFilterSpec
    {
        public PropertySpec[] propSet { get; set; }
        public ObjectSpec[] objectSet { get; set; }
    }

    public class ElementDescription
    {
        public string key { get; set; }
    }

    public enum PerfStatsType
    {
        absolute,
        delta,
        rate
    }

    public enum PerfSummaryType
    {
        average,
        maximum,
        minimum,
        latest,
        summation,
        none
    }

    public class PerfCounterInfo
    {
        public int key { get; set; }
        public ElementDescription nameInfo { get; set; }
        public ElementDescription groupInfo { get; set; }
        public ElementDescription unitInfo { get; set; }
        public PerfSummaryType rollupType { get; set; }
        public PerfStatsType statsType { get; set; }
    }

    public class PerfMetricId
    {
        public int counterId { get; set; }
        public string instance { get; set; }
    }

    public class PerfQuerySpec
    {
        public ManagedObjectReference entity { get; set; }
        public int maxSample { get; set; }
        public bool maxSampleSpecified { get; set; }
        public PerfMetricId[] metricId { get; set; }
        public int intervalId { get; set; }
        public bool intervalIdSpecified { get; set; }
    }

    public class PerfEntityMetricBase
    {
        public ManagedObjectReference entity { get; set; }
    }

    public class PerfEntityMetric : PerfEntityMetricBase
    {
        public PerfSampleInfo[] sampleInfo { get; set; }
        public PerfMetricSeries[] value { get; set; }
    }

    public class PerfSampleInfo
    {
        public DateTime timestamp { get; set; }
        public int interval { get; set; }
    }

    public class PerfMetricSeries
    {
        public PerfMetricId id { get; set; }
    }

    public class PerfMetricIntSeries : PerfMetricSeries
    {
        public long[] value { get; set; }
    }

    public class ResourceConfigSpec
    {
    }

    /// <summary>
    /// Empty in this stub, while the vSphere VirtualDevice carries a key, device info, a backing
    /// and connection details.
    /// </summary>
    public class VirtualDevice
    {
    }

    public class VirtualEthernetCard : VirtualDevice
    {
        public string macAddress { get; set; }
    }
}
