/*
 * Runs the Bluetooth side: it turns the radio on, discovers devices, connects those named as
 * Wiimotes and keeps two lists of them for the form's timer. listeClientBT holds every Wiimote a
 * search has set up; listeClientBTEnCours holds those added and not yet handled by a tick.
 * RechercheBluetooth sets rechercheEnCours while it runs, and supprimerClient does nothing then.
 * Messages go to the calling form's Status.
 */
using System;
using System.Collections.Generic;
using InTheHand.Net.Sockets;

namespace WiiKoonekt
{
    public class ServiceBT
    {
        private InTheHand.Net.Sockets.BluetoothDeviceInfo[] bdi;
        private InTheHand.Net.Sockets.BluetoothClient bc;
        private System.Collections.ArrayList listeClientBT;
        private System.Collections.ArrayList listeClientBTEnCours;
        private RemoteControlForm FormeAppelante;
        private bool rechercheEnCours;
        private bool btActif;
        
        public ServiceBT(RemoteControlForm r)
        {
            btActif = false ;
            rechercheEnCours = false;
            FormeAppelante = r ;
            DemarrerBluetooth();
        }

        public bool getRechercheEnCours()
        {
            return rechercheEnCours;
        }

        public System.Collections.ArrayList getListeClient()
		{
			return listeClientBT ;
		}
		
		public System.Collections.ArrayList getListeClientBTEnCours()
		{
			return listeClientBTEnCours ;
		}
		
		public void supprimerClientEnCours(InTheHand.Net.Sockets.BluetoothDeviceInfo client)
		{
			if(getListeClientBTEnCours().Contains(client))
			{
				getListeClientBTEnCours().Remove(client);
			}
		}

        public void supprimerClient(InTheHand.Net.Sockets.BluetoothDeviceInfo client)
        {
        	// Example: a Wiimote added by a search and not connected is only taken off the pending
        	// list on the first tick; if still not connected on the next tick, it is unpaired and
        	// dropped from listeClientBT, so a later search can add it again.
        	if (!getRechercheEnCours()) 
			{
				if (getListeClientBTEnCours().Contains(client)) 
				{
					getListeClientBTEnCours().Remove(client);	
				} 
				else 
				{
					InTheHand.Net.Bluetooth.BluetoothSecurity.RemoveDevice(client.DeviceAddress);
					getListeClient().Remove(client);
				}
			}
        }
        
        private void Status(string message)
		{
			FormeAppelante.Status(message);
		}

        #region "Action BlueTooth"

        private void DemarrerBluetooth() 
		{
			try 
			{		
				InTheHand.Net.Bluetooth.BluetoothRadio.PrimaryRadio.Mode = InTheHand.Net.Bluetooth.RadioMode.Connectable;
                bc = new InTheHand.Net.Sockets.BluetoothClient();
				Status("BlueTooth en marche");
				btActif = true ;
			} 
			catch(Exception ex)
			{
				Status("BlueTooth introuvable " + ex.Message);
				btActif = false ;
			}
			// The lists are made even when the radio fails, so getListeClient never returns null
			// to the timer.
			listeClientBT = new System.Collections.ArrayList();
			listeClientBTEnCours = new System.Collections.ArrayList();
		}
		
		public void RechercheBluetooth()
		{
			// Runs on the worker thread started by the form; with no radio it returns silently,
			// DemarrerBluetooth having reported the failure.
			if (!btActif) return ;
			
			this.rechercheEnCours = true ;
			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor ;
			Status("Recherche périphériques Bluetooth en cours ...");
			
			bdi=RecherchePeripheriques();
			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default ;
			
			// A search that failed has said so, and the timer runs again.
			if (bdi == null)
			{
				this.rechercheEnCours = false;
				return;
			}
			if (bdi.Length == 0) 
				Status("Aucun client BT trouvé");
			
			else 
			{
				for (int i=0; i< bdi.Length; i++) 
				{
					try 
					{
						// Each device is tried on its own, so one failure is reported and the rest
						// are still tried.
						ConnecterClientBT(bdi[i]);
					} 
					catch(Exception e) 
					{
						Status("Connexion impossible : "+ e.Message);
					}
				}
				// Counts Wiimotes kept from earlier searches too, not only this one.
				if(getListeClient().Count == 0) 
					Status("Aucune Wiimote trouvée");
			}
			this.rechercheEnCours = false;
		}

        // The devices in range, or null while Bluetooth isn't running or when the search fails,
        // the radio turned off for one.
        public InTheHand.Net.Sockets.BluetoothDeviceInfo[] RecherchePeripheriques()
        {
            if (!btActif) return null;
            try
            {
                return bc.DiscoverDevices(10,3);
            }
            catch(Exception ex)
            {
                Status("Recherche impossible : " + ex.Message);
                return null;
            }
        }

        private void ConnecterClientBT(InTheHand.Net.Sockets.BluetoothDeviceInfo clientBT)
		{
			clientBT.Refresh();
			// Only a device with this exact name that isn't already connected is handled; any
			// other just yields the closing message.
			if(clientBT.DeviceName=="Nintendo RVL-CNT-01" && !clientBT.Connected)
			{
				// A Wiimote with services already installed is unpaired first, before the HID
				// service is turned on.
				if(clientBT.InstalledServices.Length != 0 ) 
				{
					Status("Suppression Wiimote mémorisée");
					InTheHand.Net.Bluetooth.BluetoothSecurity.RemoveDevice(clientBT.DeviceAddress);
				}
				
				Status("Connexion Wiimote en cours ...");
				clientBT.SetServiceState(InTheHand.Net.Bluetooth.BluetoothService.HumanInterfaceDevice , true);
				// A device already in listeClientBT is neither added again nor put back on the
				// pending list.
				if(!listeClientBT.Contains(clientBT)) 
				{
					listeClientBT.Add(clientBT);
					listeClientBTEnCours.Add(clientBT);
				}
			    
			}
			Status("Fin connexion");
		}
        #endregion
    }
}
