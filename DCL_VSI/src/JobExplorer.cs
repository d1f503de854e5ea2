/*
 * Shows a user's jobs as a two-level tree, with experiments above their jobs, and keeps it current
 * by polling two web services from background threads. refreshJobs loads the ticket list and
 * addJob files each ticket under its experiment node. updateJobs then repeats status calls at each
 * polling interval. A job node's image index is its JobStatusType value and its Tag is a boxed
 * JobProperties, so the context menu, the poller and the output watcher all read a job's state
 * from the node. The tree, usedExperiments and node tags are shared across these threads under
 * jobExplorerLock.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using Crownwood.Magic.Collections;
using Crownwood.Magic.Menus;
using System.Resources;
using DCL_VSI.de.discourse.was;
using DCL_VSI.de.discourse.was1;

namespace DCL_VSI
{
	public partial class JobExplorer : UserControl
	{
		/// <summary>
		/// Host window that receives code tabs, browser views and output-window text; it is set
		/// through the DCL_VSI property.
		/// </summary>
		private DCL_VSI dclvsi;
		
		private Settings settings;
		
		/// <summary>
		/// Both service fields are assigned only by setServer, so setServer must run before
		/// refreshJobs or any menu action.
		/// </summary>
		private DCLTicketServer ticketServer;
		
		private DCLExperimentService experimentService;
		
		/// <summary>
		/// Guards the tree, usedExperiments and node tags across the UI, poller, output and command
		/// threads; a Mutex must be released on the thread that took it.
		/// </summary>
		private Mutex jobExplorerLock;
		
		/// <summary>
		/// Maps an experiment name to the index of its node in jobs.Nodes; the values go stale when
		/// an earlier experiment node is removed, so they are rebuilt after each removal.
		/// </summary>
		private Hashtable usedExperiments;
		
		private Font jobFont;
		
		private Thread updateJobStatusThread = null;
		
		private Thread compilerOutputThread = null;
		
		/// <summary>
		/// Counts code windows opened, giving each tab a distinct number.
		/// </summary>
		private int openCodeFiles = 0;
		
		private bool isRefreshing = false;
		
		/// <summary>
		/// Image index for experiment nodes, above every JobStatusType value (0 to 6), so one index
		/// tells experiment nodes from job nodes.
		/// </summary>
		private int experimentImage = 7;
		
		/// <summary>
		/// Turns a server status string into a JobStatusType; strings not listed leave a job at
		/// Unknown.
		/// </summary>
		private Hashtable convertToJobStatusType;
		
		/// <summary>
		/// Values serve as image indices and are compared as plain numbers in the poller, the
		/// context menu and the output watcher, so renumbering changes all of them.
		/// </summary>
		private enum JobStatusType
		{
			Unknown = 0,
			Queued = 1,
			Compilation = 2,
			Execution = 3,
			Failed = 4,
			Canceled = 5,
			Finished = 6
		}
		
		private Hashtable jobStatusCaption;
		
		/// <summary>
		/// Stored boxed in a job node's Tag; unboxing yields a copy, so any change must be written
		/// back to Tag to last.
		/// </summary>
		private struct JobProperties
		{
			public JobProperties(string ticket)
			{
				this.Ticket = ticket;
				this.LastState = null;
				this.CompilerOutput = null;
				this.Code = null;
			}
			
			public string Ticket;
			
			/// <summary>
			/// Last status string that did not start with S_ERROR; it chooses the result text shown
			/// when output watching ends.
			/// </summary>
			public string LastState;
			
			public string CompilerOutput;
			
			public string Code;
		}
		
		/// <summary>
		/// Result text printed in the output window per server status; statuses not listed print
		/// "Unknown".
		/// </summary>
		private Hashtable resultCode;
		private System.Windows.Forms.TreeView jobs;
		private System.Windows.Forms.ImageList imageList;
		private System.Windows.Forms.ImageList menuImageList;
		private Crownwood.Magic.Menus.PopupMenu contextMenu;
		private Crownwood.Magic.Menus.MenuCommand mcCancel;
		private Crownwood.Magic.Menus.MenuCommand mcDelete;
		private Crownwood.Magic.Menus.MenuCommand mcViewResults;
		private Crownwood.Magic.Menus.MenuCommand mcViewCode;
		private Crownwood.Magic.Menus.MenuCommand mcStartOrStopUpdating;
		private System.Windows.Forms.StatusBar statusBar;
		private System.Windows.Forms.StatusBarPanel sbPanelText;
		private System.ComponentModel.IContainer components;

		public DCL_VSI DCL_VSI
		{
			set{ dclvsi = value; }
		}

		public Mutex JobExplorerLock
		{
			get{ return jobExplorerLock; }
		}

		public string StatusBarMsg
		{
			set{ sbPanelText.Text = value; }
		}

		public void setServer(Settings s)
		{
			// Keeps the settings object too, since it supplies the credentials, polling rate and
			// result URL used later.
			ticketServer    = s.TicketServer;
			experimentService = s.ExperimentService;
			settings = s;
		}


		public JobExplorer()
			: base()
		{
			InitializeComponent();
			// Runs after InitializeComponent because the menu commands take their images from
			// menuImageList, which that call creates.
			InitializeOwnComponents();
			jobExplorerLock = new Mutex();
			usedExperiments = new Hashtable();
			jobFont = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular);
			
			// Several server strings share one type, for example three different failure strings
			// all give Failed (image 4).
			convertToJobStatusType = new Hashtable();
			convertToJobStatusType.Add("queued", JobStatusType.Queued);
			convertToJobStatusType.Add("compilation", JobStatusType.Compilation);
			convertToJobStatusType.Add("execution", JobStatusType.Execution);
			convertToJobStatusType.Add("finished_Failed", JobStatusType.Failed);
			convertToJobStatusType.Add("finished_Failed Experiment Down", JobStatusType.Failed);
			convertToJobStatusType.Add("finished_Stop Call Failed", JobStatusType.Failed);
			convertToJobStatusType.Add("Finish_Experiment crashed", JobStatusType.Failed);
			convertToJobStatusType.Add("canceled", JobStatusType.Canceled);
			convertToJobStatusType.Add("finished_Successful", JobStatusType.Finished);
			convertToJobStatusType.Add("finished_StopSignal", JobStatusType.Finished);
			convertToJobStatusType.Add("finished_Timeover", JobStatusType.Finished);
			
			jobStatusCaption = new Hashtable();
			jobStatusCaption.Add(JobStatusType.Unknown, "Unknown");
			jobStatusCaption.Add(JobStatusType.Queued, "Queued");
			jobStatusCaption.Add(JobStatusType.Compilation, "Compilation");
			jobStatusCaption.Add(JobStatusType.Execution, "Execution");
			jobStatusCaption.Add(JobStatusType.Failed, "Failed");
			jobStatusCaption.Add(JobStatusType.Canceled, "Canceled");
			jobStatusCaption.Add(JobStatusType.Finished, "Finished");
			
			resultCode = new Hashtable();
			resultCode.Add("execution", "Currently executing.");
			resultCode.Add("canceled", "Canceled");
			resultCode.Add("finished_Failed", "Failed");
			resultCode.Add("finished_Failed Experiment Down", "Experiment down.");
			resultCode.Add("finished_Stop Call Failed", "Stop Call failed.");
			resultCode.Add("Finish_Experiment crashed", "Experiment crashed.");
			resultCode.Add("finished_Successful", "Successful");
			resultCode.Add("finished_StopSignal", "Stop signal.");
			resultCode.Add("finished_Timeover", "Time over.");
		}

		/// <summary>
		/// Stops polling, empties the tree under the lock, then aborts the calling thread, so
		/// nothing after a call to reset runs in its caller.
		/// </summary>
		public void reset()
		{
			stopUpdateJobStatusThread();
			jobExplorerLock.WaitOne();
			usedExperiments.Clear();
			jobs.Nodes.Clear();
			jobExplorerLock.ReleaseMutex();
			isRefreshing = false;
			Thread.CurrentThread.Abort();
		}
		
		public void clear()
		{
			// Takes no lock itself; callers hold jobExplorerLock.
			usedExperiments.Clear();
			jobs.Nodes.Clear();
		}

		/// <summary>
		/// Rebuilds the tree from the server's ticket list and then restarts polling; the
		/// start/stop menu entry stays hidden while loading.
		/// </summary>
		public void refreshJobs()
		{
			jobExplorerLock.WaitOne();
			mcStartOrStopUpdating.Visible = false;
			isRefreshing = true;
			clear();
			jobExplorerLock.ReleaseMutex();
			// Service calls are made only when checkConnection returns null; otherwise the emptied
			// tree stays and polling still starts.
			if(settings.checkConnection() == null)
			{
				try
				{
					bool nextExperiment;
					string[] ticketList = ticketServer.GetTicketList(settings.Username,
						settings.Password, out nextExperiment);
					// The server answers with a one-element list holding an error code instead of
					// tickets.
					if( ticketList[0] == "S_ERROR_NOTHING_FOUND" )
					{
						sbPanelText.Text = "No experiments found";
						// Polling still starts, so a job sent later moves on through its states.
						startUpdateJobStatusThread();
						mcStartOrStopUpdating.Visible = true;
						isRefreshing = false;
						return;
					}
					else if( ticketList[0] == "S_ERROR_INVALID_LOGIN" )
					{
						// reset aborts this thread; the empty ThreadAbortException catch cannot
						// stop the abort, so neither the loading below nor the tail of the method
						// runs.
						Error.notify("Refresh failed. Invalid username or password.");
						sbPanelText.Text = "Refresh failed";
						reset();
					}
					sbPanelText.Text = "Loading ...";
					foreach(string job in ticketList)
					{
						// The lock is taken per job rather than for the whole list, so the poller
						// and other threads can run between additions.
						jobExplorerLock.WaitOne();
						addJob(job, false);
						jobExplorerLock.ReleaseMutex();
					}
				}
				catch(ThreadAbortException)
				{
				}
				catch(System.Web.Services.Protocols.SoapException e)
				{
					Error.handleSoapException("Refresh of Job Explorer failed.", e);
					sbPanelText.Text = "Refresh failed";
					reset();
				}
				catch(Exception e)
				{
					Error.handleConnectionException("Refresh of Job Explorer failed.", e);
					sbPanelText.Text = "Refresh failed";
					reset();
				}
			}
			startUpdateJobStatusThread();
			mcStartOrStopUpdating.Visible = true;
			isRefreshing = false;
			sbPanelText.Text = "Ready";
		}

		/// <summary>
		/// Adds the job of a ticket under its experiment's node, at the top or the bottom, and
		/// sets its state; the experiment node is added first when it has none yet.
		/// </summary>
		public TreeNode addJob(string ticket, bool top)
		{
			// A job's parent node is found by asking the service for the experiment type of its
			// ticket.
			string experiment = experimentService.GetExperimentTypeofTicket(ticket);
			TreeNode expNode;
			if(usedExperiments.ContainsKey(experiment))
			{
				expNode = jobs.Nodes[(int) usedExperiments[experiment]];
			}
			else
			{
				expNode = new TreeNode(experiment, experimentImage, experimentImage);
				expNode.Tag = experiment;
				// Invoke runs Nodes.Add on the tree's thread and hands back the index it returns,
				// which is stored as the experiment's entry.
				usedExperiments.Add(experiment, jobs.Invoke(new AddTreeNodeBottomDelegate(jobs.Nodes.Add), new object[] {expNode}));
			}
			// The "(Unknown)" suffix is a placeholder that updateJobNode relies on, since it cuts
			// the text at the last '(' to keep the start time.
			TreeNode jobNode = new TreeNode(ticketServer.GetUsageStart(ticket).ToString("HH:mm") + " (" + jobStatusCaption[JobStatusType.Unknown].ToString() + ")");
			jobNode.Tag = new JobProperties(ticket);
			jobNode.NodeFont = jobFont;
			if(top)
			{
				// Inserting at index 0 puts jobs added later by polling above older ones.
				jobs.Invoke(new AddTreeNodeTopDelegate(expNode.Nodes.Insert), new object[] {0, jobNode});
			}
			else
			{
				jobs.Invoke(new AddTreeNodeBottomDelegate(expNode.Nodes.Add), new object[] {jobNode});
			}
			// Fetches the real state at once, so the node does not stay at Unknown until the next
			// poll.
			updateJobNode(jobNode);
			return jobNode;
		}

		private void updateExperimentNode(string experiment)
		{
			// A queue value of -1 shows the bare name; otherwise the count is appended, for
			// example "Exp" with 2 becomes "Exp (2)".
			int queue = experimentService.GetQueueofExperiment(experiment);
			string name = null;
			if(queue != -1)
			{
				name = experiment + " (" + queue.ToString() + ")";
			}
			else
			{
				name = experiment;
			}
			jobs.Nodes[(int) usedExperiments[experiment]].Text = name;
		}

		private void startUpdateJobStatusThread()
		{
			try
			{
				// Aborts any running poller first, so only one updateJobs loop runs at a time.
				if(updateJobStatusThread != null)
					updateJobStatusThread.Abort();
				updateJobStatusThread = new Thread(new ThreadStart(updateJobs));
				updateJobStatusThread.Start();
		
				mcStartOrStopUpdating.Description = "Stop Updating Jobs";
				mcStartOrStopUpdating.Text = "&Stop Updating";
			}
			catch(ThreadAbortException)
			{
			}
		}

		private void stopUpdateJobStatusThread()
		{
			if(updateJobStatusThread != null)
			{
				// Clearing the field afterwards is what mcStartOrStopUpdating_Click checks to
				// choose between starting and stopping.
				updateJobStatusThread.Abort();
				updateJobStatusThread = null;
			
				mcStartOrStopUpdating.Description = "Start Updating Jobs";
				mcStartOrStopUpdating.Text = "&Start Updating";
			}
		}
		
		/// <summary>
		/// Runs until aborted. It holds the lock for one pass over the tree and sleeps between
		/// passes with the lock released.
		/// </summary>
		private void updateJobs()
		{
			int times = 0;
			while(true)
			{
				jobExplorerLock.WaitOne();
				try
				{
					// Every fourth pass (times counts 0 to 3) the ticket list is fetched again to add
					// new jobs and drop removed ones; with a polling rate of 2000 ms that is about
					// every 8 seconds. A failed fetch is passed over like a failed status call.
					if(times == 3)
					{
						checkForNewOrDeletedJobs();
					}
					foreach(TreeNode expNode in jobs.Nodes)
					{
						// Jobs under collapsed experiments are not polled, but the experiment's
						// queue count still is.
						if(expNode.IsExpanded) // if experiment is expanded
						{
							int i;
							// The scan ends at the first job showing Failed (4) or Finished (6);
							// Canceled (5) is passed over without a call. For images 3, 5, 6, 1 it
							// updates the first job, skips the second and stops at the third, so
							// the last is not polled.
							for(i=0; i<expNode.Nodes.Count &&
								(expNode.Nodes[i].ImageIndex < 4 || 
								expNode.Nodes[i].ImageIndex == 5); i++)
							{
								if(expNode.Nodes[i].ImageIndex != 5)
								{
									updateJobNode(expNode.Nodes[i]);								
								}
							}
						}

						updateExperimentNode((string) expNode.Tag);
					}
				}
				catch
				{}
				finally
				{
					jobExplorerLock.ReleaseMutex();
					// Cycles 0, 1, 2, 3, 0, so the check on 3 runs every fourth pass.
					times = (times + 1) % 4;
					Thread.Sleep(settings.PollingRate);
				}
			}
		}

		/// <summary>
		/// Sets a job node's text and image from its current server status.
		/// </summary>
		private void updateJobNode(TreeNode tn)
		{
			JobProperties jp = (JobProperties) tn.Tag;
			string state = experimentService.GetExperimentStatus(jp.Ticket);
			// On an error reply the text is kept and only the image goes to 0, which the context
			// menu treats like Unknown.
			if(state.StartsWith("S_ERROR"))
			{
				tn.ImageIndex = 0;
				tn.SelectedImageIndex = 0;
				return;
			}
			// Writing jp back into Tag is required; without it LastState would be lost with the
			// unboxed copy.
			jp.LastState = state;
			tn.Tag = jp;
			// For the text "14:05 (Queued: 3)" the last '(' is at 6, so ix is 5 and name becomes
			// "14:05".
			int ix = tn.Text.LastIndexOf('(') - 1;
			string name = tn.Text.Substring(0, ix);
			JobStatusType type = JobStatusType.Unknown;
			if(convertToJobStatusType.ContainsKey(state))
			{
				type = (JobStatusType) convertToJobStatusType[state];
			}
			string jobName;
			if(type == JobStatusType.Queued)
			{
				// Queued jobs also show the queue time, giving "14:05 (Queued: 7)" for a value of
				// 7.
				int queue = experimentService.GetQueueTime(jp.Ticket);
				jobName = name + " (" + jobStatusCaption[type].ToString() + ": " +
					queue + ")";
			}
			else
			{
				jobName = name + " (" + jobStatusCaption[type].ToString() + ")";
			}
			tn.Text = jobName;
			// The image index is the type's number, which every other check in this class reads
			// back.
			tn.ImageIndex = (int) type;
			tn.SelectedImageIndex = (int) type;
		}

		/// <summary>
		/// Syncs the tree with the server's ticket list. Every ticket matched to a node is taken
		/// off a copy of the list, nodes with no match are removed, and the tickets left over are
		/// added as new jobs.
		/// </summary>
		private void checkForNewOrDeletedJobs()
		{
			bool nextExperiment;
			ArrayList tickets = new ArrayList( ticketServer.GetTicketList(settings.Username,
				settings.Password, out nextExperiment) );
			// On either error reply the tree is left untouched, so no node is removed when nothing
			// is found.
			if( (string)tickets[0] == "S_ERROR_NOTHING_FOUND" )
			{
				return;
			}
			else if( (string)tickets[0] == "S_ERROR_INVALID_LOGIN" )
			{
				return;
			}
			int i = 0;
			while(i < jobs.Nodes.Count)
			{
				int j = 0;
				while(j < jobs.Nodes[i].Nodes.Count)
				{
					// For list A, B, C and nodes A and D: D is removed, A is matched and taken off
					// the list, and B and C are then added as new.
					int k = tickets.IndexOf( 
						((JobProperties) jobs.Nodes[i].Nodes[j].Tag).Ticket );
					if(k == -1)
					{
						// j is not advanced after a removal because the next node moves into slot
						// j.
						jobs.Nodes[i].Nodes[j].Remove();
					}
					else
					{
						tickets.RemoveAt(k);
						j++;
					}
				}
				// An experiment left without jobs is dropped and the map is rebuilt from the
				// current node indices; i stays because the next experiment moves into slot i.
				if( jobs.Nodes[i].Nodes.Count == 0 )
				{
					usedExperiments.Remove( (string) jobs.Nodes[i].Tag );
					jobs.Nodes[i].Remove();
					foreach(TreeNode expNode in jobs.Nodes) usedExperiments[(string) expNode.Tag] = expNode.Index;
				}
				else
					i++;
			} // end while
			
			for(i=0; i<tickets.Count; i++)
			{
				// Each ticket goes in at the top, so within one experiment the later ticket in the
				// list ends up higher.
				addJob( (string) tickets[i], true );
			}
		}

		/// <summary>
		/// Removes a job node and removes its experiment node too when it was the only job, keeping
		/// usedExperiments in step.
		/// </summary>
		public void deleteJobNode(TreeNode tn)
		{
			if( tn.Parent.Nodes.Count == 1 )
			{
				usedExperiments.Remove( (string) tn.Parent.Tag );
				tn.Parent.Remove();
				// The later experiment nodes have moved up, so their indices are taken anew.
				foreach(TreeNode expNode in jobs.Nodes) usedExperiments[(string) expNode.Tag] = expNode.Index;
				tn = null;
			}
			else
			{
				tn.Remove();
				tn = null;
			}
		}

		public void selectJobNode(TreeNode tn)
		{
			// Selecting expands and repaints the tree, so it runs on the tree's own thread.
			if(jobs.InvokeRequired)
			{
				jobs.Invoke(new CommandDelegate(selectJobNode), new object[] {tn});
				return;
			}
			jobs.SelectedNode = tn;
		}

		/// <summary>
		/// Builds the context menu from the clicked node's image: Cancel only while queued or
		/// executing, Delete and View Results only once the job has ended or shows Unknown, and
		/// View Code for any job.
		/// </summary>
		private void jobs_OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			//only react on right click
			if(e.Button == MouseButtons.Right)
			{
				TreeNode tn = jobs.GetNodeAt(e.X, e.Y);
				if(tn != null)
				{
					selectJobNode(tn);
					// Experiment nodes show no menu.
					if(tn.ImageIndex != experimentImage)
					{
						if(tn.ImageIndex == 0) // unknown or error
						{
							mcCancel.Visible = false;
							mcDelete.Visible = true;
							mcViewCode.Visible = true;
							mcViewResults.Visible = true;
						}
						else if(tn.ImageIndex == 1) // queued
						{
							mcCancel.Visible = true;
							mcDelete.Visible = false;
							mcViewCode.Visible = true;
							mcViewResults.Visible = false;
						}
						else if(tn.ImageIndex == 2) // compilation
						{
							mcCancel.Visible = false;
							mcDelete.Visible = false;
							mcViewCode.Visible = true;
							mcViewResults.Visible = false;
						}
						else if(tn.ImageIndex == 3) // execution
						{
							mcCancel.Visible = true;
							mcDelete.Visible = false;
							mcViewCode.Visible = true;
							mcViewResults.Visible = false;
						}
						else if(3 < tn.ImageIndex && tn.ImageIndex < experimentImage) // ready
						{
							mcCancel.Visible = false;
							mcDelete.Visible = true;
							mcViewCode.Visible = true;
							mcViewResults.Visible = true;
						}
						contextMenu.TrackPopup(jobs.PointToScreen(new System.Drawing.Point(e.X,e.Y)));
					}
				}
				else if(jobs.Nodes.Count != 0)
				{
					mcCancel.Visible = false;
					mcDelete.Visible = false;
					mcViewCode.Visible = false;
					mcViewResults.Visible = false;
					contextMenu.TrackPopup(jobs.PointToScreen(new System.Drawing.Point(e.X,e.Y)));
				}
			}
		}

		/// <summary>
		/// A double click opens the job's code on its own thread and starts watching its progress
		/// in the output window.
		/// </summary>
		private void jobs_OnDoubleClick(object sender, System.EventArgs e)
		{
			TreeNode tn = jobs.SelectedNode;
			if(tn != null && tn.ImageIndex != experimentImage)
			{
				// CommandArgs carries the node into the thread, since ThreadStart takes no
				// arguments.
				CommandArgs ca = new CommandArgs(jobs.SelectedNode);
				ca.Command = new CommandDelegate(viewCodeThread);
				try
				{
					Thread t = new Thread(new ThreadStart(ca.ExecCommand));
					t.Start();
				}
				catch(ThreadAbortException)
				{
				}
				viewCompilerOutput(tn);
			}
		}

		private void mcCancel_Click(object sender, System.EventArgs e)
		{
			CommandArgs ca = new CommandArgs(jobs.SelectedNode);
			ca.Command = new CommandDelegate(cancelThread);
			try
			{
				Thread t = new Thread(new ThreadStart(ca.ExecCommand));
				t.Start();
			}
			catch(ThreadAbortException)
			{
			}
		}

		/// <summary>
		/// Holds the lock for the whole cancel, so the poller cannot refresh the node midway.
		/// </summary>
		private void cancelThread(TreeNode tn)
		{
			jobExplorerLock.WaitOne();
			try
			{
				string resultCode = experimentService.CancelExperiment(((JobProperties) tn.Tag).Ticket);
				// Any reply other than S_OK is reported as a failed cancel, and the node is still
				// refreshed below.
				if(resultCode != "S_OK")
				{
					Error.notify("Cancel Job failed.");
				}
			}
			catch(System.Web.Services.Protocols.SoapException se)
			{
				Error.handleSoapException("Cancel job failed.", se);
				Thread.CurrentThread.Abort();
			}
			catch(Exception ex)
			{
				Error.handleConnectionException("Cancel job failed.", ex);
				Thread.CurrentThread.Abort();
			}
			finally
			{
				// The node is refreshed even when the cancel fails; this runs in finally, before
				// the mutex is released. When the refresh fails too, the node stays as it was.
				try {updateJobNode(tn);} catch {}
				jobExplorerLock.ReleaseMutex();
			}
		}

		private void mcDelete_Click(object sender, System.EventArgs e)
		{
			// The selected node is read under the lock, so a poll pass cannot change the tree
			// during the read.
			jobExplorerLock.WaitOne();
			CommandArgs ca = new CommandArgs(jobs.SelectedNode);
			jobExplorerLock.ReleaseMutex();
			ca.Command = new CommandDelegate(deleteThread);
			try
			{
				Thread t = new Thread(new ThreadStart(ca.ExecCommand));
				t.Start();
			}
			catch(ThreadAbortException)
			{
			}
		}

		private void deleteThread(TreeNode tn)
		{
			jobExplorerLock.WaitOne();
			try
			{
				// The ticket is freed at both services before the node is removed; if either call
				// throws, the node stays in the tree.
				ticketServer.FreeTicket(((JobProperties) tn.Tag).Ticket);
				experimentService.FreeTicket(((JobProperties) tn.Tag).Ticket);
			
				deleteJobNode(tn);
			}
			catch(System.Web.Services.Protocols.SoapException e)
			{
				Error.handleSoapException("Delete job failed.", e);
				Thread.CurrentThread.Abort();
			}
			catch(Exception ex)
			{
				Error.handleConnectionException("Delete job failed.", ex);
				Thread.CurrentThread.Abort();
			}
			finally
			{
				jobExplorerLock.ReleaseMutex();
			}
		}

		private void mcViewCode_Click(object sender, System.EventArgs e)
		{
			CommandArgs ca = new CommandArgs(jobs.SelectedNode);
			ca.Command = new CommandDelegate(viewCodeThread);
			try
			{
				Thread t = new Thread(new ThreadStart(ca.ExecCommand));
				t.Start();
			}
			catch(ThreadAbortException)
			{
			}
		}

		/// <summary>
		/// Opens the job's code in a new tab, fetching it once and then reusing the copy cached in
		/// the node's Tag.
		/// </summary>
		private void viewCodeThread(TreeNode tn)
		{
			
			jobExplorerLock.WaitOne();
			try
			{
				JobProperties jp = (JobProperties) (tn.Tag);
				string codeResult = jp.Code;
				if (codeResult == null)
				{
					codeResult = experimentService.GetStringResult(jp.Ticket, "Code");
				}
				// Only an unknown-ticket reply counts as failure; any other string, error codes
				// included, is shown as code.
				if( codeResult != "S_ERROR_UNKNOWN_TICKET" )
				{
					jp.Code = codeResult;
					tn.Tag = jp;
					
					openCodeFiles++;
					// The tab name is the experiment name plus the counter, for example "Exp
					// 3.txt" for the third window opened.
					string tabName = tn.Parent.Tag + " "
						+ openCodeFiles.ToString() + ".txt";
					dclvsi.openNewCodeWindow(tabName, codeResult);
				}
				else
				{
					Error.notify("Unable to get code from DCL: "
						+ tn.Parent.Tag + " - " + tn.Text);
				}
			}
			catch(System.Web.Services.Protocols.SoapException e)
			{
				Error.handleSoapException("View code failed.", e);
				Thread.CurrentThread.Abort();
			}
			catch(Exception ex)
			{
				Error.handleConnectionException("View code failed.", ex);
				Thread.CurrentThread.Abort();
			}
			finally
			{
				jobExplorerLock.ReleaseMutex();
			}
		}

		private void mcViewResults_Click(object sender, System.EventArgs e)
		{
			// Starts the output watcher as well as opening the result page, whose address is the
			// configured header followed by the ticket.
			TreeNode tn = jobs.SelectedNode;
			viewCompilerOutput(tn);

			string resString = settings.ResultUrlHeader + 
				((JobProperties) tn.Tag).Ticket;
			dclvsi.showInternetExplorer(resString);
		}

		/// <summary>
		/// Keeps at most one output watcher running by aborting the previous one before starting
		/// another. On the first call the field is null, and the empty catch passes over that
		/// failure.
		/// </summary>
		public void viewCompilerOutput(TreeNode tn)
		{
			try
			{
				compilerOutputThread.Abort();
			}
			catch
			{}
			CommandArgs ca = new CommandArgs(tn);
			ca.Command = new CommandDelegate(viewCompilerOutputThread);
			try
			{
				compilerOutputThread = new Thread(new ThreadStart(ca.ExecCommand));
				compilerOutputThread.Start();
			}
			catch(ThreadAbortException)
			{
			}
		}
		
		/// <summary>
		/// Prints the job's header, then re-reads the node at each polling interval and prints each
		/// phase message once. It only sees changes that updateJobs makes to the node, and it ends
		/// by aborting itself once the job has ended.
		/// </summary>
		private void viewCompilerOutputThread(TreeNode tn)
		{
			jobExplorerLock.WaitOne();
			if(tn == null)
			{
				jobExplorerLock.ReleaseMutex();
				Thread.CurrentThread.Abort();
			}
			JobProperties jp = (JobProperties) (tn.Tag);

			dclvsi.printToOutputWindow("Experiment: " + tn.Parent.Tag + "\n", false);
			int ix = tn.Text.LastIndexOf('(') - 1;
			string name = tn.Text.Substring(0, ix);
			dclvsi.printToOutputWindow("Job\'s start time: " + name + "\n\n", true);
			jobExplorerLock.ReleaseMutex();
			
			// These flags keep each phase message from printing again on later passes.
			bool compilingStarted = false;
			bool compilingFinished = false;
			bool executingStarted = false;
			
			while(true)
			{
				jobExplorerLock.WaitOne();
				if(tn == null)
				{
					jobExplorerLock.ReleaseMutex();
					Thread.CurrentThread.Abort();					
				}
				try
				{
					jp = (JobProperties) tn.Tag;

					if(tn.ImageIndex == 2 && !compilingStarted) //compiling started
					{
						dclvsi.printToOutputWindow("Compiling...\n", true);
						compilingStarted = true;
					}
					// Compiling counts as finished once any later state shows, but only if
					// compiling was seen first; a job jumping from Queued to Execution prints no
					// compile messages.
					if(tn.ImageIndex > 2)
					{
						if(compilingStarted && !compilingFinished) //compiling finished
						{
							dclvsi.printToOutputWindow("Compiling finished.\n\n", true);
							compilingFinished = true;
						}
					}
					if(tn.ImageIndex == 3 && !executingStarted) // executing started
					{
						dclvsi.printToOutputWindow("Executing...\n", true);
						executingStarted = true;
					}
					if(tn.ImageIndex > 3) // end of execution
					{
						if(executingStarted)
						{
							dclvsi.printToOutputWindow("Execution finished.\n\n", true);
						}
						if(tn.ImageIndex == 4) // experiment failed
						{
							dclvsi.printToOutputWindow("Getting Compiler Output ...\n", 
								true);
							// Compiler output is fetched only for failed jobs, taken from the
							// result named "Compiler Output", and cached in the Tag for later
							// views.
							if(jp.CompilerOutput == null)
							{
								string[] resources = experimentService.GetResultList(jp.Ticket);
								if(resources != null)
								{
									foreach(string resource in resources)
									{
										experimentService.GetResultType(resource.Trim());
										if(resource.Trim() == "Compiler Output")
										{
											jp.CompilerOutput = experimentService.
												GetStringResult(jp.Ticket, 
													resource.Trim());
											tn.Tag = jp;
										}
									}
								}
							}
							if(jp.CompilerOutput != null)
							{
								dclvsi.printToOutputWindow(jp.CompilerOutput 
									+ "\n", true);
							}
							else
							{
								dclvsi.printToOutputWindow("No compiler output available.\n",
									true);
							}
						}
						// LastState is the last status the poller stored, which picks the printed
						// result text.
						if(resultCode.ContainsKey(jp.LastState)) // if it is a known Result Code
						{
							dclvsi.printToOutputWindow("\nResult Code: " + 
								resultCode[jp.LastState].ToString(), true);
						}
						else
						{
							dclvsi.printToOutputWindow("\nResult Code: Unknown",
								true);
						}
						// Aborting leads into finally, which releases the mutex; the
						// ThreadAbortException catch does not stop the abort, which is raised
						// again at the end of the catch.
						Thread.CurrentThread.Abort();
					}
				}
				catch(ThreadAbortException)
				{
				}
				catch(System.Web.Services.Protocols.SoapException e)
				{
					Error.handleSoapException("View results failed.", e);
					Thread.CurrentThread.Abort();
				}
				catch(Exception ex)
				{
					Error.handleConnectionException("View results failed.", ex);
					Thread.CurrentThread.Abort();
				}
				finally
				{
					jobExplorerLock.ReleaseMutex();
					Thread.Sleep(settings.PollingRate);
				}
			}
		}

		private void mcStartOrStopUpdating_Click(object sender, System.EventArgs e)
		{
			// A non-null poller field means polling is on, so the click stops it; otherwise it
			// starts.
			if(updateJobStatusThread != null)
			{
				stopUpdateJobStatusThread();
			}
			else
			{
				startUpdateJobStatusThread();
			}
		}

		/// <summary>
		/// Binds a tree node to a CommandDelegate so the pair can run as a parameterless thread
		/// start.
		/// </summary>
		private class CommandArgs
		{
			public CommandDelegate Command;
			
			private TreeNode treeNode;
			
			public CommandArgs(TreeNode tn)
			{
				treeNode = tn;
			}
			
			public void ExecCommand()
			{
				Command.Invoke(treeNode);
			}
		}
		
		public bool IsRefreshing
		{
			get{ return this.isRefreshing; }
		}

		/// <summary>
		/// Matches TreeNodeCollection.Insert, so a node can be inserted at the top through
		/// Control.Invoke.
		/// </summary>
		private delegate void AddTreeNodeTopDelegate(int index, TreeNode node);

		/// <summary>
		/// Matches TreeNodeCollection.Add, whose returned index becomes the experiment's entry in
		/// usedExperiments.
		/// </summary>
		private delegate int AddTreeNodeBottomDelegate(TreeNode node);
		
		private delegate void CommandDelegate(TreeNode node);

		#region Component Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(JobExplorer));
			this.jobs = new System.Windows.Forms.TreeView();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.menuImageList = new System.Windows.Forms.ImageList(this.components);
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.sbPanelText = new System.Windows.Forms.StatusBarPanel();
			((System.ComponentModel.ISupportInitialize)(this.sbPanelText)).BeginInit();
			this.SuspendLayout();
			this.jobs.Dock = System.Windows.Forms.DockStyle.Fill;
			this.jobs.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.jobs.ImageList = this.imageList;
			this.jobs.Location = new System.Drawing.Point(0, 0);
			this.jobs.Name = "jobs";
			this.jobs.Size = new System.Drawing.Size(150, 112);
			this.jobs.TabIndex = 0;
			this.jobs.MouseUp += new System.Windows.Forms.MouseEventHandler(this.jobs_OnMouseUp);
			this.jobs.DoubleClick += new System.EventHandler(this.jobs_OnDoubleClick);
			// 
			// imageList
			// 
			this.imageList.ImageSize = new System.Drawing.Size(16, 16);
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// menuImageList
			// 
			this.menuImageList.ImageSize = new System.Drawing.Size(16, 16);
			this.menuImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("menuImageList.ImageStream")));
			this.menuImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// statusBar
			// 
			this.statusBar.Location = new System.Drawing.Point(0, 88);
			this.statusBar.Name = "statusBar";
			this.statusBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
				this.sbPanelText});
			this.statusBar.ShowPanels = true;
			this.statusBar.Size = new System.Drawing.Size(150, 24);
			this.statusBar.SizingGrip = false;
			this.statusBar.TabIndex = 1;
			// 
			// sbPanelText
			// 
			this.sbPanelText.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
			this.sbPanelText.Width = 150;
			// 
			// JobExplorer
			// 
			this.Controls.Add(this.statusBar);
			this.Controls.Add(this.jobs);
			this.Name = "JobExplorer";
			this.Size = new System.Drawing.Size(150, 112);
			((System.ComponentModel.ISupportInitialize)(this.sbPanelText)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Builds the context menu's commands by hand; the start/stop entry gets its text from the
		/// start and stop methods above.
		/// </summary>
		private void InitializeOwnComponents()
		{
			mcCancel = new MenuCommand();
			mcDelete = new MenuCommand();
			mcViewResults = new MenuCommand();
			mcViewCode = new MenuCommand();
			mcStartOrStopUpdating = new MenuCommand();
			// The order added here is the order the entries appear in the menu.
			contextMenu = new PopupMenu();
			
			// 
			// mcCancel
			// 
			this.mcCancel.Description = "Cancel Job";
			this.mcCancel.ImageIndex = 0;
			this.mcCancel.ImageList = this.menuImageList;
			this.mcCancel.Text = "&Cancel Job";
			this.mcCancel.Click += new System.EventHandler(this.mcCancel_Click);
			// 
			// mcDelete
			// 
			this.mcDelete.Description = "Delete Job";
			this.mcDelete.ImageIndex = 1;
			this.mcDelete.ImageList = this.menuImageList;
			this.mcDelete.Text = "&Delete Job";
			this.mcDelete.Click += new System.EventHandler(this.mcDelete_Click);
			// 
			// mcViewCode
			// 
			this.mcViewCode.Description = "View Code";
			this.mcViewCode.ImageIndex = 2;
			this.mcViewCode.ImageList = this.menuImageList;
			this.mcViewCode.Text = "View &Code";
			this.mcViewCode.Click += new System.EventHandler(this.mcViewCode_Click);
			// 
			// mcViewResults
			// 
			this.mcViewResults.Description = "View Results";
			this.mcViewResults.ImageIndex = 3;
			this.mcViewResults.ImageList = this.menuImageList;
			this.mcViewResults.Text = "View &Results";
			this.mcViewResults.Click += new System.EventHandler(this.mcViewResults_Click);
			// 
			// mcStartOrStopUpdating
			// 
			this.mcStartOrStopUpdating.Click += new System.EventHandler(this.mcStartOrStopUpdating_Click);
			// 
			// contextMenu
			// 
			this.contextMenu.MenuCommands.AddRange(new Crownwood.Magic.Menus.MenuCommand[] {
				this.mcCancel,
				this.mcDelete,
				this.mcViewCode,
				this.mcViewResults,
				this.mcStartOrStopUpdating});
		}

	}
}
