/*
 * Places a DCL menu, a toolbar and a Job Explorer tool window into the DTE automation model, and
 * sends the active document to a remote experiment service. startup builds the menu with its fixed
 * commands, an empty disabled toolbar and the hosted Job Explorer, then starts Settings and hands
 * it to the explorer. refreshMenuAndJobExplorer deletes the commands that depend on the server and
 * rebuilds them on a worker thread from the camera names and the experiment list. Each send runs
 * on its own thread, which saves and reads the document, gets a ticket, starts the experiment and
 * adds the job while holding the Job Explorer's mutex. Error shows message boxes and appends
 * entries to an error.log beside the assembly.
 */
using System;
using System.Collections;
using Extensibility;
using EnvDTE;
using Microsoft.Office.Core;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Runtime.Remoting;
using System.IO;

namespace DCL_VSI
{
	public partial class DCL_VSI
	{
		/// <summary>
		/// Automation root through which every window, command bar, command and document is
		/// reached.
		/// </summary>
		private EnvDTE.DTE applicationObject;
		private EnvDTE.AddIn addInInstance;
		/// <summary>
		/// Provides credentials, the ticket and experiment services and the parallel camera name
		/// and URL lists; startup starts it after the Job Explorer exists.
		/// </summary>
		private Settings settings;
		private JobExplorer jobExp;

		//GUI: Menu
		private string[] allExperiments = null;
		/// <summary>
		/// Popup under the DCL menu entry; it holds the base commands, the send-to commands and the
		/// Camera Views popup.
		/// </summary>
		private CommandBar dclCmdBar = null;
		private CommandBar dclToolBar = null;
		private CommandBar cameraCmdBar = null;
		/// <summary>
		/// These lists keep what was created so that a refresh can delete it; an entry is null when
		/// createCommand failed.
		/// </summary>
		private ArrayList baseCommands = null;
		private ArrayList sendToCommands = null;
		private ArrayList cameraViewCommands = null;
		private ArrayList toolBarItems = null;
		private CommandBarComboBox sendToDropDown = null;
		/// <summary>
		/// Null until the first refresh, which the empty catch in refreshMenuAndJobExplorer relies
		/// on.
		/// </summary>
		private Thread refreshMenuAndJobExplorerThread;

		//GUI: Ide
		private EnvDTE.Window jobExplorerWindow = null;
		//next line MUST NOT be changed!!!
		private string jobExpWinCLSID = "{C19A9E2F-4AD9-492c-8494-270B5B5DA8D4}";
		
		/// <summary>
		/// Only stores references and allocates lists; no UI exists until startup is called.
		/// </summary>
		public DCL_VSI(EnvDTE.AddIn addInInst, EnvDTE.DTE application)
		{
			addInInstance = addInInst;
			applicationObject = application;
			settings = new Settings();
			baseCommands = new ArrayList();
			sendToCommands = new ArrayList();
			cameraViewCommands = new ArrayList();
			toolBarItems = new ArrayList();
		}

		/// <summary>
		/// The order matters: the menu and toolbar come first, and the Job Explorer must exist
		/// before it gets this instance and the server; settings.startup runs before setServer, so
		/// the explorer receives settings that have already been started.
		/// </summary>
		public void startup()
		{
			setBaseCommands();
			createToolBar();
			createJobExplorer();
			setJobExplorerTabPicture();
			jobExp.DCL_VSI = this;
			string registryRoot = applicationObject.RegistryRoot;
			settings.startup(this, registryRoot);
			jobExp.setServer(settings);
		}

		private void createJobExplorer()
		{
			try
			{
				object hostObject = null;
				// CreateToolWindow fills hostObject with the host control named by the ProgID;
				// jobExpWinCLSID identifies the tool window itself.
				jobExplorerWindow = applicationObject.Windows.CreateToolWindow(addInInstance, "VSUserControlHost.VSUserControlHostCtlDCL", "Job Explorer", jobExpWinCLSID, ref hostObject);
				jobExplorerWindow.Visible = true;
				Assembly asm = Assembly.GetExecutingAssembly();
				VSUserControlHostLib.IVSUserControlHostCtl hostControl = (VSUserControlHostLib.IVSUserControlHostCtl) hostObject;
				// The host loads the JobExplorer user control from this assembly's own file and
				// returns it inside an ObjectHandle, which Unwrap turns back into the managed
				// instance.
				hostControl.HostUserControl(asm.Location, "DCL_VSI.JobExplorer");
				ObjectHandle handle = (ObjectHandle) hostControl.GetObjectHandle();
				jobExp = (JobExplorer) handle.Unwrap();
			}
			catch (Exception e)
			{
				Error.notify("Error while creating Job Explorer.\n" + Error.FatalErrorInfo);
				Error.log(e);
			}
		}

		private void setJobExplorerTabPicture()
		{
			Assembly asm = Assembly.GetExecutingAssembly();
			// Keeps the assembly's directory with its trailing backslash, so a DLL at
			// X:\Dir\DCL_VSI.dll gives X:\Dir\JobExplorer.ico.
			string path = asm.Location.Substring(0,asm.Location.LastIndexOf('\\')+1) + "JobExplorer.ico";
			if (File.Exists(path))
			{
				System.Drawing.Image img = System.Drawing.Image.FromFile(path);
				// SetTabPicture expects an IPictureDisp COM object, so the image is converted
				// through AxHost first.
				object ipd = ImageConverter.getIPictureDisp(img);
				try
				{
					jobExplorerWindow.SetTabPicture(ipd);
					img.Dispose();
				}
				catch (Exception e) {Error.log(e);}
			}
			else Error.log("DCL_VSI", "startup()", "File \"JobExplorer.ico\" not found.");
		}

		/// <summary>
		/// Returns null when creation fails; callers store that null, and the delete methods skip
		/// such entries.
		/// </summary>
		private EnvDTE.Command createCommand(string name, string caption, string toolTip, int iconFaceID, bool separator, CommandBar cmdBar)
		{
			// delete commands in registry if already exist from prev. instance
			try {applicationObject.Commands.Item("DCL_VSI.Connect."+name,1).Delete();}
			catch {}
			
			object[] contextUIGuids;
			EnvDTE.Command command;
			
			contextUIGuids = new object[] {};
			command = null;
			try
			{
				// The status value is supported plus enabled; the command is registered under the
				// same DCL_VSI.Connect.name form that the delete above removes.
				command = applicationObject.Commands.AddNamedCommand(addInInstance, name, caption, toolTip, true, iconFaceID, ref contextUIGuids, (int) vsCommandStatus.vsCommandStatusSupported + (int) vsCommandStatus.vsCommandStatusEnabled);
				CommandBarControl commandBarControl;
				// Position 1 inserts each new control at the top of the bar, so a command created
				// later appears above one created earlier.
				commandBarControl = command.AddControl(cmdBar, 1);
				if (separator) commandBarControl.BeginGroup = true;
			}
			catch (Exception e)
			{
				Error.notify("Error while creating \""+caption+"\" menu item." + Error.FatalErrorInfo);
				Error.log(e);
			}
			return command;
		}

		private void setBaseCommands()
		{
			try
			{
				CommandBar cmdBar;
				cmdBar = applicationObject.CommandBars["MenuBar"];

				CommandBarControl commandBarControl;
				// Adds a temporary popup at position 21 of the main menu bar; its CommandBar
				// becomes dclCmdBar.
				commandBarControl = cmdBar.Controls.Add(MsoControlType.msoControlPopup, Type.Missing, Type.Missing, 21, true);
				commandBarControl.Caption = "&DCL";
				commandBarControl.Visible = true;

				dclCmdBar = ((CommandBarPopup) commandBarControl).CommandBar;
				baseCommands.Add(createCommand("showSettings", "Settings...", "Shows Settings Dialog", 222,true, dclCmdBar));
				baseCommands.Add(createCommand("showJobExplorer", "Show Job Explorer", "Shows Job Explorer", 461, true, dclCmdBar));
				baseCommands.Add(createCommand("refreshMenuAndJobExplorer", "Refresh", "Refreshs Menu and Job Exlorer",1020,true, dclCmdBar));
			}
			catch (Exception e)
			{
				Error.notify("Error while creating \"DCL\" menu." + Error.FatalErrorInfo);
				Error.log(e);
			}
		}

		/// <summary>
		/// Names follow the order of allExperiments, e.g. the third experiment gets sendTo02 and
		/// index 2; that index is what sendTo later resolves. It is called only after
		/// ListExperiments has filled the array.
		/// </summary>
		private void setSendToCommands()
		{
			int i = 0;
			foreach (string experiment in allExperiments)
			{
				sendToCommands.Add(createCommand("sendTo0"+i.ToString(), "Send to "+ experiment, "Sends current program (job) to experiment "+experiment, 0, false, dclCmdBar));
				i++;
			}
		}

		private void setCameraViewCommands(ArrayList cameraNames)
		{
			// With no names no popup is made and cameraCmdBar stays null, which
			// deleteCameraViewCommands takes as the sign that there is nothing to remove.
			if (cameraNames != null)
			{
				CommandBarControl commandBarControl = null;
				try
				{
					commandBarControl = dclCmdBar.Controls.Add(MsoControlType.msoControlPopup, Type.Missing, Type.Missing, 1, true);
					commandBarControl.Caption = "Camera Views";
					commandBarControl.BeginGroup = true;
					commandBarControl.Visible = true;
					cameraCmdBar = ((CommandBarPopup) commandBarControl).CommandBar;
					//create commands
					int i = 0;
					foreach (string cameraName in cameraNames)
					{
						// The suffix i is the index into the parallel name and URL lists that
						// CameraView(int) reads.
						cameraViewCommands.Add(createCommand("CameraView0"+i.ToString(), cameraName,"Show Camera "+cameraName,0,false,cameraCmdBar));
						i++;
					}
				}
				catch(Exception e)
				{
					Error.notify("Error while creating \"Show Camera\" menu" + Error.FatalErrorInfo);
					Error.log(e);
				}
			}
		}

		private void createToolBar()
		{
			// Indexing a command bar that does not exist throws, and the catch then creates it; a
			// bar that is already present is reused.
			try{dclToolBar = applicationObject.CommandBars["DCL ToolBar"];}
			catch 
			{
				dclToolBar = (CommandBar) applicationObject.Commands.AddCommandBar("DCL ToolBar", vsCommandBarType.vsCommandBarTypeToolbar, null, 0);
				dclToolBar.Position = MsoBarPosition.msoBarTop;
			}
			// Stays disabled until addToolBarItems has filled it.
			dclToolBar.Enabled = false;
		}

		private void addToolBarItems()
		{
			try
			{
				// The drop-down lists the experiments in the order of allExperiments, so its
				// 1-based ListIndex less 1 is the index sendTo takes.
				sendToDropDown = (CommandBarComboBox) dclToolBar.Controls.Add(MsoControlType.msoControlDropdown, Type.Missing, Type.Missing, Type.Missing, true);
				foreach (string experiment in allExperiments)
					sendToDropDown.AddItem(experiment, Type.Missing);
				// ListIndex is 1-based, so 1 selects the first experiment.
				sendToDropDown.ListIndex = 1;
				toolBarItems.Add(sendToDropDown);

				CommandBarButton sendToButton = (CommandBarButton) dclToolBar.Controls.Add(MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, true);
				sendToButton.Caption = "Send to DCL";
				sendToButton.Style = MsoButtonStyle.msoButtonCaption;
				sendToButton.Click += new _CommandBarButtonEvents_ClickEventHandler(sendToButton_OnClick);
				toolBarItems.Add(sendToButton);
				dclToolBar.Enabled = true;
			}
			catch (Exception e)
			{
				Error.notify("Error while creating \"DCL ToolBar\" items." + Error.FatalErrorInfo);
				Error.log(e);
			}
		}

		/// <summary>
		/// The list is not cleared, because the base commands are created only once, in startup.
		/// </summary>
		public void deleteBaseCommands()
		{
			try
			{
				// A command that could not be created is kept as null.
				foreach (EnvDTE.Command command in baseCommands)
					if (command != null) command.Delete();
			}
			catch(Exception e)
			{
				Error.log(e);
			}
		}

		public void deleteSendToCommands()
		{
			try
			{
				foreach (EnvDTE.Command command in sendToCommands)
					if (command != null) command.Delete();
				// Clearing the list lets the next refresh fill it again from scratch.
				sendToCommands.Clear();
			}
			catch(Exception e)
			{
				Error.log(e);
			}
		}

		public void deleteCameraViewCommands()
		{
			try
			{
				if (cameraCmdBar!=null)
				{
					foreach (EnvDTE.Command command in cameraViewCommands)
						if (command != null) command.Delete();
					cameraViewCommands.Clear();
					// Removes the popup by its caption; resetting cameraCmdBar makes a second call
					// a no-op.
					dclCmdBar.Controls["Camera Views"].Delete(true);
					cameraCmdBar=null;
				}
			}
			catch(Exception e)
			{
				Error.log(e);
			}
		}

		public void deleteToolBarItems()
		{
			try
			{
				foreach (CommandBarControl item in toolBarItems)
					item.Delete(true);
				// Dropping the reference leaves sendToButton_OnClick nothing to read until the
				// next refresh rebuilds the drop-down.
				sendToDropDown = null;
				toolBarItems.Clear();
			}
			catch(Exception e)
			{
				Error.log(e);
			}
		}

		private void sendToButton_OnClick(CommandBarButton btn, ref bool cancelDefault)
		{
			// Converts the 1-based selection to the array index: the second entry, ListIndex 2,
			// sends to experiment 1.
			sendTo(sendToDropDown.ListIndex-1);
		}

		public void sendTo(int experiment)
		{
			// ThreadStart takes no arguments, so this helper carries the index and this instance
			// into the new thread.
			StartSendToThread sst = new StartSendToThread(this,experiment);
			try
			{
				Thread startSendTo = new Thread(new ThreadStart(sst.start));
				startSendTo.Name = "Thread SendTo Experiment: " + experiment;
				startSendTo.Start();
			}
			catch(ThreadAbortException){}
		}

		private class StartSendToThread
		{
			private int experiment;
			private DCL_VSI dclvsi;

            public StartSendToThread(DCL_VSI dv, int exp)
            {
                experiment = exp;
                dclvsi = dv;
            }

            public void start()
            {
                dclvsi.sendToThread(experiment);
            }
		}

		/// <summary>
		/// Each failure notifies the user and aborts the current thread. The runtime raises
		/// ThreadAbortException again at the end of every catch block, including the empty ones, so
		/// the thread ends at the first abort.
		/// </summary>
		private void sendToThread(int experiment)
		{
			Thread thisThread = Thread.CurrentThread;
			//get active document and desired experiment
			Document document = null;
			string program = null, experimentName = null,ticket = null;
			try
			{
				EnvDTE.Window activeWindow = applicationObject.ActiveWindow;
				document = applicationObject.ActiveDocument;
				if (activeWindow.Kind == "Document")
				{
					// The send continues only for an active document whose Kind equals this GUID.
					if (document.Kind != "{8E7B96A8-E33D-11D0-A6D5-00C04FB67F6A}") //Unknown Document Type (Maybe Raw Text Document)
					{
						Error.notify("Invalid document type. Sending to DCL canceled.");
						thisThread.Abort();
					}
				}
				else //Something else than a document type is selected
				{
					if (document==null) Error.notify("No document open. Sending to DCL canceled.");
					else
					{
						Error.notify("A tool window is currently selected. Sending to DCL canceled.\n\nPlease select a document.");
						// Brings the document back to the front, so a second attempt finds a
						// document window active.
						document.Activate();
					}
					thisThread.Abort();
				}
			}
			catch(ThreadAbortException){}
			catch (Exception e)
			{
				Error.notify("Unable to send active document. Sending to DCL canceled.");
				Error.log(e);
				thisThread.Abort();
			}
			//save before send
			try
			{
				// The content is read from disk below, so unsaved edits must be written first; an
				// empty name saves to the current file.
				vsSaveStatus saveStatus = document.Save("");
				if (saveStatus == vsSaveStatus.vsSaveCancelled)
				{
					Error.notify("Unable to save active document. Sending to DCL canceled.");
					thisThread.Abort();
				}
			}
			catch(ThreadAbortException){}
			catch (Exception e)
			{
				Error.notify("Unable to save active document. Sending to DCL canceled.");
				Error.log(e);
				thisThread.Abort();
			}
			//load file
			try
			{
				// Reads the saved file rather than the editor buffer.
				string path = document.FullName;
				StreamReader stream = File.OpenText(path);
				program = stream.ReadToEnd();
				stream.Close();
			}
			catch (Exception e)
			{
				Error.notify("Unable to read active document. Sending to DCL canceled.");
				Error.log(e);
				thisThread.Abort();
			}

			// The mutex is held from here through the ticket request, UseExperiment and addJob;
			// every exit path releases it before it aborts.
			jobExp.JobExplorerLock.WaitOne();
			// The index comes from the menu order built in setSendToCommands, so it is only valid
			// while allExperiments has not been replaced by a refresh; one outside it (nothing
			// chosen in the drop-down) ends the send like a failed ticket request.
			//get new ticket
			try {experimentName = allExperiments[experiment]; ticket = settings.TicketServer.GetNewTicket(settings.Username, settings.Password);}
			catch (SoapException e)
			{
				Error.handleSoapException("Sending to DCL canceled.",e);
				jobExp.JobExplorerLock.ReleaseMutex(); thisThread.Abort();
			}
			catch (Exception e)
			{
				Error.handleConnectionException("Sending to DCL canceled.",e);
				jobExp.JobExplorerLock.ReleaseMutex(); thisThread.Abort();
			}
			// Bad credentials come back as this return string, not as an exception.
			if (ticket == "S_ERROR_INVALID_LOGIN")
			{
				Error.notify("Invalid username or password. Sending to DCL canceled.");
				jobExp.JobExplorerLock.ReleaseMutex(); thisThread.Abort();
			}
			//add and run job
			
			try
			{
				// Only "S_OK" counts as success; any other result frees the ticket on both
				// services and ends the send.
				string result = settings.ExperimentService.UseExperiment(ticket,experimentName, program);
				if (result != "S_OK")
				{
					// Both releases are attempted together and any failure is ignored, so the user
					// message still appears.
					try {settings.TicketServer.FreeTicket(ticket); settings.ExperimentService.FreeTicket(ticket);} catch {}
					Error.notify("DCL is currently unable to process your request. Sending to DCL canceled");
					Error.log("DCL_VSI","sendToThread","Result of function call UseExperiment(): "+result);
					jobExp.JobExplorerLock.ReleaseMutex(); thisThread.Abort();
				}
			}
			catch(ThreadAbortException) {}
			catch (SoapException e)
			{
				try {settings.TicketServer.FreeTicket(ticket); settings.ExperimentService.FreeTicket(ticket);} catch {}
				Error.handleSoapException("Sending to DCL canceled.",e);
				jobExp.JobExplorerLock.ReleaseMutex(); thisThread.Abort();
			}
			catch (Exception e)
			{
				try {settings.TicketServer.FreeTicket(ticket); settings.ExperimentService.FreeTicket(ticket);} catch {}
				Error.handleConnectionException("Sending to DCL canceled.",e);
				jobExp.JobExplorerLock.ReleaseMutex(); thisThread.Abort();
			}

			try
			{
				jobExp.StatusBarMsg = "Loading...";
				// While the Job Explorer is refreshing, the job is not added here; the mutex is
				// only released.
				if (jobExp.IsRefreshing)
				{
					jobExp.JobExplorerLock.ReleaseMutex();
				}
				else 
				{	//add + (sel node) +release + view Compiler Output
					TreeNode newJob = jobExp.addJob(ticket, true);
					jobExp.StatusBarMsg = "Ready";
					jobExp.selectJobNode(newJob);
					// The mutex is released before the compiler output is shown, so that display
					// runs outside the lock.
					jobExp.JobExplorerLock.ReleaseMutex();
					jobExp.viewCompilerOutput(newJob);
				}
			}
			catch(ThreadAbortException) 
			{
				jobExp.JobExplorerLock.ReleaseMutex();
			}
			catch (SoapException e)
			{
				jobExp.StatusBarMsg = "Error while adding job";
				Error.handleSoapException("Error while adding job to Job Explorer.", e);
				jobExp.JobExplorerLock.ReleaseMutex();
			}
			catch (Exception e)
			{
				jobExp.StatusBarMsg = "Error while adding job";
				// Closed-connection failures only set the status text and are not logged.
				if (!e.Message.StartsWith(Error.ConnectionError))
				{
					Error.log(e);
				}
				jobExp.JobExplorerLock.ReleaseMutex();
			}
		}

		/// <summary>
		/// camera uses the same index as the CameraView0i command names and reads the matching
		/// entries of the parallel URL and name lists.
		/// </summary>
		public void CameraView(int camera)
		{	//create camera window and set url dynamically
			CameraView cv = new CameraView((string) settings.CameraUrls[camera]);
			cv.Text = (string) settings.CameraNames[camera];
			cv.Show();
		}

		/// <summary>
		/// Runs on the caller: it stops any earlier worker, removes the server-dependent UI and
		/// clears the explorer, then starts a new worker to rebuild them.
		/// </summary>
		public void refreshMenuAndJobExplorer(int param)
		{
			jobExp.StatusBarMsg = "Starting Refresh...";
			try
			{
				// Stops a refresh still running before its items are removed, so it adds none
				// after them; on the first call the field is null and the resulting exception is
				// swallowed.
				refreshMenuAndJobExplorerThread.Abort();
			}
			catch {}
			deleteSendToCommands();
			deleteCameraViewCommands();
			deleteToolBarItems();
			jobExp.clear();
			jobExplorerWindow.Visible = true;
			try
			{
				refreshMenuAndJobExplorerThread = new Thread(new ThreadStart(refreshThread));
				refreshMenuAndJobExplorerThread.Start();
			}
			catch(ThreadAbortException){}
	
		}

		/// <summary>
		/// A null result from checkConnection means the server can be reached. Camera commands come
		/// first, then the experiment list, the send-to commands and the toolbar; on failure the
		/// camera popup is removed again and the abort ends the thread before refreshJobs.
		/// </summary>
		private void refreshThread()
		{
			if(settings.checkConnection()==null)
			{
				setCameraViewCommands(settings.CameraNames);

				try
				{
					allExperiments = settings.ExperimentService.ListExperiments();
					setSendToCommands();
					addToolBarItems();
				}
				catch(ThreadAbortException){}
				catch(SoapException e)
				{
					deleteCameraViewCommands();
					Error.handleSoapException("Refresh of Menu failed.",e);
					Thread.CurrentThread.Abort();
				}
				catch(Exception e)
				{
					deleteCameraViewCommands();
					Error.handleConnectionException("Refresh of Menu failed.",e);
					Thread.CurrentThread.Abort();
				}
				// Jobs are reloaded only after the menu and toolbar have been rebuilt.
				jobExp.refreshJobs();
			}
			else jobExp.StatusBarMsg = "No Connection";
		}

		public void showJobExplorer(int param)
		{
			jobExplorerWindow.Visible = true;
		}

		public void showSettings(int param)
		{
			settings.ShowDialog();
		}

		/// <summary>
		/// With append false the pane is cleared first, so only text is left.
		/// </summary>
		public void printToOutputWindow(string text, bool append)
		{
			EnvDTE.Window window;
			OutputWindow outputWindow = null;
			OutputWindowPane outputWindowPane = null;

			//get output window
			try
			{
				window = applicationObject.Windows.Item(EnvDTE.Constants.vsWindowKindOutput);
				window.Activate(); //needed if dcl not current project
				outputWindow = (OutputWindow) window.Object;
			}
			catch(ThreadAbortException) {}
			catch (Exception e)
			{
				Error.notify("Error while printing to 'Output' window.");
				Error.log(e);
				return;
			}

			//get compiler output pane and write in!!!
			//is already existing? if not -> create
			try
			{
				// Item throws when no pane has this name, and the catch then creates it; later
				// calls reuse that pane.
				outputWindowPane = outputWindow.OutputWindowPanes.Item("DCL - Compiler Output");
			}
			catch(ThreadAbortException) {}
			catch
			{outputWindowPane = outputWindow.OutputWindowPanes.Add("DCL - Compiler Output");}
			if (!append) outputWindowPane.Clear();
			outputWindowPane.OutputString(text);
			outputWindowPane.Activate();
		}

		public void openNewCodeWindow(string filename, string code)
		{
			try
			{
				EnvDTE.Window newTextFile;

				// Opens a new unsaved text file named filename in text view.
				newTextFile = applicationObject.ItemOperations.NewFile("General\\Text File", filename, Constants.vsViewKindTextView);
				EnvDTE.Document doc = newTextFile.Document;
				doc.Activate();

				EnvDTE.TextDocument txtdoc = (EnvDTE.TextDocument) doc.Object("TextDocument");
				// The new file is empty, so inserting at its start makes code its whole content.
				EnvDTE.EditPoint insertPoint = txtdoc.CreateEditPoint(txtdoc.StartPoint);
				insertPoint.Insert(code);
			}
			catch (Exception e)
			{
				Error.notify("Unable to create local code file.\n" + Error.FatalErrorInfo);
				Error.log(e);
			}
		}

		public void showInternetExplorer(string url)
		{
			//show internet explorer
			EnvDTE.Window window = applicationObject.Windows.Item(EnvDTE.Constants.vsWindowKindWebBrowser);
			window.Visible = true;
			SHDocVw.WebBrowser webBrowser = null;
			try
			{
				webBrowser = (SHDocVw.WebBrowser) window.Object;
				//redirect user to results page
			}
			catch(Exception e)
			{
				Error.notify("Unable to show results in internet explorer. " + Error.FatalErrorInfo);
				Error.log(e);
				return;
			}
			// Navigate takes its optional arguments by reference as objects, so flags 0 and empty
			// strings are passed through locals.
			object paFlags = 0;
			object paTargetFrameName = "";
			object paPostData = "";
			object paHeaders = "";
			webBrowser.Navigate(url, ref paFlags, ref paTargetFrameName, ref paPostData, ref paHeaders);
		}
	}

	//Error handling (message boxes + logging in error.log)
	public class Error
	{
		//standard message for connection error
		public const string ConnectionError = "The underlying connection was closed:";
		
		//global title of message boxes
		private const string title = "Error in DCL VSI";

		//standard message appended to failure messages for more details
		public const string FatalErrorInfo = "For further information see \"error.log\" or contact the support team at the Contoso Lab.";

		/// <summary>
		/// Computed once by setFileName and reused; writeLog calls it inside its lock.
		/// </summary>
		private static string errorFileName = null;
		public Error(){}

		public static void setFileName()
		{
			if (errorFileName == null)
			{
				Assembly asm = Assembly.GetExecutingAssembly();
				errorFileName = asm.Location.Substring(0,asm.Location.LastIndexOf('\\') + 1)+ "error.log";
			}
		}

		//display error message to user
		public static void notify(string userMessage)
		{
			// Blocks the calling thread, the send and refresh workers included, until the user
			// clicks OK.
			MessageBox.Show(userMessage, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
		
		//get exception details and log them in error.log
		public static void log(Exception e)
		{
			// Records message, source, target method and stack trace as one entry.
			string[] logEx =
					{
						"Message: " + e.Message,
						"Application/Object: " + e.Source,
						"Method: " + e.TargetSite,
						"StackTrace:\n" + e.StackTrace
					};
			writeLog(logEx);
		}
		
		//log internal error in error.log
		public static void log(string className, string methodName, string internalDescription)
		{
			string[] logEx =
					{
						"Classname: " + className,
						"Methodname: " + methodName,
						"Internal description: " + internalDescription
					};
			writeLog(logEx);
		}

		/// <summary>
		/// Always shows a generic message and logs the exception.
		/// </summary>
		public static void handleSoapException(string userMessage, Exception e)
		{
			notify("DCL is currently unable to process your request.\n" + userMessage);
			log(e);
		}

		//error handling for connection errors
		public static void handleConnectionException(string userMessage, Exception e)
		{
			// Closed connections are recognised by this message prefix; they produce a short
			// message and are not logged.
			if (e.Message.StartsWith(ConnectionError))
			{
				notify("Connection to DCL was closed. Please check your VPN.\n" + userMessage);
			}
			else
			{
				notify("Unkonwn error occurred.\n" + userMessage + "\n"+ FatalErrorInfo);
				log(e);
			}
		}

		//write content in error.log
		private static void writeLog(string[] errorText)
		{
			// Locking on the type serialises writes from the UI and worker threads, so entries do
			// not interleave.
			lock(typeof(Error))
			{
				DateTime localDate = DateTime.Now;
				setFileName();
				try
				{
					StreamWriter write = null;
					// Appends to an existing log, otherwise creates it.
					if (File.Exists(errorFileName))
					{
						write = File.AppendText(errorFileName);
					}
					else
					{
						write = File.CreateText(errorFileName);
					}

					write.WriteLine();
					write.WriteLine("---------- " + localDate.ToShortDateString() + " - " + localDate.ToLongTimeString() + " ----------------------------");
					foreach(string newLine in errorText)
					{
						write.WriteLine(newLine);
					}
					write.WriteLine("-------------------------------------------------------------");
					write.WriteLine();
					write.WriteLine();
					write.Close();
				}
				catch
				{
					// A log that cannot be written is reported in a message box and the error is
					// not raised again.
					MessageBox.Show("An error occurred!\nUnable to write to error.log.", title, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}
	}

	/// <summary>
	/// Subclassing AxHost gives access to its protected static GetIPictureDispFromPicture; no
	/// control is ever hosted, so base is given a null CLSID.
	/// </summary>
	public class ImageConverter : System.Windows.Forms.AxHost
	{
		public ImageConverter() : base(null)
		{
			
		}


		/// <summary>
		/// Wraps the image in an IPictureDisp COM object, as SetTabPicture requires.
		/// </summary>
		public static object getIPictureDisp(System.Drawing.Image image)
		{
			return System.Windows.Forms.AxHost.GetIPictureDispFromPicture(image);
		}
	}
}
