/*
 * Drives the add-in's job commands against the lab server, one account per test: send from the
 * toolbar and the menu, cancel, delete, stop and start updating, view code, view results, the
 * camera view and unload. Jobs are sent through the IDE or beforehand with LabFixture.Send. They
 * are then found under their experiment node in the Job Explorer tree and polled until their text
 * ends with a state such as "(Finished)". Context menu commands are found with Ide.RightClick and
 * run with Ide.Choose. Error boxes are read and closed with Ide.Message.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using DCL_VSI.de.discourse.was;
using DCL_VSI.de.discourse.was1;
using Extensibility;
using Xunit;

namespace DCL.Tests
{
	[Collection("Lab")]
	public class JobTests
	{
		/// <summary>
		/// Waits for both the experiment node and its first child, because the node can exist
		/// before its jobs are filled in. Both are read on the UI thread.
		/// </summary>
		private static TreeNode FirstJob(Ide ide, string experiment)
		{
			TreeNode node = null;
			Ui.WaitFor(() => ide.Experiment(experiment) != null && (node = Ui.Run(ide.Form, () => ide.Experiment(experiment).FirstNode)) != null);
			return node;
		}

		/// <summary>
		/// The job's state ends its text, so only the suffix is compared.
		/// </summary>
		private static void WaitForText(Ide ide, TreeNode node, string text)
		{
			Ui.WaitFor(() => Ui.Run(ide.Form, () => node.Text).EndsWith(text));
		}

		[Fact]
		public void SendFromTheToolbarShowsTheJobAndItsOutput()
		{
			using (Ide ide = new Ide("user9"))
			{
				// user9 starts without jobs, so the job found next is the one this test sends.
				Ui.WaitFor(() => ide.Status == "No experiments found");
				ToolStrip bar = Ui.Get<ToolStrip>(ide.Form, "DCL ToolBar");
				// The toolbar's only button is the send button. It sends to the experiment chosen
				// in the combo box, which starts on Elevator.
				ToolStripButton send = bar.Items.OfType<ToolStripButton>().Single();
				ide.Click(send);
				Ui.WaitFor(() => ide.Output.Contains("Result Code: "));
				Assert.Contains("Compiling...", ide.Output);
				Assert.Contains("Executing...", ide.Output);
				Assert.EndsWith("Result Code: Successful", ide.Output);
				TreeNode job = FirstJob(ide, "Elevator");
				// Sending also selects the new job in the tree.
				Assert.Same(job, Ui.Run(ide.Form, () => ide.Jobs.SelectedNode));
				WaitForText(ide, job, "(Finished)");
				// With no experiment chosen the send is refused, and the next one still goes through.
				ToolStripComboBox box = bar.Items.OfType<ToolStripComboBox>().Single();
				// The document gets focus first, so the refusal comes from the empty experiment
				// choice and not from the active tool window check.
				Ui.Do(ide.Form, () => Ui.Get<TabControl>(ide.Form, "Documents").SelectedTab.Controls[0].Focus());
				Ui.Do(ide.Form, () => box.SelectedIndex = -1);
				ide.Click(send);
				Assert.StartsWith("Unkonwn error occurred.\nSending to DCL canceled.", Ide.Message());
				Ui.Do(ide.Form, () => box.SelectedIndex = 0);
				ide.Click(send);
				// The second send lands under the same experiment, so the node then holds two
				// jobs.
				Ui.WaitFor(() => Ui.Run(ide.Form, () => job.Parent.Nodes.Count) == 2);
			}
		}

		[Fact]
		public void SendFromTheMenuShowsTheCompilerOutputOfAFailedJob()
		{
			// The syntax error makes the compiler report CS1525, and the job ends as Failed.
			using (Ide ide = new Ide("user10", program: "class A { int x = }"))
			{
				Ui.WaitFor(() => ide.Menu("&DCL", "Send to Robot Arm") != null);
				ide.Click(ide.Menu("&DCL", "Send to Robot Arm"));
				Ui.WaitFor(() => ide.Output.Contains("Result Code: "));
				Assert.Contains("error CS1525", ide.Output);
				Assert.EndsWith("Result Code: Failed", ide.Output);
				WaitForText(ide, FirstJob(ide, "Robot Arm"), "(Failed)");
			}
		}

		[Fact]
		public void SendIsRefusedWithoutAnActiveDocument()
		{
			using (Ide ide = new Ide("user11"))
			{
				Ui.WaitFor(() => ide.Menu("&DCL", "Send to Elevator") != null);
				// With the Jobs tree focused, a tool window and not a document is active.
				Ui.Do(ide.Form, () => ide.Jobs.Focus());
				ide.Click(ide.Menu("&DCL", "Send to Elevator"));
				Assert.Equal("A tool window is currently selected. Sending to DCL canceled.\n\nPlease select a document.", Ide.Message());
			}
			// A second IDE for the same account, this time with no file open.
			using (Ide ide = new Ide("user11", open: false))
			{
				Ui.WaitFor(() => ide.Menu("&DCL", "Send to Elevator") != null);
				ide.Click(ide.Menu("&DCL", "Send to Elevator"));
				Assert.Equal("No document open. Sending to DCL canceled.", Ide.Message());
			}
		}

		[Fact]
		public void QueuedJobShowsItsPlaceAndCanBeCanceled()
		{
			// Six jobs from another account fill the queue ahead, so user12's job waits and shows
			// "(Queued: n)".
			for (int i = 0; i < 6; i++) LabFixture.Send("user19", "Traffic Light", "class A {}");
			using (Ide ide = new Ide("user12"))
			{
				Ui.WaitFor(() => ide.Menu("&DCL", "Send to Traffic Light") != null);
				ide.Click(ide.Menu("&DCL", "Send to Traffic Light"));
				TreeNode job = FirstJob(ide, "Traffic Light");
				Ui.WaitFor(() => Ui.Run(ide.Form, () => job.Text).Contains("(Queued: "));
				// The experiment node shows its job count as one digit in parentheses.
				Ui.WaitFor(() => System.Text.RegularExpressions.Regex.IsMatch(Ui.Run(ide.Form, () => job.Parent.Text), @"^Traffic Light \([1-9]\)$"));
				// Delete Job is hidden while the job is queued.
				Assert.False(ide.RightClick(job, "&Delete Job").Visible);
				// A cancel that cannot reach the DCL fails and leaves the Job Explorer free.
				DCLExperimentService service = ide.Settings.ExperimentService;
				string url = service.Url;
				// Nothing listens on loopback port 1, so the cancel cannot connect.
				service.Url = "http://127.0.0.1:1/";
				ide.Choose(ide.RightClick(job, "&Cancel Job"));
				Assert.StartsWith("Unkonwn error occurred.\nCancel job failed.", Ide.Message());
				// JobExplorerLock is a mutex. Getting it within 30 s shows the failed cancel let
				// it go. It is released at once so the next cancel can take it.
				Assert.True(ide.JobExplorer.JobExplorerLock.WaitOne(30000), "the failed cancel holds the Job Explorer");
				ide.JobExplorer.JobExplorerLock.ReleaseMutex();
				service.Url = url;
				ide.Choose(ide.RightClick(job, "&Cancel Job"));
				WaitForText(ide, job, "(Canceled)");
			}
		}

		[Fact]
		public void PollingGoesOnAfterAConnectionToTheTicketServerDrops()
		{
			using (Ide ide = new Ide("user20"))
			{
				Ui.WaitFor(() => ide.Status == "No experiments found");
				DCLTicketServer tickets = ide.Settings.TicketServer;
				string url = tickets.Url;
				// Port 0 lets the system choose a free port. The one poll it accepts is closed
				// without an answer, which drops the connection.
				TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				tickets.Url = "http://127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port + "/";
				Task<TcpClient> polled = listener.AcceptTcpClientAsync();
				Assert.True(polled.Wait(30000), "polling asks for the ticket list");
				polled.Result.Close();
				listener.Stop();
				tickets.Url = url;
				LabFixture.Send("user20", "Elevator", "class A {}");
				// A job sent after the url is put back shows up, so polling went on after the
				// drop.
				Ui.WaitFor(() => ide.Experiment("Elevator") != null);
			}
		}

		[Fact]
		public void UpdatingStopsAndStartsFromTheTreesContextMenu()
		{
			LabFixture.Send("user13", "Elevator", "class A {}");
			using (Ide ide = new Ide("user13"))
			{
				Ui.WaitFor(() => ide.Status == "Ready");
				// A null node right-clicks an empty spot near the bottom of the tree, so no job is
				// targeted and Cancel Job is hidden.
				ide.Choose(ide.RightClick(null, "&Stop Updating"));
				Assert.False(ide.RightClick(null, "&Cancel Job").Visible);
				// Once stopped, the menu offers Start Updating in place of Stop Updating.
				Ui.WaitFor(() => ide.RightClick(null, "&Start Updating") != null);
				ide.Choose(ide.RightClick(null, "&Start Updating"));
				Ui.WaitFor(() => ide.RightClick(null, "&Stop Updating") != null);
			}
		}

		[Fact]
		public void DeleteRemovesTheJobThenItsEmptyExperimentAndASendStillLandsUnderItsNode()
		{
			LabFixture.Send("user14", "Robot Arm", "class A {}");
			LabFixture.Send("user14", "Elevator", "class B {}");
			LabFixture.Send("user14", "Elevator", "class C {}");
			using (Ide ide = new Ide("user14"))
			{
				// left is the number of Elevator jobs after each delete: 1, then 0, when the
				// experiment node itself must go.
				for (int left = 1; left >= 0; left--)
				{
					TreeNode job = FirstJob(ide, "Elevator");
					Ui.Do(ide.Form, () => job.Parent.Expand());
					WaitForText(ide, job, "(Finished)");
					ide.Choose(ide.RightClick(job, "&Delete Job"));
					Ui.WaitFor(() => left == 0 ? ide.Experiment("Elevator") == null : Ui.Run(ide.Form, () => ide.Experiment("Elevator").Nodes.Count) == left);
				}
				// Robot Arm's node has moved up into the first place.
				ide.Click(ide.Menu("&DCL", "Send to Robot Arm"));
				Ui.WaitFor(() => Ui.Run(ide.Form, () => ide.Experiment("Robot Arm").Nodes.Count) == 2);
				// With Elevator gone, Robot Arm is the first line of the tree.
				Ui.WaitFor(() => ide.Tree()[0].StartsWith("Robot Arm ("));
			}
		}

		[Fact]
		public void ViewCodeAndDoubleClickOpenTheJobsCode()
		{
			LabFixture.Send("user15", "Robot Arm", "class Code {}");
			using (Ide ide = new Ide("user15"))
			{
				TreeNode job = FirstJob(ide, "Robot Arm");
				ide.Choose(ide.RightClick(job, "View &Code"));
				// The code opens as a document named after the experiment and a number. The
				// double-click opens another one, numbered 2.
				Ui.WaitFor(() => Ui.Run(ide.Form, () => ide.Form.Dte.ActiveDocument.FullName) == "Robot Arm 1.txt");
				Assert.Equal("class Code {}", ide.Document);
				Ui.Do(ide.Form, () => typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ide.Jobs, new object[] {EventArgs.Empty}));
				Ui.WaitFor(() => Ui.Run(ide.Form, () => ide.Form.Dte.ActiveDocument.FullName) == "Robot Arm 2.txt");
			}
		}

		[Fact]
		public void ViewResultsShowsTheOutputAndTheResultsPage()
		{
			// The ticket gives the address the results page must show.
			string ticket = LabFixture.Send("user16", "Elevator", "class Shown {}");
			using (Ide ide = new Ide("user16"))
			{
				TreeNode job = FirstJob(ide, "Elevator");
				Ui.Do(ide.Form, () => job.Parent.Expand());
				WaitForText(ide, job, "(Finished)");
				ide.Choose(ide.RightClick(job, "View &Results"));
				Ui.WaitFor(() => ide.Output.EndsWith("Result Code: Successful"));
				TextBox page = Ui.Run(ide.Form, () => Ui.Get<TextBox>(ide.Form, "Page"));
				Assert.Equal("http://127.0.0.1:8091/results/" + ticket, Ui.Run(ide.Form, () => Ui.Get<TextBox>(ide.Form, "Address").Text));
				Ui.WaitFor(() => Ui.Run(ide.Form, () => page.Text).Contains("class Shown {}"));
			}
		}

		[Fact]
		public void CameraViewShowsTheCamerasPicture()
		{
			using (Ide ide = new Ide("user17"))
			{
				Ui.WaitFor(() => ide.Menu("&DCL", "Camera Views", "Robot Arm") != null);
				ide.Click(ide.Menu("&DCL", "Camera Views", "Robot Arm"));
				Form camera = null;
				Ui.WaitFor(() => (camera = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Robot Arm")) != null);
				// The camera window's PictureBox gets an image once the picture has loaded.
				Ui.WaitFor(() => Ui.Run(camera, () => Ide.Find<PictureBox>(camera).Image) != null);
			}
		}

		[Fact]
		public void UnloadRemovesTheCommandsAndToolbarItems()
		{
			using (Ide ide = new Ide("user18"))
			{
				Ui.WaitFor(() => ide.Menu("&DCL", "Send to Elevator") != null);
				// OnDisconnection takes its custom array by ref, so a variable is needed.
				Array custom = new object[0];
				((IDTExtensibility2) ide.Form.AddIn.Object).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
				// After a host-shutdown disconnection the DCL menu is empty, the toolbar keeps
				// only separators, and looking up the command throws ArgumentException.
				Assert.Empty(ide.MenuTexts("&DCL"));
				Assert.DoesNotContain(Ui.Get<ToolStrip>(ide.Form, "DCL ToolBar").Items.OfType<ToolStripItem>(), i => !(i is ToolStripSeparator));
				Assert.Throws<ArgumentException>(() => ide.Form.Dte.Commands.Item("DCL_VSI.Connect.showSettings", 1));
			}
		}
	}
}
