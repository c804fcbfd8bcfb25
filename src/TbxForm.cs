/*
 * Shows a small progress window that does the toolbox install on the UI thread. On Load it
 * registers itself as the thread's COM message filter and starts a timer. On the first tick it
 * waits until no devenv process is running and asks Shared for assembly paths based on the
 * command-line arguments. It then starts a Visual Studio automation object, deletes matching
 * toolbox tabs, and adds each assembly to its tab while advancing the progress bar. The static
 * fields args and formLoaded carry state from Main into the form.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Specialized;
using EnvDTE;
using EnvDTE80;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace BridaTix
{
	/// <summary>
	/// Implementing IOleMessageFilter lets the form decide how calls into the out-of-process
	/// automation object behave when that process reports it is busy.
	/// </summary>
	public class TbxForm : System.Windows.Forms.Form, IOleMessageFilter
	{
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.Label lblInfo;
		/// <summary>
		/// Kept by Main. args[0] selects the registry keys and tabs to handle, and an optional
		/// args[1] equal to /install in any case turns the install flag on.
		/// </summary>
		private static string[] args;
        /// <summary>
        /// Set in TbxForm_Load; the timer tick starts the work only once this is true.
        /// </summary>
        private static bool formLoaded;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.ProgressBar pbToolBoxInstall;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Replaces the thread's message filter and hands back the previous one; the returned
        /// HRESULT is ignored by both callers.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(
            IOleMessageFilter newFilter,
            out IOleMessageFilter oldFilter);
	
		public TbxForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TbxForm));
			this.pbToolBoxInstall = new System.Windows.Forms.ProgressBar();
			this.lblStatus = new System.Windows.Forms.Label();
			this.lblInfo = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// pbToolBoxInstall
			// 
			this.pbToolBoxInstall.Location = new System.Drawing.Point(7, 24);
			this.pbToolBoxInstall.Name = "pbToolBoxInstall";
			this.pbToolBoxInstall.Size = new System.Drawing.Size(355, 23);
			this.pbToolBoxInstall.TabIndex = 0;
			// 
			// lblStatus
			// 
			this.lblStatus.Location = new System.Drawing.Point(7, 8);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(355, 16);
			this.lblStatus.TabIndex = 1;
			this.lblStatus.Text = "StatusText";
			// 
			// lblInfo
			// 
			this.lblInfo.Location = new System.Drawing.Point(7, 48);
			this.lblInfo.Name = "lblInfo";
			this.lblInfo.Size = new System.Drawing.Size(355, 32);
			this.lblInfo.TabIndex = 2;
			// 
			// timer1
			// 
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// TbxForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(368, 78);
			this.Controls.Add(this.lblInfo);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.pbToolBoxInstall);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TbxForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Visual Studio 2005 Toolbox Installation";
			this.Load += new System.EventHandler(this.TbxForm_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] Args) 
		{
			formLoaded = false;
			// Stored in a static field because the form is built through the parameterless
			// constructor.
			args = Args;
			Application.Run(new TbxForm());
		}

		// ----------------------------------------------------------------

		private void DoControls()
		{
			try
			{
                // Starts at Retry so CheckProcess runs at least once. The loop repeats while the
                // user picks Retry and closes the form on Cancel.
                DialogResult result = DialogResult.Retry;
                try
                {
                    while (result == DialogResult.Retry)
                    {
                        result = Shared.CheckProcess();
                        if (result == DialogResult.Cancel)
                        {
                            this.Close();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A process-enumeration failure with exactly this message shows a UAC notice
                    // and ends the process; any other exception goes to the outer handler.
                    if (ex.Message == "Couldn't get process information from remote machine.")
                    {
                        MessageBox.Show("This processed has failed due to UAC being enabled", "Toolbox Installation has failed", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        Environment.Exit(0);
                    }
                    else
                        throw ex;
                }
				StringCollection assemblyPaths = new StringCollection();
                // No arguments means every matching key with install true. One argument means that
                // key with install false. With two arguments, install is true only when the second
                // is /install.
                if (args.Length > 0)
                {
                    if (args.Length > 1)
                    {
                        if (args[1].ToLower() == "/install")
                            assemblyPaths = Shared.GetAssemblyPaths(args[0], true);
                        else
                            assemblyPaths = Shared.GetAssemblyPaths(args[0], false);
                    }
                    else
                        assemblyPaths = Shared.GetAssemblyPaths(args[0], false);
                    //no /install flag, so don't install PowerTCP.All assemblies.
                }
                else
                    assemblyPaths = Shared.GetAssemblyPaths("All", true);

				// Create a DTE object.
				Type t = Type.GetTypeFromProgID("VisualStudio.DTE.8.0");
				// GetTypeFromProgID returns null when the ProgID is not registered; then no tabs
				// are touched and the form still closes after the delay below.
				if (t != null)
				{
					// Every later call on dte goes through the message filter registered in
					// TbxForm_Load.
					DTE dte = (DTE)Activator.CreateInstance(t, true);
					if (dte != null)
					{
                        //Delete any existing tabs
                        if (args.Length > 0)
                            Shared.DeleteDartTabs(dte, args[0]);
                        else
                            Shared.DeleteDartTabs(dte);

                        // One step per path, so Maximum equals the path count; an empty collection
                        // leaves the bar at 0 of 0.
                        this.pbToolBoxInstall.Maximum = assemblyPaths.Count;
                        this.pbToolBoxInstall.Value = 0;

						//Add components to tabs
						foreach(string assemblyPath in assemblyPaths)
						{
							this.AddToolBoxItems(assemblyPath, dte);
                            this.pbToolBoxInstall.Value = this.pbToolBoxInstall.Value + 1;
                            // All the work runs inside a timer tick on the UI thread, so this lets
                            // labels and the bar repaint between assemblies.
                            Application.DoEvents();
						}
						this.lblStatus.Text = "Finalizing...";
						// Drops this process's reference to the automation object.
						System.Runtime.InteropServices.Marshal.ReleaseComObject(dte);
					}
				}
			}
			catch (Exception ex)
			{
				// Closing is only requested here; the clean-up and delay below still run.
				MessageBox.Show("ERROR IN MAIN: " + ex.Message, "Fatal Error");
				this.Close();
			}

			//Clean up memory before closing
			GC.Collect();
			// Runs finalizers so leftover COM wrappers are released, then keeps the window up for
			// 5000 ms before closing.
			GC.WaitForPendingFinalizers();			
			System.Threading.Thread.Sleep(5000);
			this.Close();
		}

		// ----------------------------------------------------------------

		private void AddToolBoxItems(string assemblyPath, DTE dte)
		{
			//This method is adapted from Microsoft's code at:
			//http://msdn.microsoft.com/library/default.asp?url=/library/en-us/shellcc/platform/Shell/programmersguide/shell_basics/shell_basics_extending/managementobjectmodels/toolboxes.asp
			//Go to "How to: Programmatically Add Controls to the Toolbox"

			string tabName = Shared.GetTabName(assemblyPath);
            // Text after the last backslash, for the status label. Without a backslash,
            // LastIndexOf gives -1 and the whole path is shown.
            string assemblyName = assemblyPath.Substring(assemblyPath.LastIndexOf('\\') + 1);
			this.lblStatus.Text = "Adding components from " + assemblyName + " ...";

			//Create a dummy project
			string tempFile = System.IO.Path.GetTempFileName();
			string tempFileName = System.IO.Path.GetFileNameWithoutExtension(tempFile);
			// GetTempFileName creates an empty file, deleted at the end of the method; only its
			// name without extension is reused, appended to the temp folder path, as the dummy
			// project's location.
			string dummyProjN = String.Format("{0}{1}", System.IO.Path.GetTempPath(), tempFileName);
			Solution2 so = dte.Solution as Solution2;
			// A C# Windows application project is created from the template in that location and
			// is closed unsaved at the end of the method.
			string csProjectTemplate = so.GetProjectTemplate("WindowsApplication.zip", "CSharp");
			so.AddFromTemplate(csProjectTemplate, dummyProjN, "dummyproj", false);

			// Get and load the Windows Form Designer Toolbox controls.
			Window win = dte.Windows.Item(EnvDTE.Constants.vsWindowKindToolbox);
			// {B1E99781-AB81-11D0-B683-00AA00A3EE26}
            ToolBoxTabs tbxTabs = ((ToolBox)win.Object).ToolBoxTabs;
            ToolBoxTab tbxTab;
            // ToolBoxTabs.Item throws when no tab has the name, so the catch creates the tab; an
            // existing tab of that name is reused.
            try
            {
                tbxTab = tbxTabs.Item(tabName);
            }
            catch (Exception)
            {
                tbxTab = tbxTabs.Add(tabName);
            }
           
            tbxTab.Activate();
     
            	//Add the assembly				
                tbxTab.ToolBoxItems.Add(tabName, assemblyPath, vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);  

            //Close solution without saving
            dte.Solution.Close(false);
            System.IO.File.Delete(tempFile);
		}

		private void TbxForm_Load(object sender, EventArgs e)
		{
            // Registered on the UI thread before any automation call, since every later call runs
            // on this thread from the timer.
            Register();

			this.lblStatus.Text = "Loading DTE...";
            this.lblInfo.Text = "This process may trigger a Help System Update. If so, it may take a minute or so. Please allow this process to complete.";
            formLoaded = true;
            // The interval is left at the default of 100 ms; the first tick starts the work.
            this.timer1.Enabled = true;
		}

        private void timer1_Tick(object sender, EventArgs e)
        {
            if (formLoaded)
            {
                // Disabled before DoControls, whose DoEvents pumps messages, so a later tick
                // cannot run it a second time.
                this.timer1.Enabled = false;
                DoControls();
            }
        }

        private void Register()
        {
            IOleMessageFilter iom;
            // The previous filter returned in iom is not kept.
            CoRegisterMessageFilter(this, out iom);
        }

        private void Revoke()
        {
            IOleMessageFilter ioM;
            CoRegisterMessageFilter(null, out ioM);
        }

        // IOleMessageFilter functions.
        // Handle incoming thread requests.
        public int HandleInComingCall(int dwCallType,
            IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            // Accepts every incoming call.
            return 0;//SERVERCALL_ISHANDLED
        }

        // Thread call was rejected, so try again.
        public int RetryRejectedCall(IntPtr hTaskCallee,
            int dwTickCount, int dwRejectType)
        {
            // A reject type of 2 retries the call after 200 ms. Any other reject type returns -1
            // and cancels the call.
            if (dwRejectType == 2)
                // flag = SERVERCALL_RETRYLATER.
            {
                return 200;//WaitTimeBeforeRetry
            }
            // Too busy; cancel call.
            return -1;//Cancel
        }

        public int MessagePending(IntPtr hTaskCallee,
            int dwTickCount, int dwPendingType)
        {
            // Messages that arrive while an outgoing call waits get default handling.
            return 2;//PENDINGMSG_WAITDEFPROCESS
        }
	}
}
