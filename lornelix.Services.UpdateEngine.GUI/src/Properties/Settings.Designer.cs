using System.Drawing;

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
		[global::System.Configuration.DefaultSettingValueAttribute("NEMFuturesUpdater Service")]
		public string ServiceName
		{
			get
			{
				return "NEMFuturesUpdater Service";
			}
		}

		[global::System.Configuration.ApplicationScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("tcp://localhost:9002/UpdateEngineController.rem")]
		public string ServiceRemotingLocation
		{
			get
			{
				return "tcp://localhost:9002/UpdateEngineController.rem";
			}
		}

		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		public Icon ApplicationIcon
		{
			get
			{
				return SystemIcons.Application;
			}
		}

		[global::System.Configuration.ApplicationScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("www.updater.example")]
		public string Url
		{
			get
			{
				return "www.updater.example";
			}
		}
	}

}
