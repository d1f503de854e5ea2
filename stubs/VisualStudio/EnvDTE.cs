// Part of the Visual Studio .NET 2003 stand-in (not the real IDE): the EnvDTE 7 object model, only
// the members the add-in calls, working on the stand-in's window.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Core;
using VisualStudio;

namespace EnvDTE
{
	public enum vsCommandStatus { vsCommandStatusUnsupported = 0, vsCommandStatusSupported = 1, vsCommandStatusEnabled = 2 }

	public enum vsCommandStatusTextWanted { vsCommandStatusTextWantedNone = 0 }

	public enum vsCommandExecOption { vsCommandExecOptionDoDefault = 0 }

	public enum vsCommandBarType { vsCommandBarTypeToolbar = 23 }

	public enum vsSaveStatus { vsSaveSucceeded = 1, vsSaveCancelled = 2 }

	public interface IDTCommandTarget
	{
		void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText);
		void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool Handled);
	}

	public static class Constants
	{
		/// <summary>
		/// EnvDTE's window-kind and view-kind constants are GUID strings; this stub uses plain
		/// names, which only its own Windows.Item recognizes.
		/// </summary>
		public const string vsWindowKindOutput = "Output";
		public const string vsWindowKindWebBrowser = "Web Browser";
		public const string vsViewKindTextView = "TextView";
	}

	public class AddIn
	{
		public AddIn(string progId, object connect)
		{
			ProgID = progId;
			Object = connect;
		}

		public string ProgID { get; private set; }

		/// <summary>The add-in's Connect object.</summary>
		public object Object { get; private set; }
	}

	public class DTE
	{
		internal readonly IdeForm Ide;
		private Window activeWindow;

		internal DTE(IdeForm ide)
		{
			Ide = ide;
			Windows = new Windows(this);
			Commands = new Commands(this);
			CommandBars = new CommandBars(ide);
			ItemOperations = new ItemOperations(this);
		}

		public string RegistryRoot { get { return @"Software\Microsoft\VisualStudio\7.1"; } }
		public Windows Windows { get; private set; }
		public Commands Commands { get; private set; }
		public CommandBars CommandBars { get; private set; }
		public ItemOperations ItemOperations { get; private set; }
		public Window ActiveWindow { get { return activeWindow; } }

		/// <summary>The document on the front tab, even while a tool window is active.</summary>
		public Document ActiveDocument
		{
			get
			{
				return Host.Run(() =>
				{
					Window window = Ide.Documents.SelectedTab == null ? null : (Window) Ide.Documents.SelectedTab.Tag;
					return window == null ? null : window.Document;
				});
			}
		}

		internal void Activated(Control frame)
		{
			if (frame != null) activeWindow = (Window) frame.Tag;
		}
	}

	public class Windows
	{
		private readonly DTE dte;
		private readonly Window output;
		private readonly Window browser;

		internal Windows(DTE dte)
		{
			this.dte = dte;
			output = new Window(dte, "Tool", dte.Ide.OutputPanel, new OutputWindow(dte.Ide));
			TabPage page = new TabPage("Web Browser");
			SHDocVw.WebBrowserView view = new SHDocVw.WebBrowserView { Dock = DockStyle.Fill };
			page.Controls.Add(view);
			browser = new Window(dte, "Document", page, view);
		}

		/// <summary>
		/// ProgID and GuidPosition are ignored in this stub: every call hosts a new
		/// VSUserControlHostCtl in the one right-hand panel, whereas EnvDTE creates the control
		/// that the ProgID names.
		/// </summary>
		public Window CreateToolWindow(AddIn AddInInst, string ProgID, string Caption, string GuidPosition, ref object DocObj)
		{
			VSUserControlHostLib.VSUserControlHostCtl control = new VSUserControlHostLib.VSUserControlHostCtl { Dock = DockStyle.Fill };
			DocObj = control;
			return Host.Run(() =>
			{
				dte.Ide.ToolPanel.Controls.Add(control);
				dte.Ide.ToolPanel.Controls.Add(new Label { Text = Caption, Dock = DockStyle.Top, BackColor = SystemColors.ActiveCaption, ForeColor = SystemColors.ActiveCaptionText });
				Window window = new Window(dte, "Tool", dte.Ide.ToolPanel, control);
				if (dte.ActiveWindow == null) dte.Activated(dte.Ide.ToolPanel);
				return window;
			});
		}

		/// <summary>
		/// Only the two kind names above are found here; any other string throws, and a number
		/// fails on the cast, while EnvDTE also accepts a 1-based position.
		/// </summary>
		public Window Item(object index)
		{
			if ((string) index == Constants.vsWindowKindOutput) return output;
			if ((string) index == Constants.vsWindowKindWebBrowser) return browser;
			throw new ArgumentException("No window " + index);
		}

		/// <summary>A text document on a new tab in front.</summary>
		internal Window Open(string fullName, string text)
		{
			return Host.Run(() =>
			{
				TabPage page = new TabPage(Path.GetFileName(fullName));
				TextBox box = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsTab = true, WordWrap = false, ScrollBars = ScrollBars.Both, Font = new Font(FontFamily.GenericMonospace, 10), Text = text };
				page.Controls.Add(box);
				Window window = new Window(dte, "Document", page, null);
				window.Document = new Document(window, box, fullName);
				window.Activate();
				return window;
			});
		}
	}

	public class Window
	{
		private readonly DTE dte;
		private readonly Control frame;

		/// <summary>frame: a tab of the document area, or a docked panel of a tool window.</summary>
		internal Window(DTE dte, string kind, Control frame, object content)
		{
			this.dte = dte;
			this.frame = frame;
			frame.Tag = this;
			Kind = kind;
			Object = content;
		}

		public string Kind { get; private set; }
		public object Object { get; private set; }
		public Document Document { get; internal set; }

		public bool Visible
		{
			get { return Host.Run(() => frame is TabPage ? frame.Parent != null : frame.Visible); }
			set { Host.Run(() => Show(value)); }
		}

		private void Show(bool visible)
		{
			TabPage page = frame as TabPage;
			if (page == null) frame.Visible = visible;
			else if (visible)
			{
				if (page.Parent == null) dte.Ide.Documents.TabPages.Add(page);
				dte.Ide.Documents.SelectedTab = page;
			}
			else dte.Ide.Documents.TabPages.Remove(page);
		}

		public void Activate()
		{
			Host.Run(() =>
			{
				Show(true);
				dte.Activated(frame);
			});
		}

		/// <summary>The stand-in's windows have no tab picture.</summary>
		public void SetTabPicture(object Picture) {}
	}

	public class Document
	{
		private readonly Window window;
		internal readonly TextBox Text;

		internal Document(Window window, TextBox text, string fullName)
		{
			this.window = window;
			Text = text;
			FullName = fullName;
		}

		/// <summary>Every document of the stand-in is a plain text document.</summary>
		public string Kind { get { return "{8E7B96A8-E33D-11D0-A6D5-00C04FB67F6A}"; } }
		public string FullName { get; private set; }

		public void Activate() { window.Activate(); }

		public vsSaveStatus Save(string FileName)
		{
			Host.Run(() => File.WriteAllText(FileName == "" ? FullName : FileName, Text.Text));
			return vsSaveStatus.vsSaveSucceeded;
		}

		public object Object(string ModelKind) { return new TextDocument(this); }
	}

	public class TextDocument
	{
		private readonly Document document;

		internal TextDocument(Document document) { this.document = document; }

		public TextPoint StartPoint { get { return new TextPoint(0); } }

		public EditPoint CreateEditPoint(TextPoint TextPoint) { return new EditPoint(document.Text, TextPoint.Offset); }
	}

	public class TextPoint
	{
		internal int Offset;

		internal TextPoint(int offset) { Offset = offset; }
	}

	public class EditPoint : TextPoint
	{
		private readonly TextBox text;

		internal EditPoint(TextBox text, int offset) : base(offset) { this.text = text; }

		public void Insert(string Text)
		{
			Host.Run(() => text.Text = text.Text.Insert(Offset, Text));
			Offset += Text.Length;
		}
	}

	public class ItemOperations
	{
		private readonly DTE dte;

		internal ItemOperations(DTE dte) { this.dte = dte; }

		/// <summary>A new, empty text document named Name, saved into the working folder.</summary>
		public Window NewFile(string Item, string Name, string ViewKind) { return dte.Windows.Open(Name, ""); }
	}

	public class OutputWindow
	{
		internal OutputWindow(IdeForm ide) { OutputWindowPanes = new OutputWindowPanes(ide); }

		public OutputWindowPanes OutputWindowPanes { get; private set; }
	}

	public class OutputWindowPanes
	{
		private readonly IdeForm ide;
		private readonly List<OutputWindowPane> panes = new List<OutputWindowPane>();

		internal OutputWindowPanes(IdeForm ide) { this.ide = ide; }

		/// <summary>
		/// Panes are found by name only in this stub; EnvDTE also takes a 1-based number, which
		/// here fails on the string cast.
		/// </summary>
		public OutputWindowPane Item(object index)
		{
			foreach (OutputWindowPane pane in panes)
				if (pane.Name == (string) index) return pane;
			throw new ArgumentException("No pane " + index);
		}

		public OutputWindowPane Add(string Name)
		{
			return Host.Run(() =>
			{
				TextBox box = new TextBox { Name = Name, Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
				ide.OutputPanel.Controls.Add(box);
				ide.Panes.Items.Add(Name);
				OutputWindowPane pane = new OutputWindowPane(ide, box);
				panes.Add(pane);
				return pane;
			});
		}
	}

	public class OutputWindowPane
	{
		private readonly IdeForm ide;
		private readonly TextBox text;

		internal OutputWindowPane(IdeForm ide, TextBox text)
		{
			this.ide = ide;
			this.text = text;
		}

		public string Name { get { return text.Name; } }

		public void Clear() { Host.Run(() => text.Clear()); }

		public void OutputString(string Text) { Host.Run(() => text.AppendText(Text.Replace("\n", Environment.NewLine))); }

		public void Activate() { Host.Run(() => ide.Panes.SelectedItem = Name); }
	}

	public class Commands
	{
		private readonly DTE dte;
		internal readonly List<Command> All = new List<Command>();

		internal Commands(DTE dte) { this.dte = dte; }

		/// <summary>
		/// ID is ignored and only a full command name matches in this stub, whereas EnvDTE can also
		/// look a command up by a GUID paired with that ID.
		/// </summary>
		public Command Item(object index, int ID)
		{
			foreach (Command command in All)
				if (command.Name == (string) index) return command;
			throw new ArgumentException("No command " + index);
		}

		/// <summary>
		/// MSOButton, Bitmap, ContextUIGUIDs and the disabled flags are ignored in this stub, so
		/// the command never gets a picture; EnvDTE uses Bitmap to pick the button's picture.
		/// </summary>
		public Command AddNamedCommand(AddIn AddInInstance, string Name, string ButtonText, string Tooltip, bool MSOButton, int Bitmap, ref object[] ContextUIGUIDs, int vsCommandDisabledFlagsValue)
		{
			Command command = new Command(this, AddInInstance, AddInInstance.ProgID + "." + Name, ButtonText, Tooltip);
			foreach (Command other in All)
				if (other.Name == command.Name) throw new ArgumentException("Command " + command.Name + " exists");
			All.Add(command);
			return command;
		}

		/// <summary>
		/// Type, CommandBarParent and Position are ignored in this stub, so every bar becomes a
		/// toolbar below the menu bar; EnvDTE places the new bar under its parent, for example as a
		/// submenu of a menu.
		/// </summary>
		public object AddCommandBar(string Name, vsCommandBarType Type, object CommandBarParent, int Position)
		{
			return Host.Run(() =>
			{
				ToolStrip strip = new ToolStrip { Name = Name };
				dte.Ide.AddBar(strip);
				return new CommandBar(strip, strip.Items);
			});
		}
	}

	public class Command
	{
		private readonly Commands commands;
		private readonly AddIn addIn;
		private readonly string caption;
		private readonly string toolTip;
		private readonly List<CommandBarControl> controls = new List<CommandBarControl>();

		internal Command(Commands commands, AddIn addIn, string name, string caption, string toolTip)
		{
			this.commands = commands;
			this.addIn = addIn;
			this.caption = caption;
			this.toolTip = toolTip;
			Name = name;
		}

		public string Name { get; private set; }

		/// <summary>A menu item or button for the command at the 1-based Position of a bar.</summary>
		public CommandBarControl AddControl(object Owner, int Position)
		{
			CommandBarControl control = ((CommandBar) Owner).Controls.Add(MsoControlType.msoControlButton, Type.Missing, Type.Missing, Position, true);
			Host.Run(() =>
			{
				control.Item.Text = caption;
				control.Item.ToolTipText = toolTip;
				control.Item.Click += delegate { Exec(); };
			});
			controls.Add(control);
			return control;
		}

		private void Exec()
		{
			IDTCommandTarget target = (IDTCommandTarget) addIn.Object;
			vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
			object text = null, variantIn = null, variantOut = null;
			bool handled = false;
			target.QueryStatus(Name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
			if ((status & vsCommandStatus.vsCommandStatusEnabled) != 0)
				target.Exec(Name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref variantIn, ref variantOut, ref handled);
		}

		public void Delete()
		{
			foreach (CommandBarControl control in controls) control.Delete(true);
			commands.All.Remove(this);
		}
	}
}
