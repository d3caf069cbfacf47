using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using LorneLix.Licence;
using lornelix.UpdateEngine.DataService;
using Xunit;

// The programs keep their state in statics (remoting channel, logger, data access settings), as one process each.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace lornelix.Services.UpdateEngine.Tests
{
	internal static class TestSupport
	{
		private static readonly Lazy<UpdaterService> service = new Lazy<UpdaterService>(() => new UpdaterService());

		/// <summary>
		/// The service as its Main builds it: constructing it publishes the engine on the remoting port.
		/// </summary>
		public static UpdaterService Service => service.Value;

		/// <summary>
		/// A licence built by the test, for what lies behind the licence check. The licence server issues none.
		/// </summary>
		public static Licence Licence() => new Licence
		{
			ProgramName = "lornelix UpdateEngine",
			Product = "UpdateEngine",
			ProgramVersion = "1.0.0.0",
			RegisteredTo = "Test Registrant",
			ExpiryDate = new DateTime(2030, 1, 31),
			LicenceName = "Test Licence",
			LicenceId = "T-1",
		};

		/// <summary>
		/// The GUI with its handle, marked initialised: the service check on first activation ends in a modal box here.
		/// </summary>
		public static UpdaterGUI NewGui()
		{
			var gui = new UpdaterGUI(new ApplicationSessionLogger());
			Set(gui, "HasInitialised", true);
			Assert.NotEqual(IntPtr.Zero, gui.Handle);
			return gui;
		}

		public static object Call(object target, string name, params object[] args)
		{
			var type = target as Type ?? target.GetType();
			var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			try
			{
				return method.Invoke(target is Type ? null : target, args);
			}
			catch (TargetInvocationException e)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}

		public static T Get<T>(object target, string name) => (T)Field(target, name).GetValue(target);

		public static void Set(object target, string name, object value) => Field(target, name).SetValue(target, value);

		/// <summary>
		/// Runs the message loop of this thread until the condition holds, for at most ten seconds.
		/// </summary>
		public static void PumpUntil(Func<bool> condition)
		{
			for (var waited = 0; !condition() && waited < 10000; waited += 20)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			Assert.True(condition());
		}

		private static FieldInfo Field(object target, string name) =>
			(target as Type ?? target.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
	}
}
