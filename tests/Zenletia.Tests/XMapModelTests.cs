/*
 * Loads extension and map module manifests from XML and checks how the tasks of an extension's
 * configuration are merged into an MSBuild project.
 */
using System.Text;
using System.Xml.Linq;
using Zenletia.XMap.XMapModel;

namespace Zenletia.Tests;

public class XMapModelTests
{
    /// <summary>
    /// Wraps a string as a UTF-8 stream for the loaders.
    /// </summary>
    static Stream Xml(string s) => new MemoryStream(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void ManifestLoadsAndMergesTasksIntoMSBuildScript()
    {
        var pkg = ExtensionPackage.LoadFromStream(Xml(
            "<ExtensionPackage><Name>Ext</Name><Dependencies><ExtensionDependency><Id>d</Id>" +
            "<DependencyType>Excludes</DependencyType></ExtensionDependency></Dependencies></ExtensionPackage>"));
        // A dependency listed in the manifest sets HasDependencies, and its type text is read as
        // the enum value.
        Assert.Equal(("Ext", true, DependencyType.Excludes), (pkg.Name, pkg.HasDependencies, pkg.Dependencies[0].DependencyType));

        pkg.LoadExtensionConfiguration(Xml("<ExtensionConfiguration><Tasks>" +
            "<ExtensionTask Name='T1' TaskAssemblyName='A.dll' ExecuteBefore='Migrate' />" +
            "<ExtensionTask Name='T2' TaskAssemblyName='B.dll' ExecuteBefore='Migrate' /></Tasks></ExtensionConfiguration>"));
        pkg.ExtensionPath = "ext1";
        XNamespace ns = "http://schemas.microsoft.com/developer/msbuild/2003";
        var doc = XDocument.Parse($"<Project xmlns='{ns}'><UsingTask TaskName='Old' /><Target><Migrate /></Target></Project>");
        // The merge changes the given document in place and returns the same instance.
        Assert.Same(doc, pkg.MergeWithCurrentMapModuleConfiguration(doc));

        var usings = doc.Root.Elements(ns + "UsingTask").ToList();
        // The expected order is T2, T1, Old: each new UsingTask comes before those already there,
        // so later tasks come first.
        Assert.Equal(new[] { "T2", "T1", "Old" }, usings.Select(e => (string)e.Attribute("TaskName")));
        // The assembly file path is ExtensionPath, then "Assemblies", then TaskAssemblyName.
        Assert.Equal(Path.Combine("ext1", "Assemblies", "A.dll"), (string)usings[1].Attribute("AssemblyFile"));
        var steps = doc.Root.Element(ns + "Target").Elements().ToList();
        // Tasks are placed before their ExecuteBefore step in configuration order: T1, T2,
        // Migrate.
        Assert.Equal(new[] { "T1", "T2", "Migrate" }, steps.Select(e => e.Name.LocalName));
        // The new step element is in the MSBuild namespace and passes the projects item list.
        Assert.Equal((ns, "@(ProjectsToMigrate)"), (steps[0].Name.Namespace, (string)steps[0].Attribute("Projects")));
    }

    [Fact]
    public void MapModuleManifestLoadsFromArchive()
    {
        // The archive needs a real file, so a temporary one is made and deleted in finally.
        var file = Path.GetTempFileName();
        try
        {
            using (var package = System.IO.Packaging.Package.Open(file, FileMode.Create))
            using (var part = package.CreatePart(new Uri("/mapmodule.manifest", UriKind.Relative), "text/xml").GetStream())
                Xml("<MapModulePackage><Id>m1</Id><Name>Mod</Name></MapModulePackage>").CopyTo(part);
            var module = MapModulePackage.LoadMetadataFromArchive(file);
            Assert.Equal(("m1", "Mod"), (module.Id, module.Name));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
