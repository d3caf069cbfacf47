// Stand-in for the maker's LorneLix.Net library, which is not published.
// Only the members that Startup and UpdaterGUI call are here. It keeps the proxy settings for web requests,
// tests addresses through them and shows the settings and credentials dialogs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace LorneLix.Net
{
	/// <summary>
	/// Raised when a request is answered 407. The handler sets Credentials, or Cancel.
	/// </summary>
	public class CredentialsRequiredEventArgs : EventArgs
	{
		public CredentialsRequiredEventArgs(string url)
		{
			Url = url;
		}

		public string Url { get; }
		public NetworkCredential Credentials { get; set; }
		public bool Cancel { get; set; }
	}
}

namespace LorneLix.Net.Http
{
	public enum ProxyMode
	{
		SystemDefault,
		None,
		Manual,
	}

	public class HttpSettings
	{
		public ProxyMode Mode { get; set; }
		public string Host { get; set; }
		public int Port { get; set; } = 8080;
		public string UserName { get; set; }
		public string Password { get; set; }
	}

	public static class HttpEngine
	{
		private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(HttpSettings));
		private static HttpSettings _settings = new HttpSettings();

		/// <summary>
		/// Raised when the settings dialog's OK changes the settings.
		/// </summary>
		public static event EventHandler SettingsChanged;

		public static event EventHandler<CredentialsRequiredEventArgs> CredentialsRequired;

		/// <summary>
		/// Loads settings written by GetSettings. Null or unreadable input gives the defaults.
		/// </summary>
		public static void DeserializeSettings(string serialized)
		{
			try
			{
				_settings = (HttpSettings)Serializer.Deserialize(new StringReader(serialized));
			}
			catch (Exception)
			{
				_settings = new HttpSettings();
			}
		}

		public static string GetSettings()
		{
			return Serialize(_settings);
		}

		/// <summary>
		/// Sends one GET to each url through the current settings. When one is unreachable, the settings dialog opens.
		/// </summary>
		public static void EnsureValidHttpSettingsForUrls(IEnumerable<string> urls, IWin32Window owner)
		{
			if (!urls.All(IsReachable))
			{
				ShowSettingsDialog(owner);
			}
		}

		public static void HandleCredentialsRequiredEvent(CredentialsRequiredEventArgs e, IWin32Window owner)
		{
			var user = new TextBox();
			var password = new TextBox { UseSystemPasswordChar = true };
			using (var dialog = CreateDialog("Proxy credentials for " + e.Url, ("User name", user), ("Password", password)))
			{
				if (dialog.ShowDialog(owner) == DialogResult.OK)
					e.Credentials = new NetworkCredential(user.Text, password.Text);
				else
					e.Cancel = true;
			}
		}

		public static void ShowSettingsDialog(IWin32Window owner)
		{
			var mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
			mode.Items.AddRange(Enum.GetValues(typeof(ProxyMode)).Cast<object>().ToArray());
			mode.SelectedItem = _settings.Mode;
			var host = new TextBox { Text = _settings.Host };
			var port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = Math.Max(1, Math.Min(65535, _settings.Port)) };
			var user = new TextBox { Text = _settings.UserName };
			var password = new TextBox { Text = _settings.Password, UseSystemPasswordChar = true };
			using (var dialog = CreateDialog("Internet Settings", ("Proxy", mode), ("Host", host), ("Port", port), ("User name", user), ("Password", password)))
			{
				if (dialog.ShowDialog(owner) != DialogResult.OK)
					return;
				string Value(TextBox box) => box.TextLength == 0 ? null : box.Text;
				var changed = new HttpSettings { Mode = (ProxyMode)mode.SelectedItem, Host = Value(host), Port = (int)port.Value, UserName = Value(user), Password = Value(password) };
				if (Serialize(changed) == GetSettings())
					return;
				_settings = changed;
				SettingsChanged?.Invoke(null, EventArgs.Empty);
			}
		}

		private static bool IsReachable(string url)
		{
			for (bool retried = false; ; retried = true)
			{
				try
				{
					var request = WebRequest.CreateHttp(url);
					request.Timeout = 10000;
					request.Proxy = CreateProxy();
					using (request.GetResponse())
						return true;
				}
				catch (WebException ex) when (ex.Response is HttpWebResponse response)
				{
					// Any HTTP answer means the address was reached. A 407 asks for proxy credentials once.
					using (response)
					{
						if (retried || response.StatusCode != HttpStatusCode.ProxyAuthenticationRequired)
							return true;
					}
					var args = new CredentialsRequiredEventArgs(url);
					CredentialsRequired?.Invoke(null, args);
					if (args.Cancel || args.Credentials == null)
						return true;
					_settings.UserName = args.Credentials.UserName;
					_settings.Password = args.Credentials.Password;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		private static IWebProxy CreateProxy()
		{
			if (_settings.Mode == ProxyMode.None)
				return null;
			var proxy = _settings.Mode == ProxyMode.Manual ? new WebProxy(_settings.Host, _settings.Port) : WebRequest.GetSystemWebProxy();
			if (!string.IsNullOrEmpty(_settings.UserName))
				proxy.Credentials = new NetworkCredential(_settings.UserName, _settings.Password);
			return proxy;
		}

		private static string Serialize(HttpSettings settings)
		{
			var writer = new StringWriter();
			Serializer.Serialize(writer, settings);
			return writer.ToString();
		}

		private static Form CreateDialog(string title, params (string Label, Control Field)[] rows)
		{
			var table = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, Padding = new Padding(8) };
			foreach (var row in rows)
			{
				table.Controls.Add(new Label { Text = row.Label, AutoSize = true, Anchor = AnchorStyles.Left });
				row.Field.Width = 220;
				table.Controls.Add(row.Field);
			}
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, Height = 36 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			var dialog = new Form
			{
				Text = title,
				FormBorderStyle = FormBorderStyle.FixedDialog,
				StartPosition = FormStartPosition.CenterParent,
				MinimizeBox = false,
				MaximizeBox = false,
				AcceptButton = ok,
				CancelButton = cancel,
				ClientSize = new Size(360, rows.Length * 30 + 56),
			};
			dialog.Controls.Add(table);
			dialog.Controls.Add(buttons);
			return dialog;
		}
	}
}
