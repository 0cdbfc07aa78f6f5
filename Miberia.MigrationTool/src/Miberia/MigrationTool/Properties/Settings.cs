namespace Miberia.MigrationTool.Properties
{
    /// <summary>
    /// The tool's settings. ValidProjectType is compared with EnvDTE's Project.Kind, so it keeps
    /// that text form: upper case, in braces (the C# project kind).
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}")]
        public string ValidProjectType
        {
            get
            {
                return ((string)(this["ValidProjectType"]));
            }
        }
    }
}
