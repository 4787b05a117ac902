using System.Configuration;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.Diagnostics;


namespace CTMS_Trans_timer.My
{
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
	[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
	internal sealed class MySettings : global::System.Configuration.ApplicationSettingsBase
	{
		private static MySettings defaultInstance = ((MySettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new MySettings())));

		[global::System.Diagnostics.DebuggerNonUserCode()]
		public MySettings()
		{
		}

		public static MySettings Default
		{
			get
			{
				return defaultInstance;
			}
		}

		[global::System.Configuration.ApplicationScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("https://www.tms-service.example/tms/server/client/")]
		public string ServiceUrl
		{
			get
			{
				return ((string)(this["ServiceUrl"]));
			}
		}
	}
}
