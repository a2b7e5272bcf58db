/*
 * Base class for XML documents built from ESX property data. The constructor loads the template
 * that the subclass returns from GetXmlTemplate into doc. ObjectContent records are then appended
 * as elements named after their reference type, with a ManagedObjectReferenceId attribute and one
 * Property child (Name, Type, Value) for each DynamicProperty. GetPropertyValueByName reads those
 * values back, and ToXmlString and SaveToFile serialize the document.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using LorleFen.Spotlight.DatasourceEsx;
using Vim25Api;

namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    internal abstract class EsxWebServiceXmlBase
    {
        /// <summary>
        /// The document that all append and read methods work on; it is created and loaded once, in
        /// the constructor.
        /// </summary>
        internal XmlDocument doc;

        internal abstract string GetXmlTemplate();

        /// <summary>
        /// GetXmlTemplate is a virtual call made from the base constructor, so it runs before the
        /// subclass constructor body; an override must not rely on fields that body sets.
        /// </summary>
        public EsxWebServiceXmlBase()
        {
            doc = new XmlDocument();
            doc.LoadXml(GetXmlTemplate());
        }

        internal XmlAttribute AddAttributeToNode(XmlNode xmlNode, string attributeName, string attributeValue)
        {
            XmlAttribute xmlAttribute = doc.CreateAttribute(attributeName);
            xmlAttribute.Value = attributeValue;
            xmlNode.Attributes.Append(xmlAttribute);

            return xmlAttribute;
        }

        public void AppendObjectContentArray(ObjectContent[] objectContent, XmlNode parentXmlNode)
        {
            foreach (ObjectContent oc in objectContent)
            {
                AppendObjectContent(oc, parentXmlNode);
            }
        }

        internal virtual XmlElement AppendObjectContent(ObjectContent objectContent, XmlNode parentXmlNode)
        {
            // A record with a null obj becomes an element named "unknown" and gets no id
            // attribute.
            string objContentName = objectContent.obj == null ? "unknown" : objectContent.obj.type;
            
            XmlElement objectContentNode = doc.CreateElement(objContentName);
            parentXmlNode.AppendChild(objectContentNode);

            if (objectContent.obj != null)
            {
                AddAttributeToNode(objectContentNode, "ManagedObjectReferenceId", objectContent.obj.Value);
            }

            AppendObjectContentProperties(objectContentNode, objectContent);

            return objectContentNode;
        }

        internal virtual void AppendObjectContentProperties(XmlNode objectContentNode, ObjectContent objectContent)
        {
            // propSet must not be null, because a foreach over a null array throws.
            foreach (DynamicProperty dynamicProperty in objectContent.propSet)
            {
                AppendObjectContentProperty(objectContentNode, dynamicProperty);
            }
        }

        /// <summary>
        /// Apply a predetermined encoding format to target VC's 'name' property value, so that inventory relevant 
        /// parts of the name value are guaranteed not to have any embedded '/' or '\' characters
        /// </summary>
        /// <param name="namePropertyValue"></param>
        /// <returns>a modified string with these characters replaced with preset strings</returns>
        internal string EncodeNamePropertyValue(string namePropertyValue)
        {
            // Percent signs are escaped first so that the % added by the later replacements is not
            // escaped again; for example "a/b%" becomes "a/b%25" and then "a%2fb%25".
            string modifiedNameValue = namePropertyValue;

            if (modifiedNameValue.Contains('/') || modifiedNameValue.Contains('\\') || modifiedNameValue.Contains('%'))
            {
                modifiedNameValue = modifiedNameValue.Replace("%", "%25");
                modifiedNameValue = modifiedNameValue.Replace("/", "%2f");
                modifiedNameValue = modifiedNameValue.Replace("\\", "%5c");
            }

            return modifiedNameValue;
        }

        internal string DecodeNamePropertyValue(string namePropertyValue)
        {
            string modifiedNameValue = namePropertyValue;

            // Both letter cases are accepted, and %25 is decoded last so that "%252f" yields "%2f"
            // and not "/".
            if (modifiedNameValue.Contains('%'))
            {
                modifiedNameValue = modifiedNameValue.Replace("%2f", "/");
                modifiedNameValue = modifiedNameValue.Replace("%2F", "/");
                modifiedNameValue = modifiedNameValue.Replace("%5c", "\\");
                modifiedNameValue = modifiedNameValue.Replace("%5C", "\\");
                modifiedNameValue = modifiedNameValue.Replace("%25", "%");
            }

            return modifiedNameValue;
        }
        
        internal virtual void AppendObjectContentProperty(XmlNode objectContentNode, DynamicProperty dynamicProperty)
        {
            string propName = dynamicProperty.name;
            // val must not be null, since GetType and ToString are called on it; Type holds the
            // CLR full name, such as System.Int64 for a long capacity.
            string propType = dynamicProperty.val.GetType().FullName;
            string propValue = dynamicProperty.val.ToString();

            // The match is case-insensitive, so "Name" and "NAME" are decoded too.
            if (propName.Equals("name", StringComparison.InvariantCultureIgnoreCase))
            {
                propValue = DecodeNamePropertyValue(propValue);
            }

            if (dynamicProperty.val is ManagedObjectReference)
            {
                ManagedObjectReference mor = (ManagedObjectReference)dynamicProperty.val;
                // For a single reference, the reference type is appended to the Type text after a
                // colon, and Value becomes the reference id and not its ToString.
                propType = propType + ":" + mor.type;
                propValue = mor.Value;
            }
            else if (dynamicProperty.val is ManagedObjectReference[])
            {
                ManagedObjectReference[] mors = (ManagedObjectReference[])dynamicProperty.val;

                //perform aggregate of value
                propValue = mors.Aggregate(string.Empty, (csv, mor) => { return csv += (csv.Length > 0 ? "," : "") + mor.Value; });
            }

            AppendProperty(objectContentNode, propName, propType, propValue);
        }
        
        internal void AppendProperty(XmlNode xmlNode, string propertyName, string propertyType, string propertyValue)
        {
            // Each property becomes Property with Name, Type and Value children, in that order;
            // GetPropertyValueByName depends on the Name and Value elements.
            XmlElement property = doc.CreateElement("Property");
            xmlNode.AppendChild(property);

            XmlNode name = doc.CreateElement("Name");
            XmlNode type = doc.CreateElement("Type");
            XmlNode value = doc.CreateElement("Value");

            name.InnerText = propertyName;
            type.InnerText = propertyType;
            value.InnerText = propertyValue;

            property.AppendChild(name);
            property.AppendChild(type);
            property.AppendChild(value);
        }

        internal virtual string GetPropertyValueByName(XmlNode node, string propertyName, string defaultValue)
        {
            string propertyValue = defaultValue;
            // Finds the first Property child whose Name text equals propertyName. The default
            // value is returned when that Property or its Value is missing, while an empty Value
            // returns "".
            XmlNode propertyNode = node.SelectSingleNode(string.Format("Property[Name=\"{0}\"]", propertyName));

            if (propertyNode != null)
            {
                XmlNode valueNode = propertyNode.SelectSingleNode("Value");

                if (valueNode != null)
                {
                    propertyValue = valueNode.InnerText;
                }
            }

            return propertyValue;
        }

        public string ToXmlString()
        {
            // OuterXml has no indentation; SaveToFile is the method that writes indented output.
            return doc.OuterXml;
        }

        public void SaveToFile(string fileName)
        {
            // Any existing file is deleted first. The writer uses UTF-8 with indented formatting,
            // and the using block disposes it, which closes the file.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            using (XmlTextWriter xmlTextWriter = new XmlTextWriter(fileName, Encoding.UTF8))
            {
                xmlTextWriter.Formatting = Formatting.Indented;
                doc.Save(xmlTextWriter);
            }
        }
    }
}
