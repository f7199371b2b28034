#pragma warning disable 1591

namespace ElveRix.Properties
{
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("There is a problem connecting to QuadaRo Strategy Network.  Please check tha" +
            "t you are online and that your firewall settings allow access to QuadaRo St" +
            "rategy Network.")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string connectionErrorMessage
        {
            get
            {
                return ((string)(this["connectionErrorMessage"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("QuadaRo is unable to download your QuadaRo Strategy Network strategy tr" +
            "ading products.  There is a problem connecting to QuadaRo Strategy Network." +
            "  Please verify that you are connected to the QuadaRo Data Network and that y" +
            "our firewall settings allow access to QuadaRo Strategy Network.")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string downloadErrorMessage
        {
            get
            {
                return ((string)(this["downloadErrorMessage"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Unable to authenticate your strategy trading products.  There is problem connect" +
            "ing to QuadaRo Strategy Network.  Please verify that you are connected to th" +
            "e QuadaRo Data Network and that your firewall settings allow access to Trad" +
            "eStation Strategy Network.")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string authenticationErrorMessage
        {
            get
            {
                return ((string)(this["authenticationErrorMessage"]));
            }
        }
    }
}

#pragma warning restore 1591
