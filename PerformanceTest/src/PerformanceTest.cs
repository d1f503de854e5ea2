/*
 * Times a repeated group of remote queries and writes each round's elapsed milliseconds to a text
 * file, one line per round. Clicking Test starts a background thread running test. That thread
 * validates the inputs on the form's thread, then fetches a ticket list with the entered username
 * and password. For the chosen count it runs three queries against the first ticket, writes the
 * tick difference and advances the progress bar. showStatus and showProgress route every update
 * through Invoke. testThread holds the single running test, which a new Test click or the form's
 * Dispose aborts and joins, and Cancel aborts before exiting the application.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Threading;
using System.IO;

namespace PerformanceTest
{
	public class PerformanceTest : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox tbFileName;
		private System.Windows.Forms.Label lbFileName;
		private System.Windows.Forms.Label lbNumberOfJobs;
		private System.Windows.Forms.TextBox tbNumberOfJobs;
		private System.Windows.Forms.Button btTest;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Label lbUsername;
		private System.Windows.Forms.TextBox tbUsername;
		private System.Windows.Forms.Label lbPassword;
		private System.Windows.Forms.TextBox tbPassword;
		private System.Windows.Forms.GroupBox gbUserSettings;
		private System.Windows.Forms.GroupBox gbSettings;
		private System.Windows.Forms.GroupBox gbStatus;
		private System.Windows.Forms.TextBox tbStatus;
		private System.Windows.Forms.ProgressBar progressBar;

		private DCL_VSI.de.discourse.was.DCLExperimentService experimentService;
		private DCL_VSI.de.discourse.was1.DCLTicketServer ticketServer;
		/// <summary>
		/// Null until the first Test click and replaced by each later one; the handlers and Dispose
		/// rely on catching the exception that a null thread raises.
		/// </summary>
		private System.Threading.Thread testThread;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public PerformanceTest()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Both service proxies are created once and used by every test run, from the worker
			// thread.
			experimentService = new DCL_VSI.de.discourse.was.DCLExperimentService();
			ticketServer = new DCL_VSI.de.discourse.was1.DCLTicketServer();
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// A test still running ends with the window, as Cancel ends it, once it has closed its
				// file.
				try
				{
					// If Test was never clicked, testThread is null, so Abort throws and the empty
					// catch moves straight on to disposing components.
					testThread.Abort();
					testThread.Join();
				}
				catch{}
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
				this.tbFileName = new System.Windows.Forms.TextBox();
				this.lbFileName = new System.Windows.Forms.Label();
				this.lbNumberOfJobs = new System.Windows.Forms.Label();
				this.tbNumberOfJobs = new System.Windows.Forms.TextBox();
				this.btTest = new System.Windows.Forms.Button();
				this.btCancel = new System.Windows.Forms.Button();
				this.lbUsername = new System.Windows.Forms.Label();
				this.tbUsername = new System.Windows.Forms.TextBox();
				this.lbPassword = new System.Windows.Forms.Label();
				this.tbPassword = new System.Windows.Forms.TextBox();
				this.gbUserSettings = new System.Windows.Forms.GroupBox();
				this.gbSettings = new System.Windows.Forms.GroupBox();
				this.gbStatus = new System.Windows.Forms.GroupBox();
				this.tbStatus = new System.Windows.Forms.TextBox();
				this.progressBar = new System.Windows.Forms.ProgressBar();
				this.gbStatus.SuspendLayout();
				this.SuspendLayout();
				// 
				// tbFileName
				// 
				this.tbFileName.Location = new System.Drawing.Point(104, 136);
				this.tbFileName.Name = "tbFileName";
				this.tbFileName.Size = new System.Drawing.Size(176, 20);
				this.tbFileName.TabIndex = 0;
				this.tbFileName.Text = "result.dat";
				// 
				// lbFileName
				// 
				this.lbFileName.Location = new System.Drawing.Point(16, 136);
				this.lbFileName.Name = "lbFileName";
				this.lbFileName.Size = new System.Drawing.Size(64, 23);
				this.lbFileName.TabIndex = 1;
				this.lbFileName.Text = "File Name";
				// 
				// lbNumberOfJobs
				// 
				this.lbNumberOfJobs.Location = new System.Drawing.Point(16, 168);
				this.lbNumberOfJobs.Name = "lbNumberOfJobs";
				this.lbNumberOfJobs.Size = new System.Drawing.Size(88, 23);
				this.lbNumberOfJobs.TabIndex = 3;
				this.lbNumberOfJobs.Text = "Number of jobs";
				// 
				// tbNumberOfJobs
				// 
				this.tbNumberOfJobs.Location = new System.Drawing.Point(104, 168);
				this.tbNumberOfJobs.Name = "tbNumberOfJobs";
				this.tbNumberOfJobs.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
				this.tbNumberOfJobs.Size = new System.Drawing.Size(40, 20);
				this.tbNumberOfJobs.TabIndex = 2;
				this.tbNumberOfJobs.Text = "";
				// 
				// btTest
				// 
				this.btTest.Location = new System.Drawing.Point(104, 320);
				this.btTest.Name = "btTest";
				this.btTest.TabIndex = 4;
				this.btTest.Text = "Test";
				this.btTest.Click += new System.EventHandler(this.btTest_Click);
				// 
				// btCancel
				// 
				this.btCancel.Location = new System.Drawing.Point(208, 320);
				this.btCancel.Name = "btCancel";
				this.btCancel.TabIndex = 5;
				this.btCancel.Text = "Cancel";
				this.btCancel.Click += new System.EventHandler(this.btCancel_Click);
				// 
				// lbUsername
				// 
				this.lbUsername.Location = new System.Drawing.Point(16, 32);
				this.lbUsername.Name = "lbUsername";
				this.lbUsername.Size = new System.Drawing.Size(64, 23);
				this.lbUsername.TabIndex = 7;
				this.lbUsername.Text = "Username";
				// 
				// tbUsername
				// 
				this.tbUsername.Location = new System.Drawing.Point(104, 32);
				this.tbUsername.Name = "tbUsername";
				this.tbUsername.Size = new System.Drawing.Size(176, 20);
				this.tbUsername.TabIndex = 6;
				this.tbUsername.Text = "";
				// 
				// lbPassword
				// 
				this.lbPassword.Location = new System.Drawing.Point(16, 64);
				this.lbPassword.Name = "lbPassword";
				this.lbPassword.Size = new System.Drawing.Size(64, 23);
				this.lbPassword.TabIndex = 9;
				this.lbPassword.Text = "Password";
				// 
				// tbPassword
				// 
				this.tbPassword.Location = new System.Drawing.Point(104, 64);
				this.tbPassword.Name = "tbPassword";
				this.tbPassword.PasswordChar = '*';
				this.tbPassword.Size = new System.Drawing.Size(176, 20);
				this.tbPassword.TabIndex = 8;
				this.tbPassword.Text = "";
				// 
				// gbUserSettings
				// 
				this.gbUserSettings.Location = new System.Drawing.Point(8, 8);
				this.gbUserSettings.Name = "gbUserSettings";
				this.gbUserSettings.Size = new System.Drawing.Size(280, 88);
				this.gbUserSettings.TabIndex = 10;
				this.gbUserSettings.TabStop = false;
				this.gbUserSettings.Text = "User Settings";
				// 
				// gbSettings
				// 
				this.gbSettings.Location = new System.Drawing.Point(8, 112);
				this.gbSettings.Name = "gbSettings";
				this.gbSettings.Size = new System.Drawing.Size(280, 88);
				this.gbSettings.TabIndex = 11;
				this.gbSettings.TabStop = false;
				this.gbSettings.Text = "Settings";
				// 
				// gbStatus
				// 
				this.gbStatus.Controls.Add(this.progressBar);
				this.gbStatus.Controls.Add(this.tbStatus);
				this.gbStatus.Location = new System.Drawing.Point(8, 216);
				this.gbStatus.Name = "gbStatus";
				this.gbStatus.Size = new System.Drawing.Size(280, 88);
				this.gbStatus.TabIndex = 12;
				this.gbStatus.TabStop = false;
				this.gbStatus.Text = "Status";
				// 
				// tbStatus
				// 
				this.tbStatus.Location = new System.Drawing.Point(8, 24);
				this.tbStatus.Multiline = true;
				this.tbStatus.Name = "tbStatus";
				this.tbStatus.ReadOnly = true;
				this.tbStatus.Size = new System.Drawing.Size(264, 24);
				this.tbStatus.TabIndex = 0;
				this.tbStatus.Text = "";
				// 
				// progressBar
				// 
				this.progressBar.Location = new System.Drawing.Point(8, 64);
				this.progressBar.Name = "progressBar";
				this.progressBar.Size = new System.Drawing.Size(264, 8);
				this.progressBar.TabIndex = 1;
				// 
				// PerformanceTest
				// 
				this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
				this.ClientSize = new System.Drawing.Size(296, 349);
				this.Controls.Add(this.gbStatus);
				this.Controls.Add(this.lbPassword);
				this.Controls.Add(this.tbPassword);
				this.Controls.Add(this.lbUsername);
				this.Controls.Add(this.tbUsername);
				this.Controls.Add(this.btCancel);
				this.Controls.Add(this.btTest);
				this.Controls.Add(this.lbNumberOfJobs);
				this.Controls.Add(this.tbNumberOfJobs);
				this.Controls.Add(this.lbFileName);
				this.Controls.Add(this.tbFileName);
				this.Controls.Add(this.gbUserSettings);
				this.Controls.Add(this.gbSettings);
				this.HelpButton = true;
				this.Name = "PerformanceTest";
				this.Text = "DCL Performance Test";
				this.gbStatus.ResumeLayout(false);
				this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new PerformanceTest());
		}

		//------------------------------------------------------------
		// Event Handler

		private void btTest_Click(object sender, System.EventArgs e)
		{
			try
			{
				// This stops any earlier run, and waits until it has closed its file, before starting
				// a new one. On the first click there is no thread yet, and the empty catch absorbs
				// that.
				testThread.Abort();
				testThread.Join();
			}
			catch{}

			try
			{
				// starte test
				testThread = new Thread(new ThreadStart(test));
				// A background thread does not keep the process alive once the message loop has
				// ended.
				testThread.IsBackground = true;
				testThread.Start();
			}
			catch(ThreadAbortException)
			{}
		}

		private void btCancel_Click(object sender, System.EventArgs e)
		{
			// Beende Test
			try
			{
				// When no test has been started, testThread is null and the empty catch swallows
				// the resulting exception.
				testThread.Abort();
			}
			catch{}

			// Beende Anwendung
			Application.Exit();
		}

		//------------------------------------------------------------
		// Methods

		private delegate bool ValidateDelegate();

		/// <summary>
		/// Its signature matches showStatus, so the method can re-enter itself through Invoke on
		/// the form's thread.
		/// </summary>
		private delegate void StatusDelegate(string text);

		private delegate void ProgressDelegate(int value, int maximum);

		// The status is written on the form's own thread. A test being stopped writes none: its
		// form may be closing, and a query stopped then fails as a lost connection.
		private void showStatus(string text)
		{
			// ThreadState is a set of flags, so AbortRequested is tested by mask. The flag stays
			// set while the abort unwinds through test.
			if((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) != 0)
				return;
			if(this.InvokeRequired)
			{
				// Invoke blocks the worker until the form's thread has run the nested call, which
				// then takes the direct path.
				this.Invoke(new StatusDelegate(showStatus), new object[] {text});
				return;
			}
			tbStatus.Text = text;
		}

		// The progress bar is set on the form's own thread.
		private void showProgress(int value, int maximum)
		{
			if(this.InvokeRequired)
			{
				this.Invoke(new ProgressDelegate(showProgress), new object[] {value, maximum});
				return;
			}
			// Value is set last so that it is checked against the new range; showProgress(3, 10)
			// fills three tenths of the bar.
			progressBar.Minimum = 0;
			progressBar.Maximum = maximum;
			progressBar.Value = value;
		}

		private void test()
		{
			// On invalid input, validate has already set the status message. It reads and writes
			// the form's boxes, so it runs on the form's thread.
			if(!(bool) this.Invoke(new ValidateDelegate(validate)))
				return;

			showStatus("Prepare for testing...");

			// This conversion cannot fail here, because validate already parsed the same text and
			// required it to be at least 1.
			int numberOfJobs = Convert.ToInt32(tbNumberOfJobs.Text);
			long time = 0;
			bool hasMore;

			// Hole Job
			string[] ticketList;
			try
			{
				// Any exception from the login call is reported as a connection failure.
				ticketList = ticketServer.GetTicketList(tbUsername.Text, tbPassword.Text, out hasMore);
			}
			catch
			{
				showStatus("Connection to DCL failed");
				return;
			}
			// Only the first ticket is timed, in every round; the server reports login errors as
			// strings in this slot.
			string ticket = ticketList[0];

			if(ticket == "S_ERROR_INVALID_LOGIN")
			{
				showStatus("Invalid username or password.");
				return;
			}
			else if(ticket == "S_ERROR_NOTHING_FOUND")
			{
				showStatus("No jobs found.");
				return;
			}

			// setze ProgressBar
			// Maximum equals the run count, so the bar fills exactly after the last round.
			showProgress(0, numberOfJobs);

			// erstelle Datei
			StreamWriter sw;
			try
			{
				sw = File.CreateText(tbFileName.Text);
			}
			catch
			{
				showStatus("Invaild file name");
				return;
			}

			// Messe Zeit
			try
			{
				showStatus("Testing...");
				for(int i = 0; i < numberOfJobs; i++)
				{
					// mache Queries
					time = Environment.TickCount;
					experimentService.GetExperimentTypeofTicket(ticket);
					experimentService.GetExperimentStatus(ticket);
					ticketServer.GetUsageStart(ticket);
					time = Environment.TickCount - time;

					sw.WriteLine(time);
					// Using i + 1 means the value equals the maximum after the last round.
					showProgress(i + 1, numberOfJobs);
				}
			}
			catch(ThreadAbortException)
			{}
			catch
			{
				showStatus("Connection to DCL failed");
				// Returning here skips "Test finished", while the finally block still closes the
				// file.
				return;
			}
			finally
			{
				// The times so far are kept, also when a query fails or the test is stopped.
				sw.Close();
			}

			showStatus("Test finished");
		}

		/// <summary>
		/// The checks run in order and the first one that fails sets its message and returns false.
		/// It writes tbStatus directly because test calls it through Invoke.
		/// </summary>
		private bool validate()
		{
			if(tbUsername.Text.Length == 0)
			{
				tbStatus.Text = "Please enter a username!";
				return false;
			}
			if(tbPassword.Text.Length == 0)
			{
				tbStatus.Text = "Please enter a password!";
				return false;
			}
			if(tbFileName.Text.Length == 0)
			{
				tbStatus.Text = "Please enter a file name!";
				return false;
			}
			if(tbNumberOfJobs.Text.Length == 0)
 			{
				tbStatus.Text = "Please enter a number!";
				return false;
			}
			// Capping the text at five characters keeps the value at 99999 or less, so the parse
			// below cannot overflow; a negative value such as "-9999" fails the next check.
			if(tbNumberOfJobs.Text.Length > 5)
			{
				tbStatus.Text = "Number to large!";
				return false;
			}

			try
			{
				int num = Convert.ToInt32(tbNumberOfJobs.Text);
				if(num < 1)
				{
					tbStatus.Text = "Number must be greater than 0!";
					return false;
				}
			}
			catch(ArgumentNullException)
			{
				tbStatus.Text = "Please enter a number!";
				return false;
			}
			catch(FormatException)
			{
				tbStatus.Text = "Please enter a number!";
				return false;
			}

			return true;
		}
	}
}
