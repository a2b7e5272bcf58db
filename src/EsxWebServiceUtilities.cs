/*
 * Wraps single-object property reads on the vSphere web service, plus small lookups on their
 * results. GetObjectProperties builds a one-object PropertyFilterSpec with no traversal and calls
 * RetrieveProperties. GetDynamicProperty uses it to fetch one named property and unwrap its value,
 * while GetObjectContentValue picks a value out of an ObjectContent already retrieved.
 * GetCurrentMethodName reads the call stack to name its caller.
 */
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;

using Vim25Api;

namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    static class EsxWebServiceUtilities
    {
        /// <summary>
        /// Get the object properties of one or more inventory objects such as Datacenters or VirtualMachines
        /// </summary>
        public static ObjectContent[] GetObjectProperties(VimService vimService,
                                                          ServiceContent serviceContent,
                                                          ManagedObjectReference collector,
                                                          ManagedObjectReference mobj,
                                                          String[] properties)
        {
            // A null object yields null without calling the server, and GetDynamicProperty then
            // returns null as well.
            if (mobj == null)
            {
                return null;
            }

            ManagedObjectReference collectorToUse = collector;
            // When no collector is given, the service's default property collector from
            // ServiceContent is used.
            if (collectorToUse == null)
            {
                collectorToUse = serviceContent.propertyCollector;
            }

            PropertyFilterSpec[] propFilterSpecArray = new PropertyFilterSpec[1];
            propFilterSpecArray[0] = new PropertyFilterSpec();

            //Specify the properties of the ManagedObjectReference to retrieve
            propFilterSpecArray[0].propSet = new PropertySpec[1];
            propFilterSpecArray[0].propSet[0] = new PropertySpec();
            // No paths means all properties: a null or empty array sets all to true, while
            // {"name"} sets it false and asks only for name.
            propFilterSpecArray[0].propSet[0].all = (properties == null || properties.Length == 0);
            // In the generated proxy, allSpecified decides whether all is serialized at all, so
            // the flag is sent only when it is true.
            propFilterSpecArray[0].propSet[0].allSpecified = propFilterSpecArray[0].propSet[0].all;
            // The property type is taken from the object itself, so the single spec matches the
            // object being read.
            propFilterSpecArray[0].propSet[0].type = mobj.type;
            propFilterSpecArray[0].propSet[0].pathSet = properties;

            // Start location of search
            propFilterSpecArray[0].objectSet = new ObjectSpec[1];
            propFilterSpecArray[0].objectSet[0] = new ObjectSpec();
            propFilterSpecArray[0].objectSet[0].obj = mobj;
            // No selectSet is given, so nothing is traversed and the result holds at most this one
            // object's properties.
            propFilterSpecArray[0].objectSet[0].skip = false;

            return vimService.RetrieveProperties(collectorToUse, propFilterSpecArray);
        }   // EsxWebServiceUtilities.GetObjectProperties()

        /// <summary>
        /// Using the vim.ObjectContent.propSet[] array, return the instance of a search criteria object (e.g. access the value of a name property)
        /// </summary>
        public static object GetDynamicProperty(VimService vimService,
                                                ServiceContent serviceContent,
                                                ManagedObjectReference mor,
                                                string propertyName)
        {
            // Handle an entity's property set.
            ObjectContent[] ocary = GetObjectProperties(vimService: vimService,
                                                        serviceContent: serviceContent,
                                                        collector: null,
                                                        mobj: mor,
                                                        properties: new string[] { propertyName });

            object dynamicPropertyValue = null;
            if (ocary != null)
            {
                // Only one object and one path were requested, so the first ObjectContent and its
                // first DynamicProperty hold the value asked for. A null propSet leaves the result
                // null.
                DynamicProperty[] propertySetArray = ocary[0].propSet;
                if (propertySetArray != null)
                {
                    DynamicProperty dp = propertySetArray[0];
                    string typename = dp.val.GetType().FullName;       // e.g. vim.Int64

                    // The value is returned unconverted, exactly as the proxy deserialized it.
                    dynamicPropertyValue = dp.val;
                }
            }
            return dynamicPropertyValue;
        }   // EsxWebServiceUtilities.GetDynamicProperty()

        /// <summary>
        /// Return the name of the method in which this member is being executed.
        /// </summary>
        public static string GetCurrentMethodName()
        {
            StackTrace st = new StackTrace(true);
            // Frame 0 is this method, so frame 1 is its caller; a call from Foo.Bar returns
            // "Foo.Bar()".
            var method = st.GetFrame(1).GetMethod();
            return String.Format("{0}.{1}()", method.DeclaringType.Name, method.Name);
        }   // EsxWebServiceUtilities.GetCurrentMethodName()


        /// <summary>
        /// Picks one property out of an already fetched ObjectContent without another server call.
        /// </summary>
        public static object GetObjectContentValue(ObjectContent objectContent, string propertyName)
        {
            // Names match ignoring case, so "Name" finds "name". The first match's value is
            // returned, or null when no entry has that name.
            return objectContent.propSet
                                .Where(propSetItem => propSetItem.name.Equals(propertyName, StringComparison.CurrentCultureIgnoreCase))
                                .Select(propSetItem => propSetItem.val).FirstOrDefault();
        }

    }   // EsxWebServiceUtilities
}
