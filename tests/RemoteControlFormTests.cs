using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Xunit;

// BLUETOOTH_DEVICES holds one value for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WiiKoonekt.Tests
{
	// The window opened as Main opens it, over a devices file of its own. The radio remembers
	// addresses across tests, so each test uses addresses of its own.
	public class RemoteControlFormTests : IDisposable
	{
		private readonly string devices = Path.GetTempFileName();
		private RemoteControlForm form;

		// Without lines there is no radio.
		private void Open(params string[] lines)
		{
			File.WriteAllLines(devices, lines ?? new string[0]);
			Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", lines == null ? null : devices);
			form = new RemoteControlForm();
			// The tests tick the clock themselves.
			Field<System.Windows.Forms.Timer>("Clock").Enabled = false;
			form.Show();
		}

		private T Field<T>(string name)
		{
			return (T)typeof(RemoteControlForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private string Status
		{
			get { return Field<StatusBarPanel>("stPan").Text; }
		}

		private ServiceBT ServBT
		{
			get { return Field<ServiceBT>("ServBT"); }
		}

		private void Click(string menu)
		{
			Field<MenuItem>(menu).PerformClick();
		}

		// The search runs on a thread of its own and writes its status through the window.
		private void SearchAndConnect()
		{
			Field<StatusBarPanel>("stPan").Text = "";
			Click("mnuSC");
			for (int i = 0; i < 500 && (Status == "" || ServBT.getRechercheEnCours()); i++)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		private void Tick()
		{
			typeof(RemoteControlForm).GetMethod("Timer_Tick", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(form, new object[] { Field<System.Windows.Forms.Timer>("Clock"), EventArgs.Empty });
		}

		public void Dispose()
		{
			form.Dispose();
			File.Delete(devices);
		}

		[Fact]
		public void LoadingStartsBluetoothOrSaysThereIsNoRadio()
		{
			Open("10;Casque");
			Assert.Equal("BlueTooth en marche", Status);
			form.Dispose();

			Open(null);
			Assert.StartsWith("BlueTooth introuvable ", Status);
		}

		[Fact]
		public void SearchAndConnectKeepsOnlyWiimotesAndEnablesTheirHid()
		{
			Open("11;Nintendo RVL-CNT-01", "12;Casque");
			SearchAndConnect();
			BluetoothDeviceInfo wiimote = (BluetoothDeviceInfo)Assert.Single(ServBT.getListeClient());
			Assert.Equal("11", wiimote.DeviceAddress);
			Assert.Contains(BluetoothService.HumanInterfaceDevice, wiimote.InstalledServices);
			Assert.Equal("Fin connexion", Status);

			SearchAndConnect();
			Assert.Single(ServBT.getListeClient());
			Assert.Single(ServBT.getListeClientBTEnCours());
		}

		[Fact]
		public void SearchAndConnectForgetsARememberedWiimoteSoItConnects()
		{
			Open("21;Nintendo RVL-CNT-01;paired");
			SearchAndConnect();
			Tick();
			Assert.Equal("Connecté : 1", Field<StatusBarPanel>("stCon").Text);
		}

		[Fact]
		public void SearchAndConnectSaysWhenNothingOrNoWiimoteIsFound()
		{
			Open();
			SearchAndConnect();
			Assert.Equal("Aucun client BT trouvé", Status);

			File.WriteAllLines(devices, new[] { "31;Casque" });
			SearchAndConnect();
			Assert.Equal("Aucune Wiimote trouvée", Status);

			// The radio turned off: the search says so and lets the clock run again.
			File.Delete(devices);
			SearchAndConnect();
			Assert.StartsWith("Recherche impossible : ", Status);
			Assert.False(ServBT.getRechercheEnCours());
		}

		[Fact]
		public void SearchAndConnectStartsNoSecondSearchWhileOneRuns()
		{
			Open("23;Nintendo RVL-CNT-01", "24;Casque");
			// The window redraws the status bar for each status while the search waits for it: at
			// this one, the search has found its devices and still runs.
			Field<StatusBar>("stBar").Invalidated += delegate
			{
				if (Status != "Connexion Wiimote en cours ...") return;
				File.WriteAllLines(devices, new[] { "23;Nintendo RVL-CNT-01", "25;Nintendo RVL-CNT-01" });
				Click("mnuSC");
			};
			SearchAndConnect();
			for (int i = 0; i < 50; i++)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			Assert.Single(ServBT.getListeClient());
		}

		[Fact]
		public void TickCountsConnectedWiimotesAndDropsTheGoneOnes()
		{
			Open("41;Nintendo RVL-CNT-01", "42;Nintendo RVL-CNT-01");
			SearchAndConnect();
			ArrayList clients = ServBT.getListeClient();
			BluetoothDeviceInfo pending = (BluetoothDeviceInfo)clients[1];
			File.WriteAllLines(devices, new[] { "41;Nintendo RVL-CNT-01" });

			// 42 never connected: its first tick only takes it off the pending list.
			Tick();
			Assert.Equal("Connecté : 1", Field<StatusBarPanel>("stCon").Text);
			Assert.Equal(2, clients.Count);
			Assert.Empty(ServBT.getListeClientBTEnCours());

			Tick();
			Assert.Equal("41", ((BluetoothDeviceInfo)Assert.Single(clients)).DeviceAddress);
			Assert.Empty(pending.InstalledServices);

			File.WriteAllLines(devices, new string[0]);
			Tick();
			Assert.Equal("Connecté : 0", Field<StatusBarPanel>("stCon").Text);
			Assert.Empty(clients);
		}

		[Fact]
		public void SearchListsTheDevicesAndConnectTurnsTheWindowGreen()
		{
			Open("51;Nintendo RVL-CNT-01", "52;Casque");
			ComboBox cmbDevices = Field<ComboBox>("cmbDevices");
			Color before = form.BackColor;
			Click("mnuConnect");
			Assert.Contains(cmbDevices, form.Controls.Cast<Control>());
			Assert.Equal(before, form.BackColor);

			Click("mnuSearch");
			Assert.Equal(new[] { "Nintendo RVL-CNT-01", "Casque" }, cmbDevices.Items.Cast<object>().Select(cmbDevices.GetItemText));
			Click("mnuConnect");
			Assert.DoesNotContain(cmbDevices, form.Controls.Cast<Control>());
			Assert.Equal(Color.PaleGreen, form.BackColor);

			File.Delete(devices);
			Click("mnuSearch");
			Assert.StartsWith("Recherche impossible : ", Status);
			form.Dispose();

			// Without a radio, Search does nothing.
			Open(null);
			Click("mnuSearch");
			Assert.Empty(Field<ComboBox>("cmbDevices").Items);
		}

		[Fact]
		public void CloseClosesTheWindow()
		{
			Open();
			Click("mnuClose");
			Assert.True(form.IsDisposed);
		}
	}
}
