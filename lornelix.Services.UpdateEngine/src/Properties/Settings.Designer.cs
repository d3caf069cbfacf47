using System.Configuration;
using System.Runtime.CompilerServices;
using System.Security.Policy;

namespace lornelix.Services.UpdateEngine.Properties
{
#pragma warning disable IDE1006 // Naming Styles

	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.4.0.0")]
	internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
#pragma warning restore IDE1006 // Naming Styles
	{
		private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

		public static Settings Default { get => defaultInstance; }

		[global::System.Configuration.ApplicationScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("9002")]
		public int ServiceRemotingPort
		{
			get
			{
				return 9002;
			}
		}

		[global::System.Configuration.ApplicationScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("NEMFuturesUpdater Service")]
		public string ServiceName
		{
			get
			{
				return "NEMFuturesUpdater Service";
			}
		}
	}

}
