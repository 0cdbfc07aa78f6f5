/*
 * Defines the metadata of packages that can be installed into xmap, meaning extensions and map
 * modules, together with their dependencies and the build tasks an extension adds.
 * ExtensionPackage and MapModulePackage are read from XML with XmlSerializer, either from a stream
 * or from a file, and map modules can also be read from a part inside an Open Packaging archive.
 * An extension's task list is loaded separately through LoadExtensionConfiguration. That list and
 * ExtensionPath must both be set before MergeWithCurrentMapModuleConfiguration writes each task
 * into an MSBuild project document.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Xml;
using System.IO.Packaging;
using System.Xml.Linq;

namespace Zenletia.XMap.XMapModel
{
    [DataContract]
    public class ExtensionConfiguration
    {
        /// <summary>
        /// MergeWithCurrentMapModuleConfiguration processes these tasks in array order, and a null
        /// array makes it throw.
        /// </summary>
        [DataMember] public ExtensionTask[] Tasks { get; set; }
    }

    [DataContract]
    public class ExtensionTask
    {
        [DataMember, XmlAttribute] public string Name { get; set; }
        [DataMember, XmlAttribute] public string TaskAssemblyName { get; set; }
        /// <summary>
        /// Local name of an existing project element; the task's invocation is inserted before the
        /// first element in document order that has this name.
        /// </summary>
        [XmlAttribute, DataMember] public string ExecuteBefore { get; set; }
    }
    [DataContract]
    public class ExtensionDependency
    {
        [DataMember]public string Id { get; set; }
        [DataMember]public string Name { get; set; }
        [DataMember]public string Version { get; set; }
        [DataMember]public DependencyType DependencyType { get; set; }
        /// <summary>
        /// These two members are excluded from the data contract and are set at runtime rather than
        /// read from the manifest.
        /// </summary>
        [IgnoreDataMember] public ExtensionPackage ExtensionPackage { get; set; }
        [IgnoreDataMember] public bool IsInstalled { get; set; }
    }

    /// <summary>
    /// Metadata common for packages (extension and mapmodules) that can be installed into xmap. 
    /// </summary>
    [DataContract]
    public class XMapElementMetadata
    {
        [DataMember]public string Id { get; set; }
        [DataMember]public string Name { get; set; }
        [DataMember]public string Version { get; set; }
        [DataMember]public string Author { get; set; }
        [DataMember]public string Description { get; set; }
        [DataMember]
        public ExtensionDependency[] Dependencies { get; set; }
        [DataMember]
        public MapModuleDependency[] SupportedMapModules { get; set; }
    }

    [DataContract]
    public class MapModuleDependency
    {
        [DataMember]public string Id { get; set; }
        [DataMember]public string Name { get; set; }
        [DataMember]public string Version { get; set; }
    }

    [DataContract]
    public class ExtensionPackage:XMapElementMetadata
    {
        /// <summary>
        /// The MSBuild project namespace; new elements are created in it so they match the elements
        /// of the project being merged into.
        /// </summary>
        const string Ns = "http://schemas.microsoft.com/developer/msbuild/2003";

        [IgnoreDataMember]
        public ExtensionConfiguration ExtensionConfiguration { get; set; }

        [IgnoreDataMember]
        public string ExtensionPath { get; set; }

        public void LoadExtensionConfiguration(Stream stream)
        {
            // The StreamReader disposes the caller's stream when the using block ends.
            var ser = new XmlSerializer(typeof(ExtensionConfiguration));
            using (var content = new StreamReader(stream))
            {
                ExtensionConfiguration = (ExtensionConfiguration)ser.Deserialize(content);
            }
        }

        /// <summary>
        /// Creates an ExtensionPackage from an xml stream. 
        /// </summary>
        public static ExtensionPackage LoadFromStream(Stream partStream)
        {
            var ser = new XmlSerializer(typeof(ExtensionPackage));
            return (ExtensionPackage)ser.Deserialize(partStream);
        }

        /// <summary>
        /// Creates an ExtensionPackage from an xml file
        /// </summary>
        public static ExtensionPackage LoadFromFile(string filename)
        {
            // FileMode.Open throws if the file does not exist, and the stream is closed once
            // deserialization returns.
            using (var partStream = new FileStream(filename, FileMode.Open))
            {
                return LoadFromStream(partStream);
            }
        }


        /// <summary>
        /// Changes the given document in place and returns the same instance. For a task named Foo
        /// with assembly Foo.dll, it adds a UsingTask with TaskName Foo and AssemblyFile built from
        /// ExtensionPath, Assemblies and Foo.dll, and it adds an element named Foo carrying
        /// Projects and Context attributes.
        /// </summary>
        public XDocument MergeWithCurrentMapModuleConfiguration(XDocument doc)
        {

            foreach (var task in ExtensionConfiguration.Tasks)
            {
                // Picks the first UsingTask in document order and searches again on each pass, so
                // a UsingTask added earlier is found next time; tasks A then B therefore end up
                // with B's UsingTask before A's. If the document has no UsingTask, the result is
                // null and AddBeforeSelf throws.
                var lastUsingTask = doc.DescendantNodes().OfType<XElement>()
                    .FirstOrDefault(e => e.Name.LocalName == "UsingTask");
                lastUsingTask.AddBeforeSelf(new XElement(XName.Get("UsingTask", Ns),
                    new XAttribute("TaskName", task.Name),
                    new XAttribute("AssemblyFile", Path.Combine(this.ExtensionPath, "Assemblies", task.TaskAssemblyName))));

                var lastStep = doc.DescendantNodes().OfType<XElement>()
                    .FirstOrDefault(e => e.Name.LocalName == task.ExecuteBefore);
                // The element name is the task name, and the attribute values are MSBuild item and
                // property references written verbatim.
                var taskElement = new XElement(XName.Get(task.Name, Ns),
                    new XAttribute("Projects", "@(ProjectsToMigrate)"),
                    new XAttribute("Context", "$(global)"));
                lastStep.AddBeforeSelf(taskElement);
            }
            return doc;
        }
        

        public bool HasDependencies
        {
            // Any throws when Dependencies is null.
            get { return this.Dependencies.Any(); }
        }
    }

    [DataContract]
    public class MapModulePackage:XMapElementMetadata
    {
        /// <summary>
        /// Opens the archive read-only and deserializes the first part, in enumeration order, whose
        /// URI matches the pattern; it returns null when no part matches.
        /// </summary>
        public static MapModulePackage LoadMetadataFromArchive(string fileName)
        {
            using (var package = Package.Open(fileName, FileMode.Open, FileAccess.Read))
            {
                foreach (var packagePart in package.GetParts())
                {
                    // The pattern is unanchored and its dots match any character, so a URI such as
                    // /content/mapmodule.manifest.xml also matches.
                    if (Regex.IsMatch(packagePart.Uri.ToString(), "mapmodule.manifest"))
                    {
                        using (var packagePartStream = packagePart.GetStream())
                        {
                            // Returning inside the using blocks disposes the part stream and the
                            // package only after deserialization has finished.
                            return LoadFromStream(packagePartStream);
                        }
                    }
                }
            }
            return null;
        }

        public static MapModulePackage LoadFromStream(Stream partStream)
        {
            var ser = new XmlSerializer(typeof(MapModulePackage));
            return (MapModulePackage)ser.Deserialize(partStream);
        }

        /// <summary>
        /// Creates a MapModulePackage from an xml file
        /// </summary>
        public static MapModulePackage LoadFromFile(string filename)
        {
            using (var partStream = new FileStream(filename, FileMode.Open))
            {
                return LoadFromStream(partStream);
            }
        }
    }
    
    /// <summary>
    /// States whether a dependency must be present or must be absent.
    /// </summary>
    [DataContract]
    public enum DependencyType
    {
        [EnumMember] Requires,
        [EnumMember] Excludes
    }
}
