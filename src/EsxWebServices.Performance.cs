/*
 * Builds the performance XML: a Samples list of timestamped Sample nodes, each holding
 * VirtualMachine nodes whose Metric nodes hold Value readings. Calls follow that nesting:
 * CreateSampleNode first, then CreateVirtualMachineNode under the returned sample, then
 * FindOrCreateMetricNode under the VM, then AddMetricValueNode for each reading. All nodes are
 * created from the base class's shared doc, which starts from the template below.
 */
using System;
using System.Xml;
using System.Xml.XPath;

namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    internal class EsxWebServiceXmlPerformance : EsxWebServiceXmlBase
    {
        /// <summary>
        /// The template fixes the /Esx/Performance/Samples path that GetSamplesNode selects.
        /// </summary>
        private const string xmlTemplate = "<Esx XmlVersion=\"1\"> <Performance>   <Samples>   </Samples> </Performance></Esx>";

        internal override string GetXmlTemplate()
        {
            return xmlTemplate;
        }

        internal XmlNode GetSamplesNode()
        {
            return doc.DocumentElement.SelectSingleNode("/Esx/Performance/Samples");
        }

        internal XmlNode CreateSampleNode(DateTime timestamp)
        {
            XmlNode newSampleNode = doc.CreateElement("Sample");
            GetSamplesNode().AppendChild(newSampleNode);
            // ToOADate gives an OLE Automation date as a double. ToString uses the current
            // culture, so a comma decimal separator is swapped for a dot, e.g. "45000,5" becomes
            // "45000.5".
            AddAttributeToNode(newSampleNode, "Timestamp", timestamp.ToOADate().ToString().Replace(",","."));
            return newSampleNode;
        }

        internal XmlNode CreateVirtualMachineNode(XmlNode xmlNodeSample,
                                                  string vmMorId,
                                                  string vmIpAddress,
                                                  string vmDnsName,
                                                  string datacenterMorId)
        {
            // The element name is the enum member's text, "VirtualMachine". A new node is appended
            // on every call, with no check for an existing node for the same VM.
            XmlNode newVirtualMachineNode = doc.CreateElement(EsxWebServiceConstants.ManagedObjectReferenceType.VirtualMachine.ToString());
            xmlNodeSample.AppendChild(newVirtualMachineNode);
            AddAttributeToNode(newVirtualMachineNode, "ManagedObjectReferenceId", vmMorId);
            AddAttributeToNode(newVirtualMachineNode, "DatacenterManagedObjectReferenceId", datacenterMorId);
            AddAttributeToNode(newVirtualMachineNode, "IpAddress", vmIpAddress);
            AddAttributeToNode(newVirtualMachineNode, "DnsName", vmDnsName);
            return newVirtualMachineNode;
        }

        internal XmlNode FindOrCreateMetricNode(XmlNode xmlNodeVM,
                                                string groupKey,
                                                string metricKey,
                                                string statsType,
                                                string rollupType,
                                                string units)
        {
            // A metric node is reused only when all five attributes match; a difference in any
            // one, such as the rollup type, creates a separate Metric. The path is relative, so
            // only direct children of this VM node are searched.
            string xpath = String.Format("Metric[@GroupKey=\"{0}\" and @MetricKey=\"{1}\" and @StatsType=\"{2}\" and @RollupType=\"{3}\" and @Unit=\"{4}\"]", 
                                                        groupKey, 
                                                        metricKey,
                                                        statsType,
                                                        rollupType,
                                                        units);
                                                        

            XmlNode xmlNodeMetric = xmlNodeVM.SelectSingleNode(xpath);

            if (xmlNodeMetric == null)
            {
                // Create an <Metric> node
                xmlNodeMetric = doc.CreateElement("Metric");
                xmlNodeVM.AppendChild(xmlNodeMetric);

                AddAttributeToNode(xmlNodeMetric, "GroupKey", groupKey);
                AddAttributeToNode(xmlNodeMetric, "MetricKey", metricKey);
                AddAttributeToNode(xmlNodeMetric, "StatsType", statsType);
                AddAttributeToNode(xmlNodeMetric, "RollupType", rollupType);
                AddAttributeToNode(xmlNodeMetric, "Unit", units);
            }

            return xmlNodeMetric;
        }


        internal XmlNode AddMetricValueNode(XmlNode xmlMetricNode,
                                            string instance,
                                            double metricValue)
        {
            XmlNode xmlNodeValue = doc.CreateElement("Value");
            xmlMetricNode.AppendChild(xmlNodeValue);
            // The invariant culture keeps '.' as the decimal separator, so 12.5 becomes "12.5"
            // under any culture. Each call appends, so repeated readings add further Value nodes.
            xmlNodeValue.InnerText = metricValue.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // An empty instance string adds no Instance attribute; any other value is recorded on
            // the Value node.
            if (instance != "")
            {
                AddAttributeToNode(xmlNodeValue, "Instance", instance);
            }

            return xmlNodeValue;
        }
    }
}
