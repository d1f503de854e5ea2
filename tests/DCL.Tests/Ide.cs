using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Crownwood.Magic.Menus;
using DCL_VSI;
using Microsoft.Win32;
using VisualStudio;
using Xunit;

namespace DCL.Tests
{
	/// <summary>The IDE stand-in with the add-in loaded as its Main does, driven as a user would.</summary>
	public class Ide : IDisposable
	{
		public const string AddInKey = @"Software\Microsoft\VisualStudio\7.1\AddIns\DCL_VSI.Connect";
		public readonly IdeForm Form;
		public readonly string File;
		public readonly JobExplorer JobExplorer;

		/// <summary>Credentials as Settings saved them earlier, and a program file opened in the IDE,
		/// started in the add-in's folder or in another that holds a config.xml.</summary>
		public Ide(string user, string password = "pw", string program = "class A {}", bool open = true, string folder = null)
		{
			Environment.CurrentDirectory = folder ?? AppDomain.CurrentDomain.BaseDirectory;
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AddInKey))
			{
				key.SetValue("username", user);
				key.SetValue("password", password);
			}
			File = Path.Combine(Path.GetTempPath(), user + ".cs");
			System.IO.File.WriteAllText(File, program);
			Form = Ui.Show(() => Host.Load(open ? new[] {File} : new string[0]));
			JobExplorer = Ui.Run(Form, () => Find<JobExplorer>(Form));
			Refreshed();
		}

		/// <summary>Waits until the refresh that the load, Refresh or Settings' OK started has ended,
		/// as a user waits for the Job Explorer's status.</summary>
		public void Refreshed()
		{
			object dclvsi = typeof(JobExplorer).GetField("dclvsi", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(JobExplorer);
			Thread refresh = (Thread) dclvsi.GetType().GetField("refreshMenuAndJobExplorerThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dclvsi);
			Assert.True(refresh.Join(30000), "the refresh has not ended");
		}

		/// <summary>Leaves the IDE once its refresh has ended: the add-in's polling, which the IDE's
		/// exit would end, is ended, then the windows close.</summary>
		public void Dispose()
		{
			Refreshed();
			foreach (FieldInfo field in typeof(JobExplorer).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(Thread)))
			{
				Thread thread = (Thread) field.GetValue(JobExplorer);
				if (thread == null) continue;
				thread.Abort();
				Assert.True(thread.Join(30000), "the add-in's " + field.Name + " has not ended");
			}
			foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
				try { f.BeginInvoke(new Action(f.Close)); } catch {}
			Ui.WaitFor(() => Form.IsDisposed);
		}

		public ToolStripMenuItem Menu(params string[] path)
		{
			return Ui.Run(Form, () =>
			{
				ToolStripItemCollection items = Ui.Get<MenuStrip>(Form, "MenuBar").Items;
				ToolStripMenuItem item = null;
				foreach (string text in path)
				{
					item = items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text == text);
					if (item == null) return null;
					items = item.DropDownItems;
				}
				return item;
			});
		}

		public string[] MenuTexts(params string[] path)
		{
			return Ui.Run(Form, () => Menu(path).DropDownItems.OfType<ToolStripMenuItem>().Select(i => i.Text).ToArray());
		}

		/// <summary>Clicks without waiting, as a click that opens a modal dialog does not return.</summary>
		public void Click(ToolStripItem item) { Form.BeginInvoke(new Action(item.PerformClick)); }

		public Settings Settings { get { return (Settings) typeof(JobExplorer).GetField("settings", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(JobExplorer); } }

		public TreeView Jobs { get { return Ui.Get<TreeView>(JobExplorer, "jobs"); } }

		public string Document { get { return Ui.Run(Form, () => Ui.Get<TabControl>(Form, "Documents").SelectedTab.Controls[0].Text); } }

		public string Status { get { return Ui.Get<StatusBar>(JobExplorer, "statusBar").Panels[0].Text; } }

		public string Output { get { return Ui.Run(Form, () => Form.Controls.Find("DCL - Compiler Output", true).Select(c => c.Text).FirstOrDefault() ?? ""); } }

		public TreeNode Experiment(string name)
		{
			return Ui.Run(Form, () => Jobs.Nodes.Cast<TreeNode>().FirstOrDefault(n => (string) n.Tag == name));
		}

		public string[] Tree()
		{
			return Ui.Run(Form, () => Jobs.Nodes.Cast<TreeNode>().SelectMany(e => new[] {e.Text}.Concat(e.Nodes.Cast<TreeNode>().Select(j => "  " + j.Text))).ToArray());
		}

		/// <summary>A right click on the node, then the context menu's command of that text.</summary>
		public MenuCommand RightClick(TreeNode node, string command)
		{
			Ui.Run(Form, () =>
			{
				if (node != null && node.Parent != null) node.Parent.Expand();
				System.Drawing.Rectangle r = node == null ? new System.Drawing.Rectangle(5, Jobs.Height - 30, 1, 1) : node.Bounds;
				typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(Jobs, new object[] {new MouseEventArgs(MouseButtons.Right, 1, r.X + 1, r.Y + 1, 0)});
				return 0;
			});
			PopupMenu menu = (PopupMenu) typeof(JobExplorer).GetField("contextMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(JobExplorer);
			return menu.MenuCommands.FirstOrDefault(c => c.Text == command);
		}

		/// <summary>Runs a context menu command on the UI thread, as its click does.</summary>
		public void Choose(MenuCommand command)
		{
			Assert.True(command != null && command.Visible, "the command is not offered");
			Form.BeginInvoke(new Action(() => command.OnClick(EventArgs.Empty)));
		}

		/// <summary>The text of the error message box that shows, which is then closed.</summary>
		public static string Message()
		{
			Form box = null;
			Ui.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Error in DCL VSI")) != null);
			string text = (string) box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
			Ui.Do(box, box.Close);
			return text;
		}

		public static T Find<T>(Control parent) where T : Control
		{
			foreach (Control c in parent.Controls)
			{
				T found = c as T ?? Find<T>(c);
				if (found != null) return found;
			}
			return null;
		}
	}
}
