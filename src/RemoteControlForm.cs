/*
 * Windows Forms window that finds Wiimotes over Bluetooth through a ServiceBT created when the
 * form loads. Search lists the devices in range in the combo box. Search and Connect runs the full
 * search-and-connect on a worker thread. A one-second timer on the UI thread then sorts the known
 * devices by whether they are connected and shows the count. ServiceBT reports progress through
 * Status, which moves the text onto the UI thread when needed.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;
using System.Threading;
using System.Collections;

namespace WiiKoonekt
{
	public class RemoteControlForm : System.Windows.Forms.Form
	{
		#region "Control"
		private MainMenu mainMenu1;	
		private MenuItem menuItem2;
		private MenuItem mnuClose;
		private ComboBox cmbDevices;
		private MenuItem mnuSearch;
		private MenuItem mnuConnect;
		private MenuItem mnuSC;
		private StatusBar stBar;
		private StatusBarPanel stPan;
		private StatusBarPanel stCon;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer Clock;
		private Label label1;
		private TextBox mnuTxtBox;
		#endregion
		
		private ServiceBT ServBT;
		// The search that Search and Connect runs off the UI thread.
		private Thread oThread;
		
		//status du composant réseau
		private delegate void InvokeStatus(string message);
		
		public RemoteControlForm()
		{
			InitializeComponent();
		}
		#region "Windows Form Designer generated code"
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WiiKoonekt.RemoteControlForm));
			this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.mnuSearch = new System.Windows.Forms.MenuItem();
			this.mnuConnect = new System.Windows.Forms.MenuItem();
			this.mnuSC = new System.Windows.Forms.MenuItem();
			this.mnuClose = new System.Windows.Forms.MenuItem();
			this.cmbDevices = new System.Windows.Forms.ComboBox();
			this.mnuTxtBox = new System.Windows.Forms.TextBox();
			this.stBar = new System.Windows.Forms.StatusBar();
			this.stPan = new System.Windows.Forms.StatusBarPanel();
			this.stCon = new System.Windows.Forms.StatusBarPanel();
			this.Clock = new System.Windows.Forms.Timer(this.components);
			this.label1 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.stPan)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.stCon)).BeginInit();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem2,
            this.mnuClose});
			resources.ApplyResources(this.mainMenu1, "mainMenu1");
			// 
			// menuItem2
			// 
			resources.ApplyResources(this.menuItem2, "menuItem2");
			this.menuItem2.Index = 0;
			this.menuItem2.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mnuSearch,
            this.mnuConnect,
            this.mnuSC});
			// 
			// mnuSearch
			// 
			resources.ApplyResources(this.mnuSearch, "mnuSearch");
			this.mnuSearch.Index = 0;
			this.mnuSearch.Click += new System.EventHandler(this.mnuSearch_Click);
			// 
			// mnuConnect
			// 
			resources.ApplyResources(this.mnuConnect, "mnuConnect");
			this.mnuConnect.Index = 1;
			this.mnuConnect.Click += new System.EventHandler(this.mnuConnect_Click);
			// 
			// mnuSC
			// 
			resources.ApplyResources(this.mnuSC, "mnuSC");
			this.mnuSC.Index = 2;
			this.mnuSC.Click += new System.EventHandler(this.mnuSC_Click);
			// 
			// mnuClose
			// 
			resources.ApplyResources(this.mnuClose, "mnuClose");
			this.mnuClose.Index = 1;
			this.mnuClose.Click += new System.EventHandler(this.mnuClose_Click);
			// 
			// cmbDevices
			// 
			this.cmbDevices.AccessibleDescription = null;
			this.cmbDevices.AccessibleName = null;
			resources.ApplyResources(this.cmbDevices, "cmbDevices");
			this.cmbDevices.BackgroundImage = null;
			this.cmbDevices.Font = null;
			this.cmbDevices.Name = "cmbDevices";
			// 
			// mnuTxtBox
			// 
			this.mnuTxtBox.AccessibleDescription = null;
			this.mnuTxtBox.AccessibleName = null;
			resources.ApplyResources(this.mnuTxtBox, "mnuTxtBox");
			this.mnuTxtBox.BackgroundImage = null;
			this.mnuTxtBox.Font = null;
			this.mnuTxtBox.Name = "mnuTxtBox";
			// 
			// stBar
			// 
			this.stBar.AccessibleDescription = null;
			this.stBar.AccessibleName = null;
			resources.ApplyResources(this.stBar, "stBar");
			this.stBar.BackgroundImage = null;
			this.stBar.Font = null;
			this.stBar.Name = "stBar";
			this.stBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
            this.stPan,
            this.stCon});
			this.stBar.ShowPanels = true;
			this.stBar.SizingGrip = false;
			// 
			// stPan
			// 
			resources.ApplyResources(this.stPan, "stPan");
			this.stPan.Icon = null;
			// 
			// stCon
			// 
			resources.ApplyResources(this.stCon, "stCon");
			this.stCon.Icon = null;
			// 
			// Clock
			// 
			this.Clock.Enabled = true;
			this.Clock.Interval = 1000;
			this.Clock.Tick += new System.EventHandler(this.Timer_Tick);
			// 
			// label1
			// 
			this.label1.AccessibleDescription = null;
			this.label1.AccessibleName = null;
			resources.ApplyResources(this.label1, "label1");
			this.label1.Font = null;
			this.label1.Name = "label1";
			// 
			// RemoteControlForm
			// 
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			resources.ApplyResources(this, "$this");
			this.BackgroundImage = null;
			this.Controls.Add(this.label1);
			this.Controls.Add(this.cmbDevices);
			this.Controls.Add(this.mnuTxtBox);
			this.Controls.Add(this.stBar);
			this.Font = null;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = null;
			this.Menu = this.mainMenu1;
			this.Name = "RemoteControlForm";
			this.Load += new System.EventHandler(this.RemoteControlForm_Load);
			this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.RemoteControlForm_KeyUp);
			((System.ComponentModel.ISupportInitialize)(this.stPan)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.stCon)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main() 
		{
			Application.Run(new RemoteControlForm());
		}
		#endregion
		
		private void RemoteControlForm_Load(object sender, System.EventArgs e)
		{
			// Built on load, when the form exists; its constructor starts the radio and reports
			// through Status, here already on the UI thread.
			ServBT = new ServiceBT(this);
		}
		
		private void mnuSC_Click(object sender, System.EventArgs e)
		{
			// Discovery blocks, so it runs off the UI thread and Status carries its messages back.
			// No second search starts while this one runs, from this menu or from Search.
			if (oThread != null && oThread.IsAlive) return;
			oThread = new Thread(new ThreadStart(ServBT.RechercheBluetooth));
			oThread.Start();
		}

		private void mnuSearch_Click(object sender, System.EventArgs e)
		{
			if (oThread != null && oThread.IsAlive) return;
			// Discovery runs on the UI thread and blocks it until it ends; it is skipped while the
			// worker search runs, and a null result leaves the previous list in place.
			BluetoothDeviceInfo[] peripheriques = ServBT.RecherchePeripheriques();
			if (peripheriques == null) return;
			// Each device shown by its name, with its address as the value that Connect reads.
			cmbDevices.DisplayMember = "DeviceName";
			cmbDevices.ValueMember = "DeviceAddress";
			cmbDevices.DataSource = peripheriques;
		}

		private void mnuConnect_Click(object sender, System.EventArgs e)
		{
			if(cmbDevices.SelectedValue != null)
			{
				try
				{
					// remove form control combo box
					this.Controls.Remove(cmbDevices);

					// green background success and focus
					this.BackColor = System.Drawing.Color.PaleGreen;
					this.Focus();
				}
				catch
				{
					// salmon pink failure!
					this.BackColor = System.Drawing.Color.Salmon;
				}
			}
		}

		private void mnuClose_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void RemoteControlForm_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			
		}

		#region "Fonctionnement appareil"
		public void Status(string message)
		{
			if (this.InvokeRequired)
			{
				// From a worker thread the call is posted to the UI thread, and EndInvoke waits
				// until the panel is set, so messages show in the order sent.
				IAsyncResult result = this.BeginInvoke(new InvokeStatus(this.Status), new object[] {message});
				this.EndInvoke(result);
				return;
			}
		    this.stPan.Text = message ;
		}
		
		private void Timer_Tick(object sender, System.EventArgs eArgs) 
		{ 
			// Nothing is sorted during a search, while the worker thread may be adding to the same
			// lists.
			if(sender.Equals(Clock) && !ServBT.getRechercheEnCours())
			{
				int nb=0;
				// A copy is walked because supprimerClient may remove the device from the list
				// being looped over, which an ArrayList enumerator rejects.
				ArrayList clone = (System.Collections.ArrayList)ServBT.getListeClient().Clone();
		        foreach(BluetoothDeviceInfo client  in clone)
				{
					client.Refresh();
					if(client.Connected)
					{
						// Connected devices leave the pending list and are counted; the rest go to
						// supprimerClient, which gives a newly added device one tick of grace.
						ServBT.supprimerClientEnCours(client);
						nb++;
					}
					else
					{
						ServBT.supprimerClient(client);
					}
				}
		        stCon.Text = "Connecté : " + nb;
			}
		} 
		#endregion
	}
}
