// Stand-in for the maker's lornelix.UpdateEngine library, which is not published.
// Only the members that UpdaterService and UpdaterGUI call are here. The service publishes one controller over
// .NET Remoting; the GUI subscribes to it, or runs its own in-process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Serilog;

namespace lornelix.UpdateEngine
{
	/// <summary>
	/// Told when the engine starts or stops its updaters.
	/// </summary>
	public interface IUpdateEngineControllerHandler
	{
		void updateEngine_UpdateEngineControllerStarted(object sender, EventArgs e);
		void updateEngine_UpdateEngineControllerStopped(object sender, EventArgs e);
	}

	/// <summary>
	/// An updater plugin. InterfaceType is its tab, an UpdaterInterface with a parameterless constructor.
	/// </summary>
	public interface IUpdater
	{
		string Name { get; }
		Type InterfaceType { get; }
		void Start();
		void Stop();
	}

	/// <summary>
	/// The tab of an updater plugin in the GUI.
	/// </summary>
	public class UpdaterInterface : UserControl
	{
		public virtual void AddSubscribtion(IUpdater updater)
		{
		}
	}

	public class UpdateEngineController : MarshalByRefObject, IDisposable
	{
		private static readonly ILogger _logger = Log.ForContext<UpdateEngineController>();
		private readonly List<IUpdateEngineControllerHandler> _subscribers = new List<IUpdateEngineControllerHandler>();

		/// <summary>
		/// The started updaters.
		/// </summary>
		public ArrayList updaterPlugins = new ArrayList();

		public void AddSubscribtion(IUpdateEngineControllerHandler handler)
		{
			lock (_subscribers)
				_subscribers.Add(handler);
		}

		public void RemoveSubscribtion(IUpdateEngineControllerHandler handler)
		{
			lock (_subscribers)
				_subscribers.Remove(handler);
		}

		public void Start(IUpdater updater, string programName)
		{
			_logger.Information("Starting {Updater} for {ProgramName}", updater.Name, programName);
			lock (updaterPlugins)
				updaterPlugins.Add(updater);
			updater.Start();
			Notify(handler => handler.updateEngine_UpdateEngineControllerStarted(this, EventArgs.Empty));
		}

		public void Stop()
		{
			_logger.Information("Stopping the updaters");
			lock (updaterPlugins)
			{
				foreach (IUpdater updater in updaterPlugins)
					updater.Stop();
				updaterPlugins.Clear();
			}
			Notify(handler => handler.updateEngine_UpdateEngineControllerStopped(this, EventArgs.Empty));
		}

		public void Dispose()
		{
			if (updaterPlugins.Count > 0)
				Stop();
		}

		/// <summary>
		/// The service publishes one instance for as long as it runs, so its lease never expires.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Calls every subscriber. One whose call fails, such as a closed GUI, is dropped.
		/// </summary>
		private void Notify(Action<IUpdateEngineControllerHandler> call)
		{
			IUpdateEngineControllerHandler[] subscribers;
			lock (_subscribers)
				subscribers = _subscribers.ToArray();
			foreach (var subscriber in subscribers)
			{
				try
				{
					call(subscriber);
				}
				catch (Exception ex)
				{
					_logger.Warning(ex, "Dropping a subscriber that could not be called");
					RemoveSubscribtion(subscriber);
				}
			}
		}
	}
}
