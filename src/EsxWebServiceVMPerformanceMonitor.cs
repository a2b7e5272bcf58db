using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;

namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    using Vim25Api;

    /// <summary>
    /// Monitors performance counters of virtual machines: queries the newest sample of the counters added, at once and
    /// then at every ESX real-time interval, and hands its XML to the external event handler
    /// </summary>
    internal class EsxWebServiceVMPerformanceMonitor : IEsxWebServiceVMPerformanceMonitor
    {
        // ESX's real-time statistics interval, in seconds
        private const int RealTimeIntervalId = 20;

        private IEsxWebServicePrivate EsxWebService { get; set; }
        private IVMPerformanceMonitorExternalEventHandler ExternalEventHandler { get; set; }

        // Whether to convert each counter added to a percentage, keyed by the counter's hash
        internal Dictionary<string, bool> PerformanceCounters { get; private set; }

        private Timer monitoringTimer;
        private DatacenterInventoryItemsVM monitoredVMs;
        private PerfQuerySpec[] perfQuerySpecs;
        private Dictionary<int, PerfCounterInfo> counterInfoByKey;
        // Held while the VMs, query specs and counters above are set or used together
        private readonly object monitoringLock = new object();

        public EsxWebServiceVMPerformanceMonitor(IEsxWebServicePrivate esxWebService)
        {
            this.EsxWebService = esxWebService;
            this.PerformanceCounters = new Dictionary<string, bool>();
        }

        internal string CreatePerformanceCounterHash(string groupKey, string nameKey, PerfStatsType statsType, PerfSummaryType rollupType)
        {
            // With group "cpu", name "ready", delta and summation, the hash is
            // "cpu.ready.delta.summation".
            return String.Format("{0}.{1}.{2}.{3}", groupKey, nameKey, statsType, rollupType);
        }

        internal void AddCounter(string counterGroup, string counterKey, PerfStatsType statsType, PerfSummaryType rollupType, bool convertToPercentage)
        {
            // Adding the same counter again only replaces its percentage flag.
            PerformanceCounters[CreatePerformanceCounterHash(counterGroup, counterKey, statsType, rollupType)] = convertToPercentage;
        }

        void IEsxWebServiceVMPerformanceMonitor.AddCounter(string counterGroup, string counterKey, IEsxWebServicePerformanceCounterStatsType statsType,
                                                           IEsxWebServicePerformanceCounterRollupType rollupType, bool convertToPercentage)
        {
            // The interface enums are converted by name, so their names must match PerfStatsType
            // and PerfSummaryType, or Enum.Parse throws.
            AddCounter(counterGroup, counterKey,
                       (PerfStatsType)Enum.Parse(typeof(PerfStatsType), statsType.ToString()),
                       (PerfSummaryType)Enum.Parse(typeof(PerfSummaryType), rollupType.ToString()),
                       convertToPercentage);
        }

        void IEsxWebServiceVMPerformanceMonitor.ClearCounters()
        {
            PerformanceCounters.Clear();
        }

        void IEsxWebServiceVMPerformanceMonitor.SetExternalEventHandler(IVMPerformanceMonitorExternalEventHandler externalEventHandler)
        {
            this.ExternalEventHandler = externalEventHandler;
        }

        void IEsxWebServiceVMPerformanceMonitor.MonitorVMs(string morIds)
        {
            ((IEsxWebServiceVMPerformanceMonitor)this).StopMonitoringVMs();

            string[] vmMorIds = morIds.Split(',').Select(morId => morId.Trim()).ToArray();
            DatacenterInventoryItemsVM vms = EsxWebService.InventoryPrivate.VirtualMachinesPrivate.GetVMs(vmMorIds);
            string missingMorId = vms.Where(vm => vm.Value == null).Select(vm => vm.Key).FirstOrDefault();
            // Any unknown id aborts before the monitoring state is touched, and the earlier
            // monitoring stays stopped.
            if (missingMorId != null)
            {
                throw new ApplicationException(String.Format("The virtual machine \"{0}\" does not exist.", missingMorId));
            }

            lock (monitoringLock)
            {
                // Match the counters added to ESX's counter keys
                counterInfoByKey = EsxWebService.GetPerformanceMonitorCounters()
                                                .Where(pci => PerformanceCounters.ContainsKey(CreatePerformanceCounterHash(pci.groupInfo.key, pci.nameInfo.key, pci.statsType, pci.rollupType)))
                                                .ToDictionary(pci => pci.key);

                // Query, for each VM, the metrics that it has for those counters
                perfQuerySpecs = vms.Values.Select(vm => new PerfQuerySpec
                                            {
                                                entity = vm.InventoryItem,
                                                metricId = EsxWebService.GetPerformanceMetricIdsForVirtualMachine(vm.InventoryItem, null, RealTimeIntervalId)
                                                                        .Where(metricId => counterInfoByKey.ContainsKey(metricId.counterId)).ToArray(),
                                                intervalId = RealTimeIntervalId,
                                                intervalIdSpecified = true,
                                                maxSample = 1,
                                                maxSampleSpecified = true
                                            }).ToArray();
                monitoredVMs = vms;
            }

            // A due time of 0 fires the first query at once, then every 20 * 1000 = 20000 ms.
            // Timer callbacks run on pool threads and can overlap if a query outlasts the period,
            // so they share monitoringLock.
            monitoringTimer = new Timer(OnMonitoringTimer, null, 0, RealTimeIntervalId * 1000);
        }

        void IEsxWebServiceVMPerformanceMonitor.StopMonitoringVMs()
        {
            if (monitoringTimer != null)
            {
                monitoringTimer.Dispose();
                monitoringTimer = null;
            }
        }

        private void OnMonitoringTimer(object state)
        {
            try
            {
                string xml;
                lock (monitoringLock)
                {
                    // The query runs inside the lock so a concurrent MonitorVMs cannot swap the
                    // VMs, specs and counters mid-query. The handler is called outside it.
                    xml = GetPerformanceXml(monitoredVMs, EsxWebService.QueryPerformance(perfQuerySpecs), counterInfoByKey);
                }
                if (ExternalEventHandler != null)
                {
                    ExternalEventHandler.OnVMPerformanceValuesUpdated(xml);
                }
            }
            catch (Exception ex)
            {
                // Errors go to the handler instead of being thrown, because an unhandled exception
                // in a timer callback would end the process.
                string errorText = ex.GetFullExceptionText();
                EsxWebService.WriteTrace(String.Format("  ERROR: {0}", errorText));

                bool errorIsANetworkError = false;
                // The whole inner-exception chain is walked, and a WebException at any depth
                // counts as a network error.
                for (Exception e = ex; e != null; e = e.InnerException)
                {
                    errorIsANetworkError |= e is WebException;
                }
                if (ExternalEventHandler != null)
                {
                    ExternalEventHandler.OnError(errorText, errorIsANetworkError);
                }
            }
        }

        /// <summary>
        /// Create the performance XML: a Sample per timestamp, holding each VM that has values at that time, with a Metric
        /// node per counter holding a Value per instance
        /// </summary>
        internal string GetPerformanceXml(DatacenterInventoryItemsVM vms, PerfEntityMetricBase[] metrics, Dictionary<int, PerfCounterInfo> counterInfoByKey)
        {
            EsxWebServiceXmlPerformance xmlPerformance = new EsxWebServiceXmlPerformance();
            Dictionary<DateTime, XmlNode> sampleNodes = new Dictionary<DateTime, XmlNode>();

            foreach (PerfEntityMetric entityMetric in metrics.OfType<PerfEntityMetric>())
            {
                DatacenterInventoryItemVM vm = vms[entityMetric.entity.Value];
                for (int i = 0; i < entityMetric.sampleInfo.Length; i++)
                {
                    PerfSampleInfo sampleInfo = entityMetric.sampleInfo[i];
                    XmlNode sampleNode;
                    // VMs sampled at the same timestamp share one Sample node.
                    if (!sampleNodes.TryGetValue(sampleInfo.timestamp, out sampleNode))
                    {
                        sampleNode = xmlPerformance.CreateSampleNode(sampleInfo.timestamp);
                        sampleNodes.Add(sampleInfo.timestamp, sampleNode);
                    }
                    XmlNode vmNode = null;
                    foreach (PerfMetricIntSeries series in entityMetric.value.OfType<PerfMetricIntSeries>())
                    {
                        PerfCounterInfo pci;
                        if (!counterInfoByKey.TryGetValue(series.id.counterId, out pci))
                        {
                            continue;
                        }

                        // Each series holds one value per entry in sampleInfo, so index i is the
                        // same sample.
                        double value = series.value[i];
                        string unit = pci.unitInfo.key;
                        if (PerformanceCounters[CreatePerformanceCounterHash(pci.groupInfo.key, pci.nameInfo.key, pci.statsType, pci.rollupType)])
                        {
                            // milliseconds summed over the sample's interval, as a percentage of that interval
                            value = value * 100 / (sampleInfo.interval * 1000);
                            unit = "percent";
                        }

                        // The VM node is created only when a series is kept, so a VM with no
                        // values at this timestamp gets no node.
                        if (vmNode == null)
                        {
                            vmNode = xmlPerformance.CreateVirtualMachineNode(sampleNode, entityMetric.entity.Value, vm.IpAddress, vm.DnsName, vm.Datacenter.Value);
                        }
                        XmlNode metricNode = xmlPerformance.FindOrCreateMetricNode(vmNode, pci.groupInfo.key, pci.nameInfo.key,
                                                                                   pci.statsType.ToString(), pci.rollupType.ToString(), unit);
                        xmlPerformance.AddMetricValueNode(metricNode, series.id.instance, value);
                    }
                }
            }

            return xmlPerformance.ToXmlString();
        }
    }
}
