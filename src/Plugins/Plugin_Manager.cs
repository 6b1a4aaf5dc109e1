/*
 * Loads plugin objects from assemblies in a directory and acts as one plugin that forwards each
 * lifecycle call to all of them. LoadPlugins must run after Path and Pattern are set; it fills the
 * collection, and Initialize, Update and Uninitialize then loop over whatever was loaded. A
 * failure to load an assembly or to create a type goes to an overridable hook, and loading
 * continues with the next type or file.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Plugins
{
	public class PluginCollection : List<Plugin>
	{
		internal Manager Manager;

		internal PluginCollection(Manager Manager)
		{
			this.Manager = Manager;
		}

		/// <summary>
		/// Hides List.Add rather than overriding it, so only calls made through a PluginCollection
		/// reference are traced.
		/// </summary>
		public void Add(Plugin Plugin)
		{
			base.Add(Plugin);
			Trace.WriteLine("PluginCollection : Add()");
			Trace.WriteLine("  - Name : " + Plugin.Name);
			Trace.WriteLine("  - Title : " + Plugin.Title);
			Trace.WriteLine("  - Version : " + Plugin.Version.ToString());
		}
	}

	[EditorBrowsable(EditorBrowsableState.Always)]
	[Browsable(true)]
	public class Manager : Component, Plugin
	{
		Container components = null;
		PluginCollection _Plugins;
		string _Pattern;
		/// <summary>
		/// Null after construction. LoadPlugins needs it set, since Directory.GetFiles rejects a
		/// null path.
		/// </summary>
		string _Path;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			components = new Container();
		}
		#endregion

		[Category("Plugin")]
		[EditorBrowsable(EditorBrowsableState.Always)]
		[Browsable(true)]
		public PluginCollection Plugins {
			get {
				return _Plugins;
			}

			set {
				_Plugins = value;
			}
		}

		[DefaultValue("")]
		[Category("Plugin")]
		[EditorBrowsable(EditorBrowsableState.Always)]
		[Browsable(true)]
		public string Path {
			get {
				return _Path;
			}

			set {
				_Path = value;
			}
		}

		[Category("Plugin")]
		[EditorBrowsable(EditorBrowsableState.Always)]
		[Browsable(true)]
		[DefaultValue("*.plg")]
		public string Pattern {
			get {
				return _Pattern;
			}

			set { _Pattern = value; }
		}

		public Manager() {
			InitializeComponent();
			
			Initialize();
		}

		public Manager(IContainer container) {
			container.Add(this);

			InitializeComponent();
			
			Initialize();
		}

		private void Initialize()
		{
			_Plugins = new PluginCollection(this);
			_Pattern = "*.plg";
			_Path = null;
		}

		/// <summary>
		/// Empty by default; a subclass can override these hooks to react to failures, which are
		/// otherwise only traced.
		/// </summary>
		protected virtual void OnAssemblyLoadFailed(string File, Exception e)
		{
		}

		protected virtual void OnCreateInstanceFailed(string File, string FullName, Exception e)
		{
		}

		/// <summary>
		/// Matches on the interface's simple name only, so an interface called Plugin in any
		/// namespace counts.
		/// </summary>
		protected bool IsPlugin(Type Type)
		{
			Type[] Interfaces = Type.GetInterfaces();

			foreach (Type I in Interfaces)
			{
				Trace.WriteLine("  - Interface : " + I.Name);

				if (I.Name == "Plugin")
					return true;
			}

			return false;
		}

		/// <summary>
		/// The list is cleared first, so repeated calls reload rather than accumulate. Each type in
		/// each module of each matching file is checked, and instances are created by full type
		/// name through the parameterless constructor.
		/// </summary>
		public virtual void LoadPlugins()
		{
			Trace.Assert(! string.IsNullOrEmpty(Pattern));

			// Clear the list of plugins
			_Plugins.Clear();

			// Load assemblies to search for plugins
			foreach (string File in Directory.GetFiles(Path, Pattern))
			{
				Trace.WriteLine("Loading plugin : " + File);

				try
				{
					Assembly Asm = Assembly.LoadFile(File);

					// Search for plugin types in all the modules
					foreach (Module Module in Asm.GetModules())
					{
						Trace.WriteLine("- Module : " + Module.Name);

						foreach (Type Type in Module.GetTypes())
						{
							Trace.WriteLine("  - Class : " + Type.Name);

							if (IsPlugin(Type))
							{
								try
								{
									Trace.WriteLine("  - Adding module to plugin list !");

									// A type that can't be constructed or cast to Plugin goes to
									// OnCreateInstanceFailed, and the other types in the assembly
									// are still tried.
									this.Plugins.Add((Plugin) Asm.CreateInstance(Type.FullName));
								}
								catch (Exception err)
								{
									Trace.WriteLine("Failed to create instance : " + Type.FullName);
									OnCreateInstanceFailed(File, Type.FullName, err);
								}
							}
							else
								Trace.WriteLine("  - Is not a plugin !");
						}
					}
				}
				catch (Exception e)
				{
					// An assembly that fails to load, or whose types can't be listed, is skipped
					// as a whole.
					Trace.WriteLine("Failed to load assembly : " + File);
					OnAssemblyLoadFailed(File, e);
				}
			}
		}

		// ---- Plugin.Plugin Implementation

		#region Plugin.Plugin	Implementation
		public string Title
		{
			get
			{
				return "Plugin.Manager";
			}
		}

		public string Name
		{
			get
			{
				return "Plugin.Manager";
			}
		}

		public Version Version
		{
			get
			{
				return new System.Version();
			}
		}

		public string Type
		{
			get
			{
				return "URL";
			}
		}

		/// <summary>
		/// The plugins' return values are ignored; this method and Update always return true.
		/// </summary>
		public bool Initialize(Object Data)
		{
			foreach (Plugin P in _Plugins)
				P.Initialize(Data);

			return true;
		}

		public bool Update(Object Data)
		{
			foreach (Plugin P in _Plugins)
				P.Update(Data);

			return true;
		}

		public void Uninitialize()
		{
			foreach (Plugin P in _Plugins)
				P.Uninitialize();
		}
		#endregion
	}
}
