// Stand-in for Visual Studio .NET 2003, the host program that loads the DCL add-in: not the real
// IDE. It does the host's part and no more: a window with a menu bar and toolbars built from the
// add-in's CommandBars calls (a click runs the add-in's Exec), its tool window, the files named on
// the command line as text documents, the Output window, new text documents and a web browser
// window. It registers the add-in's key under RegistryRoot, as the add-in's setup does, loads
// DCL_VSI.Connect and calls OnConnection; closing the window calls OnDisconnection. Calls from the
// add-in's threads that touch windows run on the window's thread, as COM does in the real IDE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using EnvDTE;
using Extensibility;
using Microsoft.Win32;

namespace VisualStudio
{
	public static class Host
	{
		private static Control ui;

		public static void Run(Action action)
		{
			if (ui != null && ui.InvokeRequired) ui.Invoke(action);
			else action();
		}

		public static T Run<T>(Func<T> function)
		{
			if (ui != null && ui.InvokeRequired) return (T) ui.Invoke(function);
			return function();
		}

		[STAThread]
		public static void Main(string[] args)
		{
			Application.Run(Load(args));
			Environment.Exit(0);
		}

		/// <summary>Opens the files and loads the add-in into a new IDE window.</summary>
		public static IdeForm Load(string[] files)
		{
			const string progId = "DCL_VSI.Connect";
			IdeForm ide = new IdeForm();
			ui = ide;
			foreach (string file in files)
			{
				string path = Path.GetFullPath(file);
				ide.Dte.Windows.Open(path, File.Exists(path) ? File.ReadAllText(path) : "");
			}
			Registry.CurrentUser.CreateSubKey(ide.Dte.RegistryRoot + @"\AddIns\" + progId).Close();
			Type connect = Type.GetType(progId + ", " + progId.Substring(0, progId.IndexOf('.')), true);
			ide.AddIn = new AddIn(progId, Activator.CreateInstance(connect));
			Array custom = new object[0];
			((IDTExtensibility2) ide.AddIn.Object).OnConnection(ide.Dte, ext_ConnectMode.ext_cm_Startup, ide.AddIn, ref custom);
			ide.FormClosing += delegate { ((IDTExtensibility2) ide.AddIn.Object).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom); };
			return ide;
		}
	}

	public class IdeForm : Form
	{
		public readonly DTE Dte;
		public AddIn AddIn;
		internal readonly MenuStrip MenuBar = new MenuStrip { Name = "MenuBar" };
		internal readonly List<ToolStrip> Bars = new List<ToolStrip>();
		internal readonly TabControl Documents = new TabControl { Name = "Documents", Dock = DockStyle.Fill };
		internal readonly Panel ToolPanel = new Panel { Dock = DockStyle.Right, Width = 320, Visible = false };
		internal readonly Panel OutputPanel = new Panel { Dock = DockStyle.Bottom, Height = 180, Visible = false };
		internal readonly ComboBox Panes = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };

		/// <summary>A toolbar below the menu bar.</summary>
		internal void AddBar(ToolStrip bar)
		{
			Bars.Add(bar);
			Controls.Add(bar);
			Controls.SetChildIndex(bar, Controls.GetChildIndex(MenuBar));
		}

		public IdeForm()
		{
			Text = "Microsoft Development Environment [stand-in]";
			Width = 1100;
			Height = 750;
			MainMenuStrip = MenuBar;
			OutputPanel.Controls.Add(Panes);
			Controls.Add(Documents);
			Controls.Add(ToolPanel);
			Controls.Add(OutputPanel);
			Controls.Add(MenuBar);
			Dte = new DTE(this);
			Documents.SelectedIndexChanged += delegate { Dte.Activated(Documents.SelectedTab); };
			Documents.Enter += delegate { Dte.Activated(Documents.SelectedTab); };
			ToolPanel.Enter += delegate { Dte.Activated(ToolPanel); };
			OutputPanel.Enter += delegate { Dte.Activated(OutputPanel); };
			Panes.SelectedIndexChanged += delegate { OutputPanel.Controls[(string) Panes.SelectedItem].BringToFront(); };
			// Made at once, so that Host.Run hands the add-in's threads to this thread from the load on.
			CreateHandle();
		}
	}
}
