// Example host: does the connection manager's part, creating the plug-in for a PCCardModem and driving it through its interfaces.
namespace Host
{
	using System;
	using System.Linq;

	using CyreZo;
	using ModemManager.GSM;
	using ModemManager.Phonebook;
	using ModemManager.SMS;

	/// <summary>
	/// Reads one command a line and prints what the plug-in gives back and every event it raises.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Printed for any first word not matched below, including an empty line, since splitting
		/// "" gives one empty word.
		/// </summary>
		private const string Commands = "commands: open | close | refresh | scan | select <name> | network | radio on|off | sim | pin <pin-or-puk> [new-pin] | lock on|off <pin> | changepin <old> <new> | smsc [<number> <class> [delivery]] | send <number> <text> | inbox | memory <name> | memsettings | save <index> <number> <name> | entries | bands | connect <apn> <dial-number> [user] [password] | disconnect";

		/// <summary>
		/// Joins the parts with single spaces. A lone string[] argument is taken as the parts array
		/// itself, so each of its items prints as a separate part.
		/// </summary>
		private static void print(params object[] parts)
		{
			Console.WriteLine(string.Join(" ", parts));
		}

		/// <summary>
		/// Each StateChangedDelegate event gets its own handler, which prints the event's name
		/// ahead of its type, code and message.
		/// </summary>
		private static StateChangedDelegate printer(string eventName)
		{
			return (type, code, message) => print(eventName, type, code, message);
		}

		public static void Main(string[] args)
		{
			// args[0] is required. With no arguments, indexing throws here, outside the try below,
			// and the program ends. The plug-in and this loop share this device object.
			PCCardModem device = new PCCardModem { Port = args[0] };
			TreoPlugin plugin = new TreoPlugin(device);
			// Records whether OpenDevice returned true, so that reaching the end of input closes
			// the device only in that case.
			bool open = false;

			// Handlers are attached before any command runs, so events raised while the device
			// opens are printed as well.
			plugin.DeviceInitialized += printer("DeviceInitialized");
			((IConnection)plugin).ConnectionStateChanged += printer("ConnectionStateChanged");
			((INetworkSelection)plugin).NetworkSelected += printer("NetworkSelected");
			((ISIM)plugin).SIMSecurityEventOccurred += printer("SIMSecurityEventOccurred");
			((ISwitchableNetwork)plugin).NetworkSwitched += printer("NetworkSwitched");
			((INetworkState)plugin).NetworkStateChanged += (type, code, message, state) => print("NetworkStateChanged", type, code, message, state);
			((INetworkState)plugin).TrafficOccurred += (type, sent, received) => print("TrafficOccurred", type, "sent", sent, "received", received);
			((IWirelessNetworkState)plugin).SignalStrengthChanged += (type, signal) => print("SignalStrengthChanged", type, signal);
			((ISMS)plugin).SMSArrived += (type, messages) => print("SMSArrived", type, string.Join("; ", messages.Select(m => m.PhoneNo + ": " + m.Message)));

			string line;
			// Runs until standard input ends, when ReadLine gives null. The close command leaves
			// Main directly instead.
			while ((line = Console.ReadLine()) != null)
			{
				// Only the ends are trimmed, so a doubled space yields an empty word. For example,
				// "pin  1234" gives w[1] = "" and w[2] = "1234".
				string[] w = line.Trim().Split(' ');
				// A missing word throws IndexOutOfRangeException and a bad number throws
				// FormatException. Both are caught below, so the loop goes on to the next line.
				try
				{
					switch (w[0])
					{
						case "open":
							// The assignment inside the call keeps OpenDevice's result for the
							// close at the end.
							print(open = plugin.OpenDevice());
							break;
						case "close":
							print(plugin.CloseDevice());
							// Returns at once, skipping the close after the loop.
							return;
						case "refresh":
							plugin.RefreshDeviceData();
							// After the refresh, prints the fields of the device object handed to
							// the plug-in's constructor.
							print("Name:", device.Name, "| DescriptiveName:", device.DescriptiveName, "| Manufacturer:", device.Manufacturer, "| Driver:", device.Driver, "| Firmware:", device.Firmware, "| IMEINo:", device.IMEINo);
							break;
						case "scan":
							// Each Network the scan returns is cast to Gen25Network. An element of
							// any other type throws InvalidCastException, which is printed as an
							// error.
							foreach (Gen25Network n in ((INetworkSelection)plugin).ScanForNetworks())
								print(n.Name, n.MCC + "/" + n.MNC, n.State);
							break;
						case "select":
							// Only the name is set, rebuilt from the remaining words. For example,
							// "select Big Net" gives "Big Net".
							print(((INetworkSelection)plugin).SelectNetwork(new Gen25Network { Name = string.Join(" ", w.Skip(1)) }));
							break;
						case "network":
							// A null Selected fails at selected.Name with NullReferenceException,
							// which is caught by the general handler.
							Gen25Network selected = (Gen25Network)((INetworkSelection)plugin).Selected;
							print(selected.Name, selected.MCC + "/" + selected.MNC, selected.SignalStrength, ((INetworkSelection)plugin).ModeOfSelection, ((INetworkState)plugin).ActiveState, ((ISwitchableNetwork)plugin).ActiveType);
							break;
						case "radio":
							((IRadio)plugin).Enabled = w[1] == "on";
							print(((IRadio)plugin).Enabled);
							break;
						case "sim":
							SIMStateTypes sim = ((ISIM)plugin).SIMStatus;
							// The string[] of "Flag=value" items becomes print's parts array, so
							// each SIMStateType prints as one space-separated item.
							print(Enum.GetValues(typeof(SIMStateType)).Cast<SIMStateType>().Select(s => s + "=" + sim.getStatus(s)).ToArray());
							break;
						case "pin":
							// The optional third word is the new PIN that goes with a PUK; it is
							// null when absent.
							print(((ISIM)plugin).EnterCredentials(w[1], w.Length > 2 ? w[2] : null));
							break;
						case "lock":
							// Any word other than "on" turns the lock off.
							print(((ISIM)plugin).EnableCredentials(w[1] == "on", w[2]));
							break;
						case "changepin":
							print(((ISIM)plugin).ChangeCredentials(w[1], w[2]));
							break;
						case "smsc":
							// The service centre number and class are changed only when both are
							// given. "smsc" alone just prints the current settings.
							if (w.Length > 2)
							{
								// SMSSettings is a struct, so the getter hands back a copy. The
								// edits take effect only through the assignment back to Settings.
								SMSSettings changed = ((ISMS)plugin).Settings;
								changed.ServiceCentreNo = w[1];
								// A class that is not a number throws FormatException before
								// anything is written back.
								changed.MessageClass = int.Parse(w[2]);
								changed.RequestSMSDelivery = w.Length > 3 && w[3] == "delivery";
								((ISMS)plugin).Settings = changed;
							}
							// Read again so that the printout shows the settings as the plug-in
							// now reports them.
							SMSSettings settings = ((ISMS)plugin).Settings;
							print("ServiceCentreNo:", settings.ServiceCentreNo, "| RequestSMSDelivery:", settings.RequestSMSDelivery, "| MessageClass:", settings.MessageClass, "| ValidityPeriod:", settings.ValidityPeriod);
							break;
						case "send":
							// The message text is every word after the number, rejoined with
							// single spaces.
							print(((ISMS)plugin).SendSMS(new SMSInfo(w[1], string.Join(" ", w.Skip(2)))));
							break;
						case "inbox":
							// A null result is treated as an empty list.
							foreach (SMSInfo message in ((ISMS)plugin).ReadAllSMS(SMSFlag.Unread) ?? new SMSInfo[0])
								print(message.PhoneNo + ":", message.Message);
							break;
						case "memory":
							print(((IPhonebook)plugin).SetActiveMemory(w[1]));
							break;
						case "memsettings":
							PhonebookMemory memory = ((IPhonebook)plugin).GetMemorySettings();
							print("used", memory.UsedLocations, "of", memory.TotalLocations);
							break;
						case "save":
							// For example, "save 3 +441234 Ann Lee" gives index 3, number
							// "+441234" and name "Ann Lee".
							print(((IPhonebook)plugin).SaveEntry(new PhonebookEntry(int.Parse(w[1]), w[2], string.Join(" ", w.Skip(3)))));
							break;
						case "entries":
							// A null collection is treated as empty.
							foreach (PhonebookEntry entry in ((IPhonebook)plugin).GetEntries() ?? new PhonebookCollection())
								print(entry.Index, entry.Number, entry.Name);
							break;
						case "bands":
							foreach (Band band in ((IBandSelection)plugin).SupportedBands)
								print(band.ID, band.Name, band.Active ? "active" : "");
							break;
						case "connect":
							// The first word serves as both the profile name and the APN.
							Gen25NetworkProfile profile = new Gen25NetworkProfile { Name = w[1] };
							profile.NetworkInformation.APN = w[1];
							profile.DialupInformation.PhoneNumber = w[2];
							// A missing user or password is sent as "".
							profile.UserCredentials.UserName = w.Length > 3 ? w[3] : "";
							profile.UserCredentials.Password = w.Length > 4 ? w[4] : "";
							// Arguments are evaluated left to right, so ConnectInfo is read only
							// after Connect has returned.
							print(((IConnection)plugin).Connect(profile), "IP address:", ((IConnection)plugin).ConnectInfo.IPAddress);
							break;
						case "disconnect":
							print(((IConnection)plugin).Disconnect(), "IP address:", ((IConnection)plugin).ConnectInfo.IPAddress);
							break;
						default:
							print(Commands);
							break;
					}
				}
				catch (ZMException err)
				{
					// Must come before the general catch; ZMException adds its code to the printed
					// error.
					print("error", err.Code, err.Message);
				}
				catch (Exception err)
				{
					print("error", err.Message);
				}
			}

			// Reached at end of input. Closes the device only if the last open succeeded.
			if (open)
				plugin.CloseDevice();
		}
	}
}
