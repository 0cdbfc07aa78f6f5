/*
 * Exposes the package's application-scoped settings through one shared instance, with a single
 * read-only string collection whose default is an XML string array holding two GUID strings.
 */
namespace Miberia.WinPh2UAP.VSPackage.Properties
{
    /// <summary>
    /// The package's settings. ValidProjectTypes holds the Windows Phone project type GUIDs
    /// (Silverlight 8.0 and 8.1) in upper case, as ProjectInfo compares them.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// ApplicationSettingsBase.Synchronized wraps the new instance so that access to it is
        /// synchronized, and every reader of Default shares this one object.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Application scope makes the value read-only at run time, and there is no setter; the XML
        /// default below is deserialized into a StringCollection when configuration supplies no
        /// value.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <string>{C089C8C0-30E0-4E22-80C0-CE093F111A43}</string>\r\n  <string>{76F1466A-8B6D-4E39-A767-685A06062A39}</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection ValidProjectTypes
        {
            get
            {
                // The settings indexer returns the loaded value as object, hence the cast to
                // StringCollection.
                return ((global::System.Collections.Specialized.StringCollection)(this["ValidProjectTypes"]));
            }
        }
    }
}
