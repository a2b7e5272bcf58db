/*
 * Builds the PropertyCollector filter spec that searches the vSphere inventory for objects of one
 * type and reads chosen properties of each. CreatePropertyFilterSpec makes nine named traversal
 * specs through CreateTraversalSpec. It links them to one another by name through selectSet, so
 * that folders, datacenters, compute resources and resource pools lead on to their children. It
 * then places all of them on one ObjectSpec anchored at the starting object, and a single
 * PropertySpec limits the result to the requested type and property paths. The spec is only built
 * here, not sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Moq;

namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    using Vim25Api;
    using QTrace = Shared.Common.QTrace;
    using System.Security.Cryptography.X509Certificates;
    using System.Net.Security;

    /// <summary>
    /// Extension helpers on EsxWebService; only CreatePropertyFilterSpec is visible outside the
    /// class.
    /// </summary>
    internal static class EsxWebServiceBuilder
    {
        /// <summary>
        /// Makes one unlinked traversal step: from an object of the given type, follow the named
        /// property. Its selectSet is left unset, so the walk stops at whatever that property
        /// points to unless further specs are linked to it by name.
        /// </summary>
        private static TraversalSpec CreateTraversalSpec(string name,
                                                         EsxWebServiceConstants.ManagedObjectReferenceType morTypeToTraverseFrom,
                                                         string destinationPropertyNameToTraverseTo)
        {
            // Traversal spec for data source objects
            TraversalSpec ts = new TraversalSpec();
            // The name is how other specs' SelectionSpec entries refer back to this one, so names
            // must be unique within one filter.
            ts.name = name;
            // The type is the enum member's text, e.g. Datacenter becomes "Datacenter". It must
            // match the server's managed object type for the step to apply.
            ts.type = morTypeToTraverseFrom.ToString();
            // The path is a property of that type holding one or more references, such as a
            // Datacenter's hostFolder.
            ts.path = destinationPropertyNameToTraverseTo;
            // With skip false, the objects reached through the path are themselves checked against
            // the PropertySpec type and can appear in the result, rather than only being passed
            // through.
            ts.skip = false;

            return ts;
        }

        /// <summary>
        /// Create a property filter spec that traverses the inventory from the given object (or the root folder)
        /// and selects the given properties of objects of the given type
        /// </summary>
        public static PropertyFilterSpec
                            CreatePropertyFilterSpec(this EsxWebService esxWebService,
                                                     ManagedObjectReference morToStartTraversalFrom,
                                                     EsxWebServiceConstants.ManagedObjectReferenceType managedObjectReferenceType,
                                                     string[] propertySpecPath)
        {
            // Traversal spec from data source object to Datacenter object.
            TraversalSpec tspecDatacenter1 = CreateTraversalSpec(name: "TraverseDC1",
                                            morTypeToTraverseFrom: EsxWebServiceConstants.ManagedObjectReferenceType.Datacenter,
                                            destinationPropertyNameToTraverseTo: EsxWebServiceConstants.DatacenterPropertyName.hostFolder.ToString());

            // vmFolder leads to the folder tree holding virtual machines, and hostFolder above
            // leads to the tree holding compute resources.
            TraversalSpec tspecDatacenter2 = CreateTraversalSpec(name: "TraverseDC2",
                                            morTypeToTraverseFrom: EsxWebServiceConstants.ManagedObjectReferenceType.Datacenter,
                                            destinationPropertyNameToTraverseTo: EsxWebServiceConstants.DatacenterPropertyName.vmFolder.ToString());

            TraversalSpec tspecDatacenter3 = CreateTraversalSpec(name: "TraverseDC3",
                                            morTypeToTraverseFrom: EsxWebServiceConstants.ManagedObjectReferenceType.Datacenter,
                                            destinationPropertyNameToTraverseTo: EsxWebServiceConstants.DatacenterPropertyName.datastore.ToString());

            // The datastore and network lists are reached but never linked onward, so the walk
            // ends at those objects.
            TraversalSpec tspecDatacenter4 = CreateTraversalSpec(name: "TraverseDC4",
                                            morTypeToTraverseFrom: EsxWebServiceConstants.ManagedObjectReferenceType.Datacenter,
                                            destinationPropertyNameToTraverseTo: EsxWebServiceConstants.DatacenterPropertyName.network.ToString());


            // Traversal spec from data source object to Folder object.
            TraversalSpec tspecFolder = CreateTraversalSpec(name: "TraverseFolder",
                                            morTypeToTraverseFrom: EsxWebServiceConstants.ManagedObjectReferenceType.Folder,
                                            destinationPropertyNameToTraverseTo: EsxWebServiceConstants.FolderPropertyName.childEntity.ToString());


            // Traversal spec from data source object to ResourcePool object.
            TraversalSpec tspecResourcePool1 = CreateTraversalSpec(name: "TraverseRP1",
                                            morTypeToTraverseFrom: EsxWebServiceConstants.ManagedObjectReferenceType.ResourcePool,
                                            destinationPropertyNameToTraverseTo: EsxWebServiceConstants.ResourcePoolPropertyName.resourcePool.ToString());

            // A pool's vm property yields the virtual machines it holds; this spec gets no
            // selectSet, so the walk ends at each VM.
            TraversalSpec tspecResourcePool2 = CreateTraversalSpec(name: "TraverseRP2",
                                            morTypeToTraverseFrom: EsxWebServiceConstants.ManagedObjectReferenceType.ResourcePool,
                                            destinationPropertyNameToTraverseTo: EsxWebServiceConstants.ResourcePoolPropertyName.vm.ToString());


            // Traversal spec from data source object to ComputeResource object.
            TraversalSpec tspecComputeResource1 = CreateTraversalSpec(name: "TraverseCR1",
                                            morTypeToTraverseFrom: EsxWebServiceConstants.ManagedObjectReferenceType.ComputeResource,
                                            destinationPropertyNameToTraverseTo: EsxWebServiceConstants.ComputeResourcePropertyName.resourcePool.ToString());

            // The hosts of a compute resource are also an end point of the walk.
            TraversalSpec tspecComputeResource2 = CreateTraversalSpec(name: "TraverseCR2",
                                            morTypeToTraverseFrom: EsxWebServiceConstants.ManagedObjectReferenceType.ComputeResource,
                                            destinationPropertyNameToTraverseTo: EsxWebServiceConstants.ComputeResourcePropertyName.host.ToString());



            // Add sub-spec to folder traversal spec 
            tspecFolder.selectSet = new SelectionSpec[] 
            { 
                new SelectionSpec { name = tspecFolder.name }, 
                new SelectionSpec { name = tspecDatacenter1.name }, 
                new SelectionSpec { name = tspecDatacenter2.name }, 
                new SelectionSpec { name = tspecDatacenter3.name }, 
                new SelectionSpec { name = tspecDatacenter4.name }, 
                new SelectionSpec { name = tspecComputeResource1.name }, 
                new SelectionSpec { name = tspecComputeResource2.name } 
            };

            // A datacenter's host and vm folders lead back into TraverseFolder. This is what lets
            // the walk go Folder, Datacenter, Folder and so on to any depth.
            tspecDatacenter1.selectSet = new SelectionSpec[] { new SelectionSpec { name = tspecFolder.name } };
            tspecDatacenter2.selectSet = new SelectionSpec[] { new SelectionSpec { name = tspecFolder.name } };
            // A compute resource's root pool branches both into nested pools and into that pool's
            // VMs.
            tspecComputeResource1.selectSet = new SelectionSpec[] { new SelectionSpec { name = tspecResourcePool1.name },
                                                                    new SelectionSpec { name = tspecResourcePool2.name } };
            // TraverseRP1 names itself, so nested resource pools are followed recursively, and
            // each level also applies TraverseRP2 to reach its VMs. Example from the root folder
            // with type VirtualMachine: rootFolder, childEntity, Datacenter, hostFolder, Folder,
            // childEntity, ComputeResource, resourcePool, vm, VirtualMachine.
            tspecResourcePool1.selectSet = new SelectionSpec[] { new SelectionSpec { name = tspecResourcePool1.name },
                                                                 new SelectionSpec { name = tspecResourcePool2.name } };

            // A null start means the whole inventory, with the walk beginning at the service's
            // root folder. Only the local parameter is replaced; the caller's variable is
            // unchanged.
            if (morToStartTraversalFrom == null)
            {
                morToStartTraversalFrom = esxWebService.ServiceContent.rootFolder;
            }

            // Create Object Spec (starting object and traversal spec)
            ObjectSpec objSpec = new ObjectSpec();
            objSpec.obj = morToStartTraversalFrom;
            // The start object is also tested against the PropertySpec type because skip is false.
            // For a Folder start and a VirtualMachine type, it simply does not match.
            objSpec.skip = false;
            // Every spec must be listed here, because the SelectionSpec entries above refer to
            // specs only by name and are resolved against this set. The start object may follow
            // any spec here whose type matches it.
            objSpec.selectSet = new SelectionSpec[] { 
                                                        tspecDatacenter1, 
                                                        tspecDatacenter2,
                                                        tspecDatacenter3,
                                                        tspecDatacenter4,
                                                        tspecFolder, 
                                                        tspecComputeResource1, 
                                                        tspecComputeResource2, 
                                                        tspecResourcePool1, 
                                                        tspecResourcePool2 };
            PropertySpec propSpec = new PropertySpec();
            //For some arbitrary deep traversal, the typename could still be either VM or RP, and
            //it is not allowed to request to select all on vim.ManagedEntity (or vim.VirtualMachine + vim.ResourcePool)
            //http://www.vmware.com/support/developer/vc-sdk/visdk41pubs/ApiReference/vim.PropertyCollector.PropertySpec.html
            propSpec.type = managedObjectReferenceType.ToString();
            // Because all is false, only the paths in propertySpecPath are returned for each
            // matching object, e.g. {"name","parent"}.
            propSpec.all = false;
            propSpec.pathSet = propertySpecPath;

            // List of properties that match the specified path set
            return new PropertyFilterSpec {
                           propSet = new PropertySpec[] { propSpec },
                           objectSet = new ObjectSpec[] { objSpec } };
        }
    }   // class
}       // namespace
