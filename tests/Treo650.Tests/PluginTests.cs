/*
 * Tests the Treo plug-in end to end against a phone reached through a Rig, asserting on the AT
 * commands the phone recorded, the phone's own state and the events the plug-in raised. Each test
 * class gets one Rig through xUnit's class fixture, so tests in a class share one opened plug-in
 * and phone and must leave it usable for each other. Separate classes have separate rigs and may
 * run in parallel. SimPinTests uses a LockedRig whose SIM asks for a PIN at start, and
 * DeviceLifecycleTests builds its own rigs because closing the device or using up PIN tries would
 * spoil a shared one.
 */
using System;
using System.Linq;
using CyreZo;
using ModemManager.GSM;
using ModemManager.Phonebook;
using ModemManager.SMS;
using Xunit;

namespace Treo650.Tests
{
	/// <summary>
	/// Jobs that share one opened plug-in without disturbing each other.
	/// </summary>
	public class DeviceTests : IClassFixture<Rig>
	{
		/// <summary>
		/// Created once by xUnit for the class and handed to the constructor, so every test here
		/// sees the state earlier tests left.
		/// </summary>
		private readonly Rig rig;

		public DeviceTests(Rig rig)
		{
			this.rig = rig;
		}

		[Fact]
		public void OpenConfiguresSearchesAndRegisters()
		{
			Assert.True(rig.Opened);
			string[] events = rig.Events;
			// IndexOf returns -1 for a missing event, so if a later code is missing, the > checks
			// below fail instead of passing silently.
			Assert.True(Array.IndexOf(events, "DeviceInitialized 10006") >= 0);
			Assert.True(Array.IndexOf(events, "DeviceInitialized 10007") > Array.IndexOf(events, "DeviceInitialized 10006"));
			Assert.True(Array.IndexOf(events, "DeviceInitialized 10004") > Array.IndexOf(events, "DeviceInitialized 10007"));
			// Contains checks only that each command was sent at some point, not the order in
			// which they were sent.
			foreach (string command in new[] { "AT+CMEE=1", "AT+CPBS=\"SM\"", "AT+CREG=1", "AT+CGREG=1", "AT+CGATT=1" })
				Assert.Contains(command, rig.Phone.Commands);
		}

		[Fact]
		public void MonitoringReportsNetworkSignalAndNewMessages()
		{
			// Monitoring runs in the background, so each WaitFor polls the event list for up to 60
			// seconds instead of asserting at once.
			Assert.True(rig.WaitFor("NetworkSwitched 10803"));
			Assert.True(rig.WaitFor("NetworkStateChanged 10602 Available"));
			Assert.True(rig.WaitFor("SignalStrengthChanged High"));
			Assert.Equal(rig.Phone.Current.Name, ((Gen25Network)rig.Plugin.Selected).Name);

			// Sending to the phone's own number makes the message come back in, which is what
			// raises SMSArrived below.
			Assert.True(rig.Plugin.SendSMS(new SMSInfo(Phone.Phone.OwnNumber, "Hello")) > 0);
			Assert.True(rig.WaitFor("SMSArrived " + Phone.Phone.OwnNumber + ": Hello"));
		}

		[Fact]
		public void RefreshFillsTheDeviceFromThePhone()
		{
			rig.Plugin.RefreshDeviceData();
			Assert.Equal("Sony Ericsson", rig.Device.Manufacturer);
			Assert.Equal("W800i", rig.Device.Driver);
			Assert.Equal("R1BD001", rig.Device.Firmware);
			Assert.Equal("351234567890123", rig.Device.IMEINo);
			Assert.Equal("Sony Ericsson", rig.Device.Name);
		}

		[Fact]
		public void ScanListsOperatorsWithCodesAndStates()
		{
			// Each network is flattened to "name MCC/MNC state" so the whole scan, including its
			// order, is checked in one assertion.
			string[] found = rig.Plugin.ScanForNetworks().Cast<Gen25Network>()
				.Select(n => n.Name + " " + n.MCC + "/" + n.MNC + " " + n.State).ToArray();
			Assert.Equal(new[] { "Vodafone UK 234/15 Available", "O2 - UK 234/10 Available", "Orange 234/33 Forbidden" }, found);
		}

		[Fact]
		public void SelectMovesToAnAvailableNetworkAndRefusesAForbiddenOne()
		{
			// Only the name is set on the requested network, so the plug-in must find it by name.
			Assert.True(rig.Plugin.SelectNetwork(new Gen25Network { Name = "O2 - UK" }));
			Assert.Equal("O2 - UK", ((Gen25Network)rig.Plugin.Selected).Name);
			Assert.Equal(NetworkSelectionMode.Manual, rig.Plugin.ModeOfSelection);
			Assert.Equal("O2 - UK", rig.Phone.Current.Name);

			// The refusal must leave the phone on the network chosen before.
			Assert.False(rig.Plugin.SelectNetwork(new Gen25Network { Name = "Orange" }));
			Assert.Equal("O2 - UK", rig.Phone.Current.Name);
		}

		[Fact]
		public void SupportedBandsMarkThePhonesBandActive()
		{
			BandsCollection bands = rig.Plugin.SupportedBands;
			Assert.Equal(5, bands.Count);
			// Exactly one of the five bands may be active.
			Assert.Equal(new[] { "DCS" }, bands.Where(b => b.Active).Select(b => b.Name));
		}

		[Fact]
		public void PhonebookSavesListsAndSwitchesMemory()
		{
			Assert.True(rig.Plugin.SaveEntry(new PhonebookEntry(3, "+447700900111", "Alice")));
			Assert.True(rig.Plugin.SaveEntry(new PhonebookEntry(4, "07700900222", "Bob")));
			// Index 251 is past the 250 locations reported below, so this save fails and adds
			// nothing.
			Assert.False(rig.Plugin.SaveEntry(new PhonebookEntry(251, "07700900333", "Carol")));
			PhonebookMemory memory = rig.Plugin.GetMemorySettings();
			// The count of 2 holds only if no other test in this class saves phonebook entries on
			// the shared phone.
			Assert.Equal(2, memory.UsedLocations);
			Assert.Equal(250, memory.TotalLocations);
			Assert.Equal(new[] { "3 +447700900111 Alice", "4 07700900222 Bob" }, rig.Plugin.GetEntries().Select(e => e.Index + " " + e.Number + " " + e.Name));
			// A number without a leading + is stored with type 129.
			Assert.Equal("\"07700900222\",129,\"Bob\"", rig.Phone.Phonebooks["SM"].Entries[4]);

			Assert.True(rig.Plugin.SetActiveMemory("ME"));
			// The unknown memory is refused and the phone stays on ME, so the test switches back
			// to SM for later tests on the shared rig.
			Assert.False(rig.Plugin.SetActiveMemory("XX"));
			Assert.Equal("ME", rig.Phone.Memory);
			Assert.True(rig.Plugin.SetActiveMemory("SM"));
		}

		[Fact]
		public void SmsSettingsAreReadAndWritten()
		{
			Assert.Equal(rig.Phone.ServiceCentre, rig.Plugin.Settings.ServiceCentreNo);
			// Setting MessageClass 1 with every other field left at its default must give the
			// text-mode values "49,0,0,241" on the phone.
			rig.Plugin.Settings = new SMSSettings { ServiceCentreNo = "+447700900999", MessageClass = 1 };
			Assert.Equal("+447700900999", rig.Phone.ServiceCentre);
			Assert.Equal("49,0,0,241", rig.Phone.TextModeSettings);
			Assert.Equal("+447700900999", rig.Plugin.Settings.ServiceCentreNo);
		}

		/// <summary>
		/// The first value depends on the delivery request, the second is the validity period, and
		/// the last depends on the message class.
		/// </summary>
		[Theory]
		[InlineData(true, 0, "17,167,0,240")]
		[InlineData(false, 3, "49,167,0,243")]
		[InlineData(true, 7, "17,167,0,242")]
		public void DeliveryRequestAndClassGiveFirstOctetAndCodingScheme(bool delivery, int messageClass, string expected)
		{
			rig.Plugin.Settings = new SMSSettings { ServiceCentreNo = "+447785016005", RequestSMSDelivery = delivery, MessageClass = messageClass, ValidityPeriod = 167 };
			Assert.Equal(expected, rig.Phone.TextModeSettings);
		}

		[Fact]
		public void SendGivesReferenceAndTypeOfNumber()
		{
			Assert.True(rig.Plugin.SendSMS(new SMSInfo("+447700900555", "Hi")) > 0);
			Assert.True(rig.Plugin.SendSMS(new SMSInfo("07700900555", "Hi")) > 0);
			// A number that starts with + is sent with type 145, and any other number with type
			// 129.
			Assert.Contains("AT+CMGS=\"+447700900555\",145", rig.Phone.Commands);
			Assert.Contains("AT+CMGS=\"07700900555\",129", rig.Phone.Commands);
		}

		[Fact]
		public void PinLockAndChangeNeedTheRightPin()
		{
			Assert.True(rig.Plugin.EnableCredentials(true, "1234"));
			Assert.True(rig.Phone.PinLock);
			// The wrong old PIN must be refused without changing the stored PIN.
			Assert.False(rig.Plugin.ChangeCredentials("0000", "1111"));
			Assert.True(rig.Plugin.ChangeCredentials("1234", "4321"));
			Assert.Equal("4321", rig.Phone.Pin);
			// After the change, only the new PIN can turn the lock off; the old one leaves it on.
			Assert.False(rig.Plugin.EnableCredentials(false, "1234"));
			Assert.True(rig.Phone.PinLock);
			Assert.True(rig.Plugin.EnableCredentials(false, "4321"));
			Assert.False(rig.Phone.PinLock);
		}

		[Fact]
		public void ConnectWithoutAGprsProfileFailsAndLeavesTheDeviceReady()
		{
			// A plain Profile fails with code 10203, and the memory switch afterwards shows that
			// the device still answers.
			ConnectionException err = Assert.Throws<ConnectionException>(() => rig.Plugin.Connect(new Profile { Name = "other" }));
			Assert.Equal(10203, err.Code);
			Assert.True(rig.Plugin.SetActiveMemory("SM"));
		}
	}

	public class InboxTests : IClassFixture<Rig>
	{
		private readonly Rig rig;

		public InboxTests(Rig rig)
		{
			this.rig = rig;
		}

		[Fact]
		public void ReadAllGivesUnreadMessagesOnce()
		{
			// The test runs in its own class so that no other test's messages are in the inbox.
			Assert.True(rig.Plugin.SendSMS(new SMSInfo(Phone.Phone.OwnNumber, "Inbox")) > 0);
			SMSInfo message = Assert.Single(rig.Plugin.ReadAllSMS(SMSFlag.Unread));
			Assert.Equal(Phone.Phone.OwnNumber, message.PhoneNo);
			Assert.Equal("Inbox", message.Message);
			// Reading the unread messages once leaves none unread for the second read.
			Assert.Empty(rig.Plugin.ReadAllSMS(SMSFlag.Unread));
		}
	}

	public class RadioTests : IClassFixture<Rig>
	{
		private readonly Rig rig;

		public RadioTests(Rig rig)
		{
			this.rig = rig;
		}

		[Fact]
		public void RadioOffLosesTheNetworkAndOnFindsItAgain()
		{
			// Waiting for Available first lets the later change to Unavailable be seen as a
			// change.
			Assert.True(rig.WaitFor("NetworkStateChanged 10602 Available"));
			rig.Plugin.Enabled = false;
			Assert.False(rig.Phone.Power);
			Assert.True(rig.WaitFor("NetworkStateChanged 10603 Unavailable"));
			System.Threading.Thread.Sleep(8000); // the monitoring loop (up to about 6 s a round) must see the radio off to look for the network again

			// Clearing the events makes the next wait match only a fresh Available event, not the
			// one raised before the radio went off.
			rig.Clear();
			rig.Plugin.Enabled = true;
			Assert.True(rig.Phone.Power);
			Assert.True(rig.WaitFor("NetworkStateChanged 10602 Available"));
		}
	}

	public class ConnectionTests : IClassFixture<Rig>
	{
		private readonly Rig rig;

		public ConnectionTests(Rig rig)
		{
			this.rig = rig;
		}

		[Fact]
		public void ConnectAndDisconnectReportStateTrafficAndReopenTheDevice()
		{
			Gen25NetworkProfile profile = new Gen25NetworkProfile { Name = "internet" };
			profile.NetworkInformation.APN = "internet";
			profile.DialupInformation.PhoneNumber = "*99***1#";
			Assert.True(rig.Plugin.Connect(profile));
			// The PDP context is set with context 1, type IP and the profile's APN.
			Assert.Equal("1,\"IP\",\"internet\",\"\",0,0", rig.Phone.PdpContext);
			// The event with code 10202 must come after the one with code 10207.
			Assert.True(Array.IndexOf(rig.Events, "ConnectionStateChanged 10202") > Array.IndexOf(rig.Events, "ConnectionStateChanged 10207"));
			Assert.Equal("127.0.0.1", rig.Plugin.ConnectInfo.IPAddress);
			Assert.True(rig.WaitFor("TrafficOccurred", 10));

			Assert.True(rig.Plugin.Disconnect());
			Assert.Contains("ConnectionStateChanged 10204", rig.Events);
			Assert.Equal("", rig.Plugin.ConnectInfo.IPAddress);
			// A phonebook command working after disconnect shows the device was opened again.
			Assert.True(rig.Plugin.SetActiveMemory("SM"));
		}
	}

	public class SimPinTests : IClassFixture<LockedRig>
	{
		/// <summary>
		/// Typed as Rig, since LockedRig differs only in the PIN its SIM asks for.
		/// </summary>
		private readonly Rig rig;

		public SimPinTests(LockedRig rig)
		{
			this.rig = rig;
		}

		[Fact]
		public void LockedOpenAsksForCredentialsAndSkipsRegistration()
		{
			Assert.True(rig.Opened);
			Assert.Contains("SIMSecurityEventOccurred 50204", rig.Events);
			Assert.DoesNotContain("DeviceInitialized 10007", rig.Events);
			// Registration commands must not be sent while the PIN is pending.
			Assert.DoesNotContain("AT+CREG=1", rig.Phone.Commands);
		}

		[Fact]
		public void WrongPinIsRefusedAndTheRightOneBringsTheNetwork()
		{
			// The second argument is null because only a PUK entry needs a new PIN.
			Assert.False(rig.Plugin.EnterCredentials("0000", null));
			Assert.True(rig.Phone.PinPending);
			Assert.True(rig.Plugin.EnterCredentials("4444", null));
			Assert.False(rig.Phone.PinPending);
			Assert.True(rig.WaitFor("NetworkStateChanged 10602 Available"));
		}
	}

	public class DeviceLifecycleTests
	{
		[Fact]
		public void CloseDetachesGprsAndClosesThePort()
		{
			// Each test builds its own rig, because closing the device or blocking the SIM would
			// break a shared one.
			Rig rig = new Rig();
			Assert.True(rig.Plugin.CloseDevice());
			// Detaching from GPRS must be the last command sent before the port closes.
			Assert.Equal("AT+CGATT=0", rig.Phone.Commands.Last());
			// Closing the port happens asynchronously on the phone side, so the test polls for up
			// to 10 seconds.
			Assert.True(rig.WaitFor(() => !rig.Phone.ClientConnected, 10));
		}

		[Fact]
		public void ThreeWrongPinsNeedThePukOnTheNextOpen()
		{
			Rig rig = new LockedRig();
			for (int i = 0; i < 3; i++)
				Assert.False(rig.Plugin.EnterCredentials("0000", null));
			Assert.True(rig.Plugin.CloseDevice());

			// Open builds a new plug-in on the same phone and device, so the blocked PIN carries
			// over to the new session.
			rig.Open();
			Assert.Contains("SIMSecurityEventOccurred 50204", rig.Events);
			Assert.True(rig.Plugin.SIMStatus.getStatus(SIMStateType.PUK));
			// The PUK is entered together with a new PIN, which the phone then keeps as its PIN.
			Assert.True(rig.Plugin.EnterCredentials(Phone.Phone.Puk, "5555"));
			Assert.Equal("5555", rig.Phone.Pin);
			Assert.False(rig.Plugin.SIMStatus.getStatus(SIMStateType.PUK));
			Assert.False(rig.Phone.PukPending);
		}
	}
}
