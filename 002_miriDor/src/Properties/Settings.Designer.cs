using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace miriDor.Properties
{
    [CompilerGenerated()]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("PRODUCTIVE")]
        public string clientBranch
        {
            get
            {
                return ((string)(this["clientBranch"]));
            }
            set
            {
                this["clientBranch"] = value;
            }
        }

        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("False")]
        public bool velvetoInternal
        {
            get
            {
                return ((bool)(this["velvetoInternal"]));
            }
            set
            {
                this["velvetoInternal"] = value;
            }
        }

        [UserScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("9")]
        public int logLevel
        {
            get
            {
                return ((int)(this["logLevel"]));
            }
            set
            {
                this["logLevel"] = value;
            }
        }

        [ApplicationScopedSetting()]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("http://127.0.0.1:8765/api")]
        public string velvetoHostUrl
        {
            get
            {
                return ((string)(this["velvetoHostUrl"]));
            }
        }
    }
}
