/*
 * Turns arrays of performance counter infos, metric ids and entity metrics into XML and back,
 * using reflection over public properties so the objects can be replayed in tests. When writing,
 * each object node records its type name and a short assembly name, and each assembly is listed
 * once under /Esx/Assemblies. When reading, the assembly is looked up by that short name, loaded
 * by its full name, and the type is created before its properties are filled. The ToXml methods
 * append to the inherited doc, which must already contain /Esx/Items, and return all of it; the
 * XmlTo methods replace doc with the parsed input.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Reflection;
using System.Collections.Generic;

namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    internal class EsxWebServiceXmlTesting : EsxWebServiceXmlBase
    {
        /// <summary>
        /// Empty skeleton returned by GetXmlTemplate: Assemblies collects one entry per assembly
        /// and Items holds the serialized objects.
        /// </summary>
        private const string xmlTemplate = "<Esx XmlVersion=\"1\"> " +
                                           "<Assemblies> " +
                                           "</Assemblies> " +
                                           "<Items> " +
                                           "</Items>" +
                                           "</Esx>";

        /// <summary>
        /// Marker text written for a null value; on reading, an element whose content equals it is
        /// not parsed, so the property keeps its default or the array slot receives null.
        /// </summary>
        private const string NULL_VALUE = "[null]";

        internal override string GetXmlTemplate()
        {
            return xmlTemplate;
        }

        private void AddTypeInformationToXmlNode(XmlNode xmlNode, Type type)
        {
            // Primitives, strings and DateTime carry no type attributes because the declared
            // property type is enough to read them back; enums, arrays and classes do get them.
            if (!type.IsPrimitive && type != typeof(System.DateTime) && type != typeof(string))
            {
                XmlNode xmlNodeAssemblies = doc.DocumentElement.SelectSingleNode("/Esx/Assemblies");
                string fullAssemblyName = type.Assembly.FullName;
                string shortAssemblyName = type.Assembly.GetName().Name;
                XmlNode xmlNodeAssembly = xmlNodeAssemblies.SelectSingleNode(string.Format("Assembly[@FullName=\"{0}\"]", fullAssemblyName));
                // Assemblies are keyed by full name, so serializing many objects from one assembly
                // adds only one Assembly element.
                if (xmlNodeAssembly == null)
                {
                    // This assembly is not yet present; add it.
                    xmlNodeAssembly = doc.CreateElement("Assembly");
                    AddAttributeToNode(xmlNodeAssembly, "Name", shortAssemblyName);
                    AddAttributeToNode(xmlNodeAssembly, "FullName", fullAssemblyName);
                    xmlNodeAssemblies.AppendChild(xmlNodeAssembly);
                }

                AddAttributeToNode(xmlNode, "Type", type.FullName);
                AddAttributeToNode(xmlNode, "AssemblyName", shortAssemblyName);
            }
        }

        private Type GetTypeInformationFromXmlNode(XmlNode xmlNode)
        {
            XmlNode xmlNodeAssemblies = doc.DocumentElement.SelectSingleNode("/Esx/Assemblies");
            // Requires both attributes, which AddTypeInformationToXmlNode writes for every node
            // that is not a primitive, string or DateTime; XmlToObjectProperties calls this only
            // on such nodes.
            string shortAssemblyName = xmlNode.Attributes.GetNamedItem("AssemblyName").InnerText;
            string typeName = xmlNode.Attributes.GetNamedItem("Type").InnerText;

            // Maps the short name back to the full display name so Assembly.Load binds to that
            // exact identity.
            XmlNode xmlNodeAssembly = xmlNodeAssemblies.SelectSingleNode(string.Format("Assembly[@Name=\"{0}\"]", shortAssemblyName));
            string longAssemblyName = xmlNodeAssembly.Attributes.GetNamedItem("FullName").InnerText;

            Assembly assembly = Assembly.Load(longAssemblyName);
            if (assembly == null)
            {
                throw new System.ApplicationException(string.Format("Unable to load the assembly \"{0}\".", longAssemblyName));
            }

            // With throwOnError true a missing type throws TypeLoadException from this call;
            // ignoreCase false requires the full type name to match exactly.
            Type type = assembly.GetType(typeName, true, false);
            if (type == null)
            {
                throw new System.ApplicationException(string.Format("Unable to load the type \"{0}\" from assembly \"{1}\".",
                    typeName, longAssemblyName));
            }

            return type;
        }

        internal string PerfCounterInfoArrayToXml(Vim25Api.PerfCounterInfo[] pcis)
        {
            XmlNode xmlNodeItems = doc.DocumentElement.SelectSingleNode("/Esx/Items");
            // Each item records its runtime type, so a derived counter info is recreated as that
            // same type when read back.
            foreach (Vim25Api.PerfCounterInfo pci in pcis)
            {
                XmlNode xmlNodePerfInfoCounter = doc.CreateElement("PerfInfoCounter");
                AddTypeInformationToXmlNode(xmlNodePerfInfoCounter, pci.GetType());
                xmlNodeItems.AppendChild(xmlNodePerfInfoCounter);

                ObjectPropertiesToXml(xmlNodePerfInfoCounter, pci);
            }

            // Returns the whole document, including anything appended earlier to the same doc.
            return doc.OuterXml;
        }

        internal Vim25Api.PerfCounterInfo[] XmlToPerfCounterInfoArray(string xml)
        {
            List<Vim25Api.PerfCounterInfo> pcis = new List<Vim25Api.PerfCounterInfo>();

            // Replaces the shared doc, so a later ToXml call on this instance appends into the
            // parsed input.
            doc = new XmlDocument();
            doc.LoadXml(xml);

            // Only PerfInfoCounter elements are read; items of other kinds in the same document
            // are ignored.
            XmlNodeList xmlNodes = doc.DocumentElement.SelectNodes("/Esx/Items/PerfInfoCounter");
            foreach (XmlNode xmlNode in xmlNodes)
            {
                // The as cast stores null when an item's recorded type is not a PerfCounterInfo.
                Vim25Api.PerfCounterInfo pci = XmlToObjectProperties(xmlNode) as Vim25Api.PerfCounterInfo;
                pcis.Add(pci);
            }

            return pcis.ToArray();
        }

        internal string PerfMetricIdsArrayToXml(Vim25Api.PerfMetricId[] perfMetricIds)
        {
            XmlNode xmlNodeItems = doc.DocumentElement.SelectSingleNode("/Esx/Items");
            foreach (Vim25Api.PerfMetricId perfMetricId in perfMetricIds)
            {
                XmlNode xmlNodePerfMetricId = doc.CreateElement("PerfMetricId");
                AddTypeInformationToXmlNode(xmlNodePerfMetricId, perfMetricId.GetType());
                xmlNodeItems.AppendChild(xmlNodePerfMetricId);

                ObjectPropertiesToXml(xmlNodePerfMetricId, perfMetricId);
            }

            return doc.OuterXml;
        }

        internal Vim25Api.PerfMetricId[] XmlToPerfMetricIdArray(string xml)
        {
            List<Vim25Api.PerfMetricId> perfMetricIds = new List<Vim25Api.PerfMetricId>();

            doc = new XmlDocument();
            doc.LoadXml(xml);

            XmlNodeList xmlNodes = doc.DocumentElement.SelectNodes("/Esx/Items/PerfMetricId");
            foreach (XmlNode xmlNode in xmlNodes)
            {
                // A recorded type that is not a PerfMetricId is stored as null by the as cast.
                Vim25Api.PerfMetricId perfMetricId = XmlToObjectProperties(xmlNode) as Vim25Api.PerfMetricId;
                perfMetricIds.Add(perfMetricId);
            }

            return perfMetricIds.ToArray();
        }

        internal string PerfEntityMetricArrayToXml(Vim25Api.PerfEntityMetricBase[] perfEntityMetrics)
        {
            XmlNode xmlNodeItems = doc.DocumentElement.SelectSingleNode("/Esx/Items");
            foreach (Vim25Api.PerfEntityMetricBase perfEntityMetric in perfEntityMetrics)
            {
                XmlNode xmlNodePerfEntityMetric = doc.CreateElement("PerfEntityMetric");
                AddTypeInformationToXmlNode(xmlNodePerfEntityMetric, perfEntityMetric.GetType());
                xmlNodeItems.AppendChild(xmlNodePerfEntityMetric);

                ObjectPropertiesToXml(xmlNodePerfEntityMetric, perfEntityMetric);
            }

            return doc.OuterXml;
        }

        internal Vim25Api.PerfEntityMetricBase[] XmlToPerfEntityMetricArray(string xml)
        {
            List<Vim25Api.PerfEntityMetricBase> perfEntityMetrics = new List<Vim25Api.PerfEntityMetricBase>();

            doc = new XmlDocument();
            doc.LoadXml(xml);

            // Only PerfEntityMetric elements are read, whatever other items the document holds.
            XmlNodeList xmlNodes = doc.DocumentElement.SelectNodes("/Esx/Items/PerfEntityMetric");
            foreach (XmlNode xmlNode in xmlNodes)
            {
                Vim25Api.PerfEntityMetricBase perfEntityMetric = XmlToObjectProperties(xmlNode) as Vim25Api.PerfEntityMetricBase;
                perfEntityMetrics.Add(perfEntityMetric);
            }

            return perfEntityMetrics.ToArray();
        }

        // Uses reflection to read all the properties of the object and store
        // them as nodes under the specified xmlnode.
        private void ObjectPropertiesToXml(XmlNode xmlNodeObj, object obj)
        {
            // Keeps only public instance properties that can be both read and written, which are
            // the ones XmlToObjectProperties can later set.
            PropertyInfo[] propInfos = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo propInfo in propInfos)
            {
                if (propInfo.CanRead && propInfo.CanWrite)
                {
                    string propertyName = propInfo.Name;
                    // The element is named after the property, which is how the reader finds it
                    // with SelectSingleNode.
                    XmlNode xmlNodeProp = doc.CreateElement(propertyName);
                    // The type recorded here is the declared property type, not the value's
                    // runtime type; runtime types are recorded only for top-level items and array
                    // elements.
                    AddTypeInformationToXmlNode(xmlNodeProp, propInfo.PropertyType);
                    xmlNodeObj.AppendChild(xmlNodeProp);

                    object val = propInfo.GetValue(obj, null);
                    if (val == null)
                    {
                        xmlNodeProp.InnerText = NULL_VALUE;
                    }
                    else
                    {
                        // ValueType also covers enums and structs, written through ToString; for
                        // an enum that is its member name, which Enum.Parse reads back.
                        if (val is ValueType || val is string)
                        {
                            if (val is System.DateTime)
                            {
                                // Written as an OLE Automation date in invariant culture so the
                                // decimal point does not depend on the machine locale. For
                                // example, noon on 1 January 1900 becomes 2.5, day 0 being 30
                                // December 1899; the round trip keeps millisecond precision.
                                xmlNodeProp.InnerText = ((DateTime)val).ToOADate().ToString(CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                xmlNodeProp.InnerText = val.ToString();
                            }
                        }
                        else if (propInfo.PropertyType.IsArray)
                        {
                            // Elements become children named like the property itself: a property
                            // value holding 3 and 5 is written as a value element with two value
                            // children containing 3 and 5.
                            AddAttributeToNode(xmlNodeProp, "IsArray", "true");
                            Type elementType = propInfo.PropertyType.GetElementType();
                            // Enums count as simple here and are written as text; the reader
                            // handles them in a separate branch.
                            bool propIsOfPrimitiveType = elementType.IsPrimitive || elementType.IsEnum || elementType == typeof(string) || elementType == typeof(DateTime);
                            foreach (object arrayItem in val as Array)
                            {
                                XmlNode xmlNodePropArray = doc.CreateElement(propInfo.Name);
                                // Each element records its runtime type, so mixed derived types in
                                // one array survive the round trip.
                                AddTypeInformationToXmlNode(xmlNodePropArray, arrayItem.GetType());
                                xmlNodeProp.AppendChild(xmlNodePropArray);
                                if (propIsOfPrimitiveType)
                                {
                                    if (elementType == typeof(DateTime))
                                    {
                                        xmlNodePropArray.InnerText = ((DateTime)arrayItem).ToOADate().ToString(CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        xmlNodePropArray.InnerText = arrayItem.ToString();
                                    }
                                }
                                else
                                {
                                    // Class-typed elements are serialized recursively into their
                                    // own child element.
                                    ObjectPropertiesToXml(xmlNodePropArray, arrayItem);
                                }
                            }
                        }
                        else
                        {
                            ObjectPropertiesToXml(xmlNodeProp, val);
                        }
                    }
                }
            }
        }

        // Creates new objects according imformation we read from provided XML.
        private object XmlToObjectProperties(XmlNode xmlNode)
        {
            Type type = GetTypeInformationFromXmlNode(xmlNode);
            // Activator.CreateInstance needs a public parameterless constructor on the recorded
            // type.
            object res = Activator.CreateInstance(type);

            PropertyInfo[] propInfos = res.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo propInfo in propInfos)
            {
                // Read-only properties are skipped, and a property with no matching element keeps
                // the value the constructor gave it.
                if (propInfo.CanWrite)
                {
                    XmlNode xmlNodeProp = xmlNode.SelectSingleNode(propInfo.Name);
                    if (xmlNodeProp != null)
                    {
                        if (propInfo.PropertyType.IsArray)
                        {
                            Type elementType = propInfo.PropertyType.GetElementType();
                            // Enums and DateTime are tested first below, so this flag covers only
                            // primitives and strings.
                            bool propIsOfPrimitiveType = elementType.IsPrimitive || elementType == typeof(string);
                            // Selects only the direct children that carry the property's own name,
                            // the layout the writer produced.
                            XmlNodeList xmlNodes = xmlNodeProp.SelectNodes(xmlNodeProp.Name);
                            Array array = Array.CreateInstance(elementType, xmlNodes.Count);
                            int i = 0;
                            foreach (XmlNode xmlNodeTemp in xmlNodes)
                            {
                                object val = null;
                                // A [null] entry is stored as null rather than parsed.
                                if (xmlNodeTemp.InnerXml != NULL_VALUE)
                                {
                                    if (elementType.IsEnum)
                                    {
                                        val = Enum.Parse(elementType, xmlNodeTemp.InnerText);
                                    }
                                    else if (elementType == typeof(DateTime))
                                    {
                                        // Reverses the writer's OLE Automation encoding, parsing
                                        // with invariant culture to match it.
                                        val = DateTime.FromOADate(Double.Parse(xmlNodeTemp.InnerText, CultureInfo.InvariantCulture));
                                    }
                                    else if (propIsOfPrimitiveType)
                                    {
                                        val = Convert.ChangeType(xmlNodeTemp.InnerText, elementType);
                                    }
                                    else
                                    {
                                        val = XmlToObjectProperties(xmlNodeTemp);
                                    }
                                }

                                array.SetValue(val, i);
                                ++i;
                            }
                            propInfo.SetValue(res, array, null);
                        }
                        else if (propInfo.PropertyType.IsPrimitive || propInfo.PropertyType == typeof(string) || propInfo.PropertyType == typeof(DateTime))
                        {
                            // A [null] marker leaves the property at its default instead of being
                            // converted.
                            if (xmlNodeProp.InnerXml != NULL_VALUE)
                            {
                                if (propInfo.PropertyType == typeof(DateTime))
                                {
                                    DateTime dt = DateTime.FromOADate(Double.Parse(xmlNodeProp.InnerText, CultureInfo.InvariantCulture));
                                    propInfo.SetValue(res, dt, null);
                                }
                                else
                                {
                                    object val = Convert.ChangeType(xmlNodeProp.InnerText, propInfo.PropertyType);
                                    propInfo.SetValue(res, val, null);
                                }
                            }
                        }
                        else if (propInfo.PropertyType.IsEnum)
                        {
                            // Parsed from the member name the writer produced with ToString.
                            object val = Enum.Parse(propInfo.PropertyType, xmlNodeProp.InnerText);
                            propInfo.SetValue(res, val, null);
                        }
                        else
                        {
                            // Any other type, including nested classes, is rebuilt recursively
                            // from the type attributes on its own element, which name the declared
                            // property type.
                            object val = XmlToObjectProperties(xmlNodeProp);
                            propInfo.SetValue(res, val, null);
                        }
                    }
                }
            }

            return res;
        }
    }
}
