/*
 * A settings dialog that loads a username and password from the current user's registry and
 * service addresses, a polling rate and camera list from a config.xml beside the assembly. It then
 * exposes them to the rest of the program through read-only properties. startup must run before
 * the dialog is shown: it resets the collected error text, reads both sources, and builds the two
 * web service proxies that the connection check and the properties hand out. Opening the dialog
 * starts a background connection check that writes its result through showStatus. Pressing OK
 * stores changed credentials back into the registry.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using DCL_VSI.de.discourse.was;
using DCL_VSI.de.discourse.was1;

namespace DCL_VSI
{

    public class Settings : System.Windows.Forms.Form
    {
        /// <summary>
        /// The thread running the latest connection check; it stays null until the first check
        /// starts.
        /// </summary>
        private System.Threading.Thread testThread = null;
        private DCL_VSI dclvsi = null;
        private DCLTicketServer ticketServer = null;
        private DCLExperimentService experimentService = null;
        private System.Windows.Forms.Button btmTest;
        private System.Windows.Forms.Button btmOk;
        private System.Windows.Forms.Button btmCancel;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Label lblUsername;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtError;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;

        public string Username
        {
            get { return username; }
        }
        public string Password
        {
            get { return password; }
        }
        public DCLTicketServer TicketServer
        {
            get { return ticketServer; }
        }
        public DCLExperimentService ExperimentService
        {
            get { return experimentService; }
        }
        public string ResultUrlHeader
        {
            get { return resultUrlHeader; }
        }
        public int PollingRate
        {
            get { return pollingRate; }
        }
        public ArrayList CameraNames
        {
            get { return cameraNames; }
        }
        public ArrayList CameraUrls
        {
            get { return cameraUrls; }
        }
        /// <summary>
        /// Registry path below the current user's hive, built in startup from the given root.
        /// </summary>
        private string regkey = null;
        private string username = null;
        private string password = null;
        private string configFileName = null;
        private string ticketServerUrl = null;
        private string experimentServiceUrl = null;
        private string resultUrlHeader = null;
        /// <summary>
        /// Default used when the pollingRate node is missing or cannot be parsed.
        /// </summary>
        private int pollingRate = 3000;
        /// <summary>
        /// Parallel lists: the name at index i belongs to the URL at the same index, so they are
        /// only ever appended together.
        /// </summary>
        private ArrayList cameraNames = null;
        private ArrayList cameraUrls = null;
        /// <summary>
        /// Collects one line per failed startup step; each check result is shown after this text so
        /// startup problems stay visible.
        /// </summary>
        private string startupErrors = null;
        private System.ComponentModel.Container components = null;

        public Settings()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs a connection check before the modal loop starts, so the status box is already
        /// filling when the dialog appears.
        /// </summary>
        public void ShowDialog()
        {
            // The check writes the status through the dialog's window, so the window is made first.
            if (!this.IsHandleCreated)
            {
                this.CreateHandle();
            }
            this.btmTest_Click(null, null);
            base.ShowDialog();
        }

        public void startup(DCL_VSI dv, string registryRoot)
        {
            dclvsi = dv;
            // Cleared before readRegistry and readConfigFile, because both append to it.
            startupErrors = "";
            regkey = registryRoot + @"\AddIns\DCL_VSI.connect";
            readRegistry();
            txtUsername.Text = username;
            txtPassword.Text = password;
            ticketServerUrl = "";
            experimentServiceUrl = "";
            resultUrlHeader = "";
            // The lists must exist before readConfigFile, which appends to them; a null list would
            // make the whole cameras block fail.
            cameraNames = new ArrayList();
            cameraUrls = new ArrayList();
            setFileName();
            readConfigFile();
            try
            {
                ticketServer = new DCLTicketServer();
                experimentService = new DCLExperimentService();
                // An empty URL leaves the proxy on whatever address it was created with.
                if (ticketServerUrl != "")
                {
                    ticketServer.Url = ticketServerUrl;
                }
                if (experimentServiceUrl != "")
                {
                    experimentService.Url = experimentServiceUrl;
                }
            }
            catch (Exception e)
            {
                Error.notify("Unknown Error." +
                    "For further information see \"error.log\" or contact the Fabrikam support group at Contoso Labs.");
                Error.log(e);
            }

            // Only shows text when a step failed, with a "Startup:" heading above the collected
            // lines.
            if (startupErrors != "")
            {
                startupErrors = "Startup:\r\n" + startupErrors;
                this.txtError.Text = startupErrors;
            }

        }


        /// <summary>
        /// Reads into locals and copies them to the fields only when both values exist, so a failed
        /// read keeps the previous credentials and returns false.
        /// </summary>
        private bool readRegistry()
        {
            string username = null;
            string password = null;
            bool error = false;
            try
            {
                RegistryKey regkey_object = Registry.CurrentUser.OpenSubKey(regkey);
                if (regkey_object == null)
                {
                    error = true;
                    Error.log("Settings", "readRegistry()", "Unable to find key: \"" + regkey + "\" (OpenSubKey()).");
                }
                if (!error)
                {
                    username = (string)regkey_object.GetValue("username");
                    password = (string)regkey_object.GetValue("password");
                    regkey_object.Close();
                    // Both operands are plain bools, so the single | gives the same result as ||.
                    if (username == null | password == null)
                    {
                        error = true;
                        Error.log("Settings", "readRegistry()", "Unable to find username or password (GetValue()).");
                    }
                }
            }
            catch (Exception e)
            {
                error = true;
                Error.log(e);
            }
            if (!error)
            {
                this.username = username;
                this.password = password;
                return true;
            }
            startupErrors += "Unable to read username and password from registry.\r\n";
            return false;

        }

        /// <summary>
        /// Returns false after reporting the failure, both when the key is missing and when opening
        /// or setting values throws; the key is opened for writing, not created.
        /// </summary>
        private bool writeRegistry()
        {
            bool error = false;
            try
            {
                RegistryKey regkey_object = Registry.CurrentUser.OpenSubKey(regkey, true);
                if (regkey_object == null)
                {
                    error = true;
                    Error.notify("Unable to write username and password to registry.");
                    Error.log("Settings", "writeRegistry()", "Unable to find key: \"" + regkey + "\" (OpenSubKey()).");
                }
                if (!error)
                {
                    regkey_object.SetValue("username", username);
                    regkey_object.SetValue("password", password);
                    regkey_object.Close();
                }
            }
            catch (Exception e)
            {
                error = true;
                Error.notify("Unable to write username and password to registry.");
                Error.log(e);
            }
            if (!error)
            {
                return true;
            }
            return false;
        }


        private void setFileName()
        {
            Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            configFileName = assembly.Location;
            // Keeps everything up to and including the last backslash, so "C:\app\DCL_VSI.dll"
            // becomes "C:\app\config.xml".
            configFileName = configFileName.Substring(0, configFileName.LastIndexOf('\\') + 1) + "config.xml";
        }

        /// <summary>
        /// Each setting has its own try block, so one missing node only adds its own error line and
        /// the later settings are still read. SelectSingleNode yields null for a missing node, and
        /// reading InnerText from it throws into that block's catch.
        /// </summary>
        private void readConfigFile()
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(configFileName);
                XmlNode node;
                try
                {
                    node = doc.SelectSingleNode(@"settings/ticketServerUrl");
                    ticketServerUrl = node.InnerText;
                }
                catch (Exception e)
                {
                    startupErrors += "Unable to to find ticketServerUrl-node in config.xml.\r\n";
                    Error.log(e);
                }
                try
                {
                    node = doc.SelectSingleNode(@"settings/experimentServiceUrl");
                    experimentServiceUrl = node.InnerText;
                }
                catch (Exception e)
                {
                    startupErrors += "Unable to to find experimentServiceUrl-node in config.xml.\r\n";
                    Error.log(e);
                }
                try
                {
                    node = doc.SelectSingleNode(@"settings/resultUrlHeader");
                    resultUrlHeader = node.InnerText;
                }
                catch (Exception e)
                {
                    startupErrors += "Unable to to find resultUrlHeader-node in config.xml.\r\n";
                    Error.log(e);
                }
                try
                {
                    node = doc.SelectSingleNode(@"settings/pollingRate");
                    pollingRate = Int32.Parse(node.InnerText);
                    // Values under 1000 are raised, e.g. "250" becomes 1000; a non-numeric value
                    // throws and leaves the earlier value.
                    if (pollingRate < 1000)
                    {
                        pollingRate = 1000;
                    }

                }
                catch (Exception e)
                {
                    startupErrors += "Error while reading pollingRate-node in config.xml.\r\n";
                    Error.log(e);
                }
                try
                {
                    node = doc.SelectSingleNode(@"settings/cameras");
                    // A missing cameras node leaves node null, so the loop is skipped and no error
                    // is recorded.
                    if (node != null)
                    {
                        node = node.FirstChild;
                    }
                    while (node != null)
                    {
                        if (node.Name == "camera")
                        {
                            // A missing name or url stays empty, and the camera is then left out.
                            string cameraName = "";
                            string cameraUrl = "";
                            XmlNode node2 = node.FirstChild;
                            for (; node2 != null; node2 = node2.NextSibling)
                            {
                                if (node2.Name == "name")
                                {
                                    cameraName = node2.InnerText;
                                }
                                else if (node2.Name == "url")
                                {
                                    cameraUrl = node2.InnerText;
                                }
                                // Checked after every child, so the camera is added as soon as
                                // both values are seen, e.g. name "A" then url "u" adds after the
                                // url child and the break skips the rest.
                                if (cameraName != "" && cameraUrl != "")
                                {
                                    // A repeated name is not added and its URL is dropped, which
                                    // keeps the first entry for that name.
                                    if (this.cameraNames.IndexOf(cameraName) == -1)
                                    {
                                        this.cameraNames.Add(cameraName);
                                        this.cameraUrls.Add(cameraUrl);
                                        break;
                                    }
                                }
                            }
                        }
                        node = node.NextSibling;
                    }
                }
                catch
                {
                    startupErrors += "Error while reading cameras-node in config.xml.\r\n";
                }
            }
            catch (Exception e)
            {
                startupErrors += "Unable to open config.xml.\r\n";
                Error.log(e);


            }
        }


        /// <summary>
        /// Returns null when both steps pass, otherwise the message for the first step that failed.
        /// It uses the text box contents, not the stored fields, so unsaved edits are what get
        /// tested.
        /// </summary>
        public String checkConnection()
        {
            // Test of connection to the experimentService software
            try
            {
                // Any exception here is treated as the service being unreachable, and the login
                // step is then not tried.
                experimentService.ListExperiments();
            }
            catch
            {
                return "Connection to DCL:\r\nExperimentService is not reachable.\r\nPlease check your VPN connection.";
            }

            // Test of login

            try
            {
                string ticketId = ticketServer.GetNewTicket(txtUsername.Text,
                    txtPassword.Text);
                // The server signals a bad login with this return value, not with an exception.
                if (ticketId == "S_ERROR_INVALID_LOGIN")
                {
                    return "Connection to DCL:\r\nInvalid username or password.";
                }
                else
                {
                    try
                    {
                        // The ticket was only needed for the test, so it is given back; a failure
                        // to free it is ignored and the check still succeeds.
                        ticketServer.FreeTicket(ticketId);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                Error.log(e);
                return "Connection to DCL:\r\nUnknown error. For further information see error.log";
            }

            return null;
        }


        /// <summary>
        /// Entry point of the background thread: writes a "testing" status, then replaces it with
        /// the outcome of checkConnection.
        /// </summary>
        private void checkConnectionThread()
        {
            showStatus(startupErrors + "Connection to DCL:\r\ntesting ...");
            string error = checkConnection();
            if (error == null)
            {
                showStatus(startupErrors + "Connection to DCL:\r\nConnected successfully.");
            }
            else
            {
                showStatus(startupErrors + error);
            }

        }

        private delegate void StatusDelegate(string text);

        // The status is written on the dialog's own thread.
        private void showStatus(string text)
        {
            // From the worker thread this re-enters the same method on the dialog's thread and
            // waits there; the return keeps the text box from being set from the worker thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new StatusDelegate(showStatus), new object[] {text});
                return;
            }
            this.txtError.Text = text;
        }


        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }


        /// <summary>
        /// Layout of the dialog; the check button sits inside the status group, and the OK and
        /// Cancel buttons carry DialogResult values and are also the accept and cancel buttons, so
        /// Enter and Escape press them.
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Settings));
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.btmTest = new System.Windows.Forms.Button();
            this.btmOk = new System.Windows.Forms.Button();
            this.btmCancel = new System.Windows.Forms.Button();
            this.lblUsername = new System.Windows.Forms.Label();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtError = new System.Windows.Forms.TextBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtUsername
            // 
            this.txtUsername.Location = new System.Drawing.Point(96, 40);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(152, 20);
            this.txtUsername.TabIndex = 0;
            this.txtUsername.Text = "";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(96, 72);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(152, 20);
            this.txtPassword.TabIndex = 1;
            this.txtPassword.Text = "";
            // 
            // btmTest
            // 
            this.btmTest.Location = new System.Drawing.Point(120, 24);
            this.btmTest.Name = "btmTest";
            this.btmTest.Size = new System.Drawing.Size(112, 24);
            this.btmTest.TabIndex = 2;
            this.btmTest.Text = "&Check connection";
            this.btmTest.Click += new System.EventHandler(this.btmTest_Click);
            // 
            // btmOk
            // 
            this.btmOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btmOk.Location = new System.Drawing.Point(16, 288);
            this.btmOk.Name = "btmOk";
            this.btmOk.Size = new System.Drawing.Size(112, 24);
            this.btmOk.TabIndex = 3;
            this.btmOk.Text = "&OK";
            this.btmOk.Click += new System.EventHandler(this.btmOk_Click);
            // 
            // btmCancel
            // 
            this.btmCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btmCancel.Location = new System.Drawing.Point(152, 288);
            this.btmCancel.Name = "btmCancel";
            this.btmCancel.Size = new System.Drawing.Size(112, 24);
            this.btmCancel.TabIndex = 4;
            this.btmCancel.Text = "&Cancel";
            this.btmCancel.Click += new System.EventHandler(this.btmCancel_Click);
            // 
            // lblUsername
            // 
            this.lblUsername.Location = new System.Drawing.Point(32, 40);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new System.Drawing.Size(72, 24);
            this.lblUsername.TabIndex = 5;
            this.lblUsername.Text = "username";
            // 
            // lblPassword
            // 
            this.lblPassword.Location = new System.Drawing.Point(32, 72);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(72, 24);
            this.lblPassword.TabIndex = 6;
            this.lblPassword.Text = "password";
            // 
            // txtError
            // 
            this.txtError.Location = new System.Drawing.Point(32, 176);
            this.txtError.Multiline = true;
            this.txtError.Name = "txtError";
            this.txtError.ReadOnly = true;
            this.txtError.Size = new System.Drawing.Size(216, 83);
            this.txtError.TabIndex = 7;
            this.txtError.TabStop = false;
            this.txtError.Text = "";
            // 
            // groupBox1
            // 
            this.groupBox1.Location = new System.Drawing.Point(16, 16);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(248, 88);
            this.groupBox1.TabIndex = 9;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "user settings";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btmTest);
            this.groupBox2.Location = new System.Drawing.Point(16, 120);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(248, 152);
            this.groupBox2.TabIndex = 10;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "status";
            // 
            // Settings
            // 
            this.AcceptButton = this.btmOk;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btmCancel;
            this.ClientSize = new System.Drawing.Size(282, 328);
            this.Controls.Add(this.txtError);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.txtUsername);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.lblUsername);
            this.Controls.Add(this.btmCancel);
            this.Controls.Add(this.btmOk);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Settings";
            this.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.ShowInTaskbar = false;
            this.Text = "DCL VSI - Settings";
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private void btmOk_Click(object sender, System.EventArgs e)
        {
            // Nothing is saved or refreshed when both fields are unchanged; the dialog still
            // closes.
            if (this.username != this.txtUsername.Text
                | this.password != this.txtPassword.Text)
            {
                try
                {
                    // A running check would still report on the old credentials, so it is stopped;
                    // on the first use testThread is null and the empty catch absorbs the
                    // resulting exception.
                    testThread.Abort();
                }
                catch
                {
                }
                this.username = txtUsername.Text;
                this.password = txtPassword.Text;
                // The fields are updated first because writeRegistry writes from them, not from
                // the text boxes.
                this.writeRegistry();
                dclvsi.refreshMenuAndJobExplorer(-1);
            }
            this.Close();
        }

        private void btmCancel_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        private void btmTest_Click(object sender, System.EventArgs e)
        {
            try
            {
                // Stops a check that is still running so only the new one reports; when no check
                // has run yet, testThread is null and the empty catch absorbs the exception.
                testThread.Abort();
            }
            catch
            {
            }
            // A new thread is created for each check, since a started thread cannot be started
            // again.
            testThread =
                new Thread(new ThreadStart(checkConnectionThread));
            testThread.Start();
        }


    }
}
