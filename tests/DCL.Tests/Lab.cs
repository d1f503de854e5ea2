using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DCL_VSI.de.discourse.was;
using DCL_VSI.de.discourse.was1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DCL.Tests
{
	/// <summary>Starts the DCL stand-in on the port the proxies and config.xml name, with one-second
	/// phases and the accounts "user0" to "user22" (password "pw"), each test using its own.</summary>
	public class LabFixture : IDisposable
	{
		private Process server;

		public LabFixture()
		{
			System.Net.ServicePointManager.DefaultConnectionLimit = 20;
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
			string args = "DCLServer.dll --PhaseSeconds=1";
			for (int i = 0; i < 23; i++) args += " --Accounts:" + (i + 2) + ":Username=user" + i + " --Accounts:" + (i + 2) + ":Password=pw";
			server = Process.Start(new ProcessStartInfo("dotnet", args) { UseShellExecute = false, WorkingDirectory = Path.Combine(dir, "stubs/DCLServer/bin/Debug/net10.0") });
			Ui.WaitFor(() => { try { return new DCLExperimentService().ListExperiments().Length > 0; } catch { return false; } });
			Assert.False(server.HasExited, "port 8091 is taken by another DCL stand-in");
		}

		/// <summary>Stops the stand-in; an add-in thread that outlived its IDE, which the IDE's exit
		/// would end, ends with the test process a few seconds after the results are in.</summary>
		public void Dispose()
		{
			server.Kill();
			new Thread(() => { Thread.Sleep(5000); Environment.Exit(0); }) { IsBackground = true }.Start();
		}

		/// <summary>Sends a program for the user straight through the services and returns its ticket.</summary>
		public static string Send(string user, string experiment, string program)
		{
			string ticket = new DCLTicketServer().GetNewTicket(user, "pw");
			Assert.Equal("S_OK", new DCLExperimentService().UseExperiment(ticket, experiment, program));
			return ticket;
		}
	}

	[CollectionDefinition("Lab")]
	public class LabCollection : ICollectionFixture<LabFixture> {}

	public static class Ui
	{
		/// <summary>Runs a form's message loop on its own thread, as Main does, and returns the form once shown.</summary>
		public static T Show<T>(Func<T> create) where T : Form
		{
			T form = null;
			ManualResetEvent shown = new ManualResetEvent(false);
			Thread t = new Thread(() => { form = create(); form.Shown += (s, e) => shown.Set(); Application.Run(form); });
			t.SetApartmentState(ApartmentState.STA);
			t.IsBackground = true;
			t.Start();
			Assert.True(shown.WaitOne(30000), "form not shown");
			return form;
		}

		public static void Do(Control c, Action a) { Run(c, () => { a(); return 0; }); }

		/// <summary>Runs on the control's thread; a window that does not answer fails the test.</summary>
		public static T Run<T>(Control c, Func<T> f)
		{
			if (!c.InvokeRequired) return f();
			IAsyncResult result = c.BeginInvoke(f);
			Assert.True(result.AsyncWaitHandle.WaitOne(30000), "the window does not answer");
			return (T) c.EndInvoke(result);
		}

		public static T Get<T>(Control c, string name) where T : Control { return (T) c.Controls.Find(name, true)[0]; }

		public static void WaitFor(Func<bool> condition, int ms = 30000)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(sw.ElapsedMilliseconds < ms, "timed out");
				Thread.Sleep(100);
			}
		}
	}
}
