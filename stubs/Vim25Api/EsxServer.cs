// Stand-in for the ESX or vCenter server, which commands other machines and is not rebuilt here. It answers from an
// inventory file (stubs/esx-inventory.xml is the one shipped), read anew for each request as a server answers each call:
// the user that may log in, the ServiceContent's references, and the managed objects with their properties by API path
// name and, for virtual machines, their performance metrics with a list of sample values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.Services.Protocols;
using System.Xml;

namespace Vim25Api
{
    /// <summary>
    /// Answers vSphere calls from an inventory XML file. The constructor reads the login, the
    /// ServiceContent references, and each object's properties and metric samples.
    /// RetrieveProperties walks TraversalSpecs outward from each ObjectSpec and keeps the objects
    /// that match a PropertySpec. QueryPerf repeats each metric's sample list across the requested
    /// time steps.
    /// </summary>
    internal class EsxServer
    {
        // The properties whose objects are an object's children in an inventory path
        private static readonly string[] InventoryPathChildren = { "childEntity", "vmFolder", "hostFolder", "datastoreFolder", "networkFolder", "host", "resourcePool" };

        internal class ManagedObject
        {
            internal ManagedObjectReference Reference;
            internal List<DynamicProperty> Properties = new List<DynamicProperty>();
            // Each series holds the file's list of sample values
            internal List<PerfMetricIntSeries> Metrics = new List<PerfMetricIntSeries>();

            internal object Property(string path)
            {
                return Properties.Where(property => property.name == path).Select(property => property.val).FirstOrDefault();
            }
        }

        internal string UserName { get; private set; }
        internal string Password { get; private set; }
        internal ServiceContent ServiceContent { get; private set; }

        private Dictionary<string, ManagedObject> objects = new Dictionary<string, ManagedObject>();
        private Dictionary<string, string> typesById;

        internal EsxServer(string inventoryFileName)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(inventoryFileName);
            UserName = doc.DocumentElement.GetAttribute("userName");
            Password = doc.DocumentElement.GetAttribute("password");

            List<XmlElement> objectElements = doc.DocumentElement.SelectNodes("Object").Cast<XmlElement>().ToList();
            typesById = objectElements.ToDictionary(element => element.GetAttribute("id"), element => element.GetAttribute("type"));

            ServiceContent = new ServiceContent();
            foreach (XmlAttribute attribute in doc.DocumentElement.SelectSingleNode("ServiceContent").Attributes)
            {
                typeof(ServiceContent).GetProperty(attribute.Name).SetValue(ServiceContent, Reference(attribute.Value));
            }

            foreach (XmlElement objectElement in objectElements)
            {
                ManagedObject managedObject = new ManagedObject { Reference = Reference(objectElement.GetAttribute("id")) };
                foreach (XmlElement element in objectElement.ChildNodes.OfType<XmlElement>())
                {
                    if (element.Name == "Metric")
                    {
                        managedObject.Metrics.Add(new PerfMetricIntSeries
                        {
                            id = new PerfMetricId { counterId = int.Parse(element.GetAttribute("counterId")), instance = element.GetAttribute("instance") },
                            value = Words(element.InnerText).Select(long.Parse).ToArray()
                        });
                    }
                    else
                    {
                        managedObject.Properties.Add(new DynamicProperty { name = element.Name, val = Value(element) });
                    }
                }
                objects.Add(managedObject.Reference.Value, managedObject);
            }
        }

        private static string[] Words(string text)
        {
            return text.Split(new[] { ' ', ',', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private ManagedObjectReference Reference(string id)
        {
            return new ManagedObjectReference { type = typesById[id], Value = id };
        }

        // A property's value: a string, unless its type attribute names a System type (Boolean, Int32, Int64, ...),
        // a reference (ref) or references (ref[]) by object id, or a Vim25Api type or array of them
        private object Value(XmlElement element)
        {
            string type = element.GetAttribute("type");
            switch (type)
            {
                case "":
                    return element.InnerText;
                case "ref":
                    return Reference(element.InnerText.Trim());
                case "ref[]":
                    return Words(element.InnerText).Select(Reference).ToArray();
            }

            Type systemType = Type.GetType("System." + type);
            if (systemType != null)
            {
                return Convert.ChangeType(element.InnerText.Trim(), systemType, CultureInfo.InvariantCulture);
            }
            if (type.EndsWith("[]"))
            {
                List<XmlElement> items = element.ChildNodes.OfType<XmlElement>().ToList();
                Array array = Array.CreateInstance(VimType(type.Substring(0, type.Length - 2)), items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    array.SetValue(Create(items[i], VimType(items[i].Name)), i);
                }
                return array;
            }
            return Create(element, VimType(type));
        }

        private static Type VimType(string name)
        {
            return typeof(EsxServer).Assembly.GetType("Vim25Api." + name, true);
        }

        // A Vim25Api object whose properties are the element's attributes (those the type has) and child elements
        private static object Create(XmlElement element, Type type)
        {
            object created = Activator.CreateInstance(type);
            foreach (XmlAttribute attribute in element.Attributes)
            {
                PropertyInfo property = type.GetProperty(attribute.Name);
                if (property != null)
                {
                    property.SetValue(created, property.PropertyType.IsEnum
                                                    ? Enum.Parse(property.PropertyType, attribute.Value)
                                                    : Convert.ChangeType(attribute.Value, property.PropertyType, CultureInfo.InvariantCulture));
                }
            }
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                PropertyInfo property = type.GetProperty(child.Name);
                property.SetValue(created, Create(child, property.PropertyType));
            }
            return created;
        }

        private static ManagedObjectReference[] References(object value)
        {
            if (value is ManagedObjectReference)
            {
                return new[] { (ManagedObjectReference)value };
            }
            return value as ManagedObjectReference[] ?? new ManagedObjectReference[0];
        }

        // A ClusterComputeResource is a ComputeResource
        private static bool IsA(string type, string baseType)
        {
            // Only this one subtype is known here. The real property collector matches a spec's
            // type against the whole managed-object type hierarchy, so there, for example, a
            // ManagedEntity spec also matches folders, hosts and virtual machines.
            return type == baseType || (type == "ClusterComputeResource" && baseType == "ComputeResource");
        }

        internal ManagedObject Find(ManagedObjectReference reference)
        {
            ManagedObject managedObject;
            if (!objects.TryGetValue(reference.Value, out managedObject) || managedObject.Reference.type != reference.type)
            {
                // The real server's ManagedObjectNotFound fault
                throw new SoapException(string.Format("The managed object {0}:{1} does not exist.", reference.type, reference.Value),
                                        SoapException.ClientFaultCode);
            }
            return managedObject;
        }

        // The property collector: from each ObjectSpec's object, follow the TraversalSpecs that fit each object visited,
        // and return the objects of the PropertySpecs' types with the properties asked for
        internal IEnumerable<ObjectContent> RetrieveProperties(PropertyFilterSpec filter)
        {
            Dictionary<string, TraversalSpec> traversalSpecsByName = new Dictionary<string, TraversalSpec>();
            HashSet<string> visited = new HashSet<string>();
            List<ManagedObject> found = new List<ManagedObject>();

            void AddTraversalSpecs(SelectionSpec[] selectSet)
            {
                foreach (TraversalSpec traversalSpec in (selectSet ?? new SelectionSpec[0]).OfType<TraversalSpec>())
                {
                    traversalSpecsByName[traversalSpec.name] = traversalSpec;
                    AddTraversalSpecs(traversalSpec.selectSet);
                }
            }

            void Visit(ManagedObject managedObject, bool skip, SelectionSpec[] selectSet)
            {
                if (!visited.Add(managedObject.Reference.Value))
                {
                    return;
                }
                if (!skip)
                {
                    found.Add(managedObject);
                }
                // A SelectionSpec that holds only a name stands for the TraversalSpec of that name
                foreach (SelectionSpec selectionSpec in selectSet ?? new SelectionSpec[0])
                {
                    TraversalSpec traversalSpec = selectionSpec as TraversalSpec ?? traversalSpecsByName[selectionSpec.name];
                    if (IsA(managedObject.Reference.type, traversalSpec.type))
                    {
                        foreach (ManagedObjectReference reference in References(managedObject.Property(traversalSpec.path)))
                        {
                            Visit(Find(reference), traversalSpec.skip, traversalSpec.selectSet);
                        }
                    }
                }
            }

            foreach (ObjectSpec objectSpec in filter.objectSet)
            {
                AddTraversalSpecs(objectSpec.selectSet);
            }
            foreach (ObjectSpec objectSpec in filter.objectSet)
            {
                Visit(Find(objectSpec.obj), objectSpec.skip, objectSpec.selectSet);
            }

            foreach (ManagedObject managedObject in found)
            {
                PropertySpec propertySpec = filter.propSet.FirstOrDefault(spec => IsA(managedObject.Reference.type, spec.type));
                if (propertySpec != null)
                {
                    DynamicProperty[] properties = propertySpec.all
                        ? managedObject.Properties.ToArray()
                        : (propertySpec.pathSet ?? new string[0]).SelectMany(path => managedObject.Properties.Where(property => property.name == path)).ToArray();
                    // As the proxy reads an answer with no properties: no propSet at all
                    yield return new ObjectContent { obj = managedObject.Reference, propSet = properties.Length > 0 ? properties : null };
                }
            }
        }

        // Walk the path's names down from the root folder
        internal ManagedObjectReference FindByInventoryPath(string inventoryPath)
        {
            ManagedObject managedObject = Find(ServiceContent.rootFolder);
            foreach (string name in inventoryPath.Split('/'))
            {
                managedObject = InventoryPathChildren.SelectMany(path => References(managedObject.Property(path)))
                                                     .Select(Find)
                                                     .FirstOrDefault(child => (child.Property("name") as string) == name);
                if (managedObject == null)
                {
                    return null;
                }
            }
            return managedObject.Reference;
        }

        internal ManagedObjectReference FindVirtualMachine(string propertyPath, string value)
        {
            return objects.Values.Where(managedObject => managedObject.Reference.type == "VirtualMachine" && Equals(managedObject.Property(propertyPath), value))
                                 .Select(managedObject => managedObject.Reference)
                                 .FirstOrDefault();
        }

        // The last maxSample samples of the asked metrics, on the interval's steps up to now: the value of each step is
        // taken from the metric's list of values in turn
        internal PerfEntityMetric QueryPerf(PerfQuerySpec querySpec, DateTime now)
        {
            ManagedObject managedObject = Find(querySpec.entity);
            long intervalTicks = querySpec.intervalId * TimeSpan.TicksPerSecond;
            // The spec's startTime and endTime are never read, so the samples always end at the
            // current step. The real server limits the samples to that time range when it is
            // given.
            long[] steps = Enumerable.Range(1 - querySpec.maxSample, querySpec.maxSample).Select(i => now.Ticks / intervalTicks + i).ToArray();

            return new PerfEntityMetric
            {
                entity = managedObject.Reference,
                sampleInfo = steps.Select(step => new PerfSampleInfo { timestamp = new DateTime(step * intervalTicks), interval = querySpec.intervalId }).ToArray(),
                value = managedObject.Metrics.Where(series => querySpec.metricId.Any(id => id.counterId == series.id.counterId && id.instance == series.id.instance))
                                             .Select(series => new PerfMetricIntSeries { id = series.id, value = steps.Select(step => series.value[step % series.value.Length]).ToArray() })
                                             .ToArray()
            };
        }
    }
}
