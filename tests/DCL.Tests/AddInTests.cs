using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DCL.Tests
{
	/// <summary>
	/// Shares the one LabFixture server with the other "Lab" classes.
	/// </summary>
	[Collection("Lab")]
	public class AddInTests
	{
		/// <summary>
		/// Ide.Click does not wait for the modal dialog, so this polls the open forms until the
		/// dialog appears.
		/// </summary>
		private static Form Settings()
		{
			Form settings = null;
			Ui.WaitFor(() => (settings = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "DCL VSI - Settings")) != null);
			return settings;
		}

		[Fact]
		public void LoadBuildsMenuToolbarAndJobExplorer()
		{
			// The job sent here beforehand gives exactly one experiment with one job, which is
			// what the asserts on the tree expect.
			LabFixture.Send("user3", "Robot Arm", "class A {}");
			using (Ide ide = new Ide("user3"))
			{
				Ui.WaitFor(() => ide.Status == "Ready");
				// The commands are sorted so that only the set is compared, not the menu order.
				Assert.Equal(new[] {"Camera Views", "Refresh", "Send to Elevator", "Send to Robot Arm", "Send to Traffic Light", "Settings...", "Show Job Explorer"},
					ide.MenuTexts("&DCL").OrderBy(t => t).ToArray());
				Assert.Equal(new[] {"Elevator", "Robot Arm"}, ide.MenuTexts("&DCL", "Camera Views").OrderBy(t => t));
				ToolStripComboBox box = Ui.Get<ToolStrip>(ide.Form, "DCL ToolBar").Items.OfType<ToolStripComboBox>().Single();
				Assert.Equal(new object[] {"Elevator", "Robot Arm", "Traffic Light"}, box.Items.Cast<object>().ToArray());
				// The combo box starts on its first entry.
				Assert.Equal("Elevator", box.SelectedItem);
				Assert.Single(ide.Tree(), t => t.StartsWith("Robot Arm"));
				// Tree indents jobs by two spaces, so exactly one indented line means one job
				// across all experiments.
				Assert.Single(ide.Tree(), t => t.StartsWith("  "));
			}
		}

		[Fact]
		public void LoadReadsEachCameraThatHasANameAndAUrlInEitherOrder()
		{
			// Ide makes this folder the current directory. Camera B has no url and must be
			// skipped. Camera A has its url before its name, which shows that the order does not
			// matter.
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dcl-cameras")).FullName;
			File.WriteAllText(Path.Combine(folder, "config.xml"), "<settings><cameras>"
				+ "<camera><url>http://127.0.0.1:8091/camera/a</url><name>A</name></camera>"
				+ "<camera><name>B</name></camera>"
				+ "<camera><name>C</name><url>http://127.0.0.1:8091/camera/c</url></camera>"
				+ "</cameras></settings>");
			using (Ide ide = new Ide("user22", folder: folder))
				Assert.Equal(new[] {"A", "C"}, ide.MenuTexts("&DCL", "Camera Views").OrderBy(t => t));
		}

		[Fact]
		public void LoadWithBadCredentialsShowsNoConnection()
		{
			// With the password "wrong" the status becomes "No Connection" and no send commands
			// are built.
			using (Ide ide = new Ide("user4", "wrong"))
			{
				Ui.WaitFor(() => ide.Status == "No Connection");
				Assert.Null(ide.Menu("&DCL", "Send to Elevator"));
			}
		}

		[Fact]
		public void SettingsChecksTheConnectionAndOkSavesChangedCredentials()
		{
			// Only user6 has a Traffic Light job. Its node showing up after OK shows that the
			// refresh ran with the new credentials.
			LabFixture.Send("user6", "Traffic Light", "class A {}");
			using (Ide ide = new Ide("user5"))
			{
				ide.Click(ide.Menu("&DCL", "Settings..."));
				Form settings = Settings();
				TextBox status = Ui.Get<TextBox>(settings, "txtError");
				Ui.WaitFor(() => status.Text.EndsWith("Connected successfully."));
				bool offThread = false;
				// InvokeRequired is true only when the text changes on a thread other than the
				// dialog's, so offThread records any such write.
				status.TextChanged += (s, e) => offThread |= status.InvokeRequired;
				Ui.Do(settings, () =>
				{
					Ui.Get<TextBox>(settings, "txtPassword").Text = "wrong";
					Ui.Get<Button>(settings, "btmTest").PerformClick();
				});
				Ui.WaitFor(() => status.Text.EndsWith("Invalid username or password."));
				Assert.False(offThread, "the status is written on the dialog's thread");
				Ui.Do(settings, () =>
				{
					Ui.Get<TextBox>(settings, "txtUsername").Text = "user6";
					Ui.Get<TextBox>(settings, "txtPassword").Text = "pw";
					Ui.Get<Button>(settings, "btmOk").PerformClick();
				});
				Ui.WaitFor(() => ide.Experiment("Traffic Light") != null);
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Ide.AddInKey))
					Assert.Equal("user6", key.GetValue("username"));
			}
		}

		[Fact]
		public void RefreshReloadsJobsAndRebuildsTheMenuOnce()
		{
			using (Ide ide = new Ide("user7"))
			{
				// user7 has no jobs at load, so the Elevator job sent next can only appear after
				// Refresh.
				Ui.WaitFor(() => ide.Status == "No experiments found");
				LabFixture.Send("user7", "Elevator", "class A {}");
				ide.Click(ide.Menu("&DCL", "Refresh"));
				Ui.WaitFor(() => ide.Experiment("Elevator") != null && ide.Status == "Ready");
				// The counts after the refresh are the same as after a load (7 commands, 2
				// cameras, 3 experiments), so the menu was rebuilt once and not added to.
				Assert.Equal(7, ide.MenuTexts("&DCL").Length);
				Assert.Equal(2, ide.MenuTexts("&DCL", "Camera Views").Length);
				Assert.Equal(3, Ui.Get<ToolStrip>(ide.Form, "DCL ToolBar").Items.OfType<ToolStripComboBox>().Single().Items.Count);
			}
		}

		[Fact]
		public void ShowJobExplorerShowsTheClosedToolWindow()
		{
			using (Ide ide = new Ide("user8"))
			{
				// The Job Explorer's grandparent is the tool window. It is hidden on the UI
				// thread.
				Control window = ide.JobExplorer.Parent.Parent;
				Ui.Do(ide.Form, () => window.Visible = false);
				ide.Click(ide.Menu("&DCL", "Show Job Explorer"));
				Ui.WaitFor(() => Ui.Run(ide.Form, () => window.Visible));
			}
		}
	}
}
