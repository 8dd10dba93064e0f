// Replacement for the ModemManager library: the AT command exchange with the phone, over TCP to host:port.
namespace ModemManager.ATBasedModem
{
	using System;
	using System.Collections.Generic;
	using System.Net.Sockets;
	using System.Text;
	using System.Text.RegularExpressions;

	using CyreZo;
	using ModemManager.Phonebook;
	using ModemManager.SMS;

	/// <summary>
	/// A modem driven by AT commands.
	/// </summary>
	public class ATBasedModem : IDisposable
	{
		#region Private Members

		/// <summary>
		/// Time allowed for an answer, in milliseconds.
		/// </summary>
		private const int answerTimeout = 5000;

		/// <summary>
		/// Connection to the phone.
		/// </summary>
		private TcpClient client;

		/// <summary>
		/// Text received and not yet read as lines.
		/// </summary>
		private readonly StringBuilder received = new StringBuilder();

		/// <summary>
		/// Sends text to the phone, dropping what was left of earlier answers.
		/// </summary>
		private void send(string text)
		{
			received.Clear();
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			client.GetStream().Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Reads the answer's non-empty lines up to a final result code, the "> " prompt when asked for, or the timeout.
		/// </summary>
		private List<string> readAnswer(int timeout, bool prompt)
		{
			List<string> lines = new List<string>();
			DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
			byte[] buffer = new byte[1024];

			while (true)
			{
				string text = received.ToString();
				int end = text.IndexOf('\n');
				if (end >= 0)
				{
					received.Remove(0, end + 1);
					string line = text.Substring(0, end).Trim();
					if (line.Length > 0)
					{
						lines.Add(line);
						if (line == "OK" || line == "ERROR" || line.StartsWith("+CME ERROR:") || line.StartsWith("+CMS ERROR:"))
							return lines;
					}
					continue;
				}
				if (prompt && text.TrimStart().StartsWith(">"))
					return lines;

				int left = (int)(deadline - DateTime.Now).TotalMilliseconds;
				if (left <= 0 || !client.Client.Poll(left * 1000, SelectMode.SelectRead))
					return lines;
				int count = client.GetStream().Read(buffer, 0, buffer.Length);
				if (count == 0)
					return lines;
				received.Append(Encoding.ASCII.GetString(buffer, 0, count));
			}
		}

		/// <summary>
		/// Sends a command and gives its answer's lines.
		/// </summary>
		private List<string> exchange(string command, int timeout)
		{
			send(command + "\r");
			return readAnswer(timeout, false);
		}

		/// <summary>
		/// Checks that the answer ends in OK and gives its information lines.
		/// </summary>
		/// <exception cref="Exception">With the modem's error text.</exception>
		private static List<string> information(string command, List<string> lines)
		{
			string final = lines.Count > 0 ? lines[lines.Count - 1] : "no answer";
			if (final != "OK")
				throw new Exception(command + ": " + final);
			lines.RemoveAt(lines.Count - 1);
			return lines;
		}

		/// <summary>
		/// Sends a command and gives its information lines.
		/// </summary>
		/// <exception cref="Exception">With the modem's error text.</exception>
		private List<string> command(string command)
		{
			return information(command, exchange(command, answerTimeout));
		}

		/// <summary>
		/// Sends a command and gives the text after "prefix: " in its answer.
		/// </summary>
		/// <exception cref="Exception">With the modem's error text.</exception>
		private string value(string command, string prefix)
		{
			foreach (string line in this.command(command))
			{
				if (line.StartsWith(prefix + ": "))
					return line.Substring(prefix.Length + 2);
			}
			throw new Exception(command + ": no " + prefix);
		}

		/// <summary>
		/// Reads a registration state from +CREG or +CGREG.
		/// </summary>
		private Gen3Network registration(string command, string prefix)
		{
			string stat = value(command, prefix).Split(',')[1];
			Gen3Network network = new Gen3Network();
			network.State = stat == "1" || stat == "5" ? NetworkStateType.Available : stat == "3" ? NetworkStateType.Forbidden : stat == "4" ? NetworkStateType.Unknown : NetworkStateType.Unavailable;
			return network;
		}

		#endregion

		#region Port

		/// <summary>
		/// Opens the port \\.\host:port.
		/// </summary>
		public void Open(string name)
		{
			string[] hostPort = name.Replace(@"\\.\", "").Split(':');
			client = new TcpClient(hostPort[0], int.Parse(hostPort[1]));
		}

		/// <summary>
		/// Closes the port; it may be opened again.
		/// </summary>
		public void Close()
		{
			if (client != null)
				client.Close();
			client = null;
		}

		/// <summary>
		/// Closes the port.
		/// </summary>
		public void Dispose()
		{
			Close();
		}

		/// <summary>
		/// Sends a command and gives its whole answer, final result code included.
		/// </summary>
		public string Write(string command, int timeout)
		{
			return string.Join("\r\n", exchange(command, timeout));
		}

		/// <summary>
		/// Sends a command and gives the first line of its answer.
		/// </summary>
		public string Write(string command)
		{
			List<string> lines = exchange(command, answerTimeout);
			return lines.Count > 0 ? lines[0] : "";
		}

		#endregion

		#region Device

		public bool Power
		{
			get { return value("AT+CFUN?", "+CFUN").StartsWith("1"); }
			set { command("AT+CFUN=" + (value ? 1 : 0)); }
		}

		public bool ExtendedError
		{
			set { command("AT+CMEE=" + (value ? 1 : 0)); }
		}

		public string ManufacturerID
		{
			get { return command("AT+CGMI")[0]; }
		}

		public string ModelID
		{
			get { return command("AT+CGMM")[0]; }
		}

		public string RevisionNumber
		{
			get { return command("AT+CGMR")[0]; }
		}

		public string SerialNumber
		{
			get { return command("AT+CGSN")[0]; }
		}

		#endregion

		#region SIM

		/// <summary>
		/// The SIM's subscriber number, "" when the SIM does not answer.
		/// </summary>
		public string IMSI
		{
			get
			{
				try
				{
					return command("AT+CIMI")[0];
				}
				catch (Exception)
				{
					return "";
				}
			}
		}

		/// <summary>
		/// Get: the SIM's state (SIMStateTypes). Set: enters the PIN, or the PUK and a new PIN, and gives the answer text.
		/// </summary>
		public object Pin(ATCommandType type, string pinOrPuk, string newPin)
		{
			if (type == ATCommandType.Set)
				return Write("AT+CPIN=\"" + pinOrPuk + "\"" + (newPin == null ? "" : ",\"" + newPin + "\""), answerTimeout);

			string state = value("AT+CPIN?", "+CPIN");
			SIMStateTypes simState = new SIMStateTypes();
			simState.setStatus(SIMStateType.Inserted, true);
			simState.setStatus(SIMStateType.PIN, state == "SIM PIN");
			simState.setStatus(SIMStateType.PUK, state == "SIM PUK");
			return simState;
		}

		public void SetSIMLock(string pin, bool enabled)
		{
			command("AT+CLCK=\"SC\"," + (enabled ? 1 : 0) + ",\"" + pin + "\"");
		}

		public void ChangePIN(string oldPin, string newPin)
		{
			command("AT+CPWD=\"SC\",\"" + oldPin + "\",\"" + newPin + "\"");
		}

		#endregion

		#region Network

		/// <summary>
		/// Set: turns registration reports on or off. Get: the network with its registration state.
		/// </summary>
		public object NetworkRegStatus(ATCommandType type, bool on)
		{
			if (type == ATCommandType.Get)
				return registration("AT+CREG?", "+CREG");
			command("AT+CREG=" + (on ? 1 : 0));
			return null;
		}

		/// <summary>
		/// Set: turns GPRS registration reports on or off. Get: the network with its GPRS registration state.
		/// </summary>
		public object GPRSRegStatus(ATCommandType type, bool on)
		{
			if (type == ATCommandType.Get)
				return registration("AT+CGREG?", "+CGREG");
			command("AT+CGREG=" + (on ? 1 : 0));
			return null;
		}

		/// <summary>
		/// Attaches to or detaches from GPRS.
		/// </summary>
		public void AttachGPRS(ATCommandType type, bool attach)
		{
			command("AT+CGATT=" + (attach ? 1 : 0));
		}

		/// <summary>
		/// The operator registered to, its name "" when none.
		/// </summary>
		public object NetworkOperator(ATCommandType type, string name)
		{
			string[] parts = value("AT+COPS?", "+COPS").Split(new char[] { ',' }, 3);
			Gen3Network network = new Gen3Network();
			network.Name = parts.Length > 2 ? parts[2].Trim('"') : "";
			return network;
		}

		public SignalStrengthType Rssi
		{
			get
			{
				int rssi = int.Parse(value("AT+CSQ", "+CSQ").Split(',')[0]);
				return rssi == 0 || rssi == 99 ? SignalStrengthType.None : rssi < 10 ? SignalStrengthType.Low : rssi < 20 ? SignalStrengthType.Medium : SignalStrengthType.High;
			}
		}

		/// <summary>
		/// Sets the first PDP context and gives the answer text.
		/// </summary>
		public object PDPContext(ATCommandType type, string apn, bool dataCompression, bool headerCompression)
		{
			return Write("AT+CGDCONT=1,\"IP\",\"" + apn + "\",\"\"," + (dataCompression ? 1 : 0) + "," + (headerCompression ? 1 : 0), answerTimeout);
		}

		#endregion

		#region Phonebook

		public bool SetPreferredPhonebook(string memory)
		{
			try
			{
				command("AT+CPBS=\"" + memory + "\"");
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Reads the used and total places of the current phonebook.
		/// </summary>
		public void GetPreferredPhonebook(string memory, ref int used, ref int total)
		{
			string[] parts = value("AT+CPBS?", "+CPBS").Split(',');
			used = int.Parse(parts[1]);
			total = int.Parse(parts[2]);
		}

		public PhonebookCollection ReadEntries(int total)
		{
			PhonebookCollection entries = new PhonebookCollection();
			foreach (string line in command("AT+CPBR=1," + total))
			{
				Match entry = Regex.Match(line, "^\\+CPBR: (\\d+),\"([^\"]*)\",\\d+,\"([^\"]*)\"");
				if (entry.Success)
					entries.Add(new PhonebookEntry(int.Parse(entry.Groups[1].Value), entry.Groups[2].Value, entry.Groups[3].Value));
			}
			return entries;
		}

		public void WriteEntry(PhonebookEntry entry)
		{
			command("AT+CPBW=" + entry.Index + ",\"" + entry.Number + "\"," + (entry.Number.StartsWith("+") ? 145 : 129) + ",\"" + entry.Name + "\"");
		}

		#endregion

		#region SMS

		/// <summary>
		/// Gets the service centre's number, or the answer itself when it holds none; sets the number.
		/// </summary>
		public string ServiceCentreNo
		{
			get
			{
				string answer = Write("AT+CSCA?", answerTimeout);
				Match number = Regex.Match(answer, "\\+CSCA: \"([^\"]*)\"");
				return number.Success ? number.Groups[1].Value : answer;
			}
			set
			{
				command("AT+CSCA=\"" + value + "\"");
			}
		}

		public void SetSMSTextModeSettings(int firstOctet, int validityPeriod, int protocolId, int dataCodingScheme)
		{
			command("AT+CSMP=" + firstOctet + "," + validityPeriod + "," + protocolId + "," + dataCodingScheme);
		}

		/// <summary>
		/// Sets PDU mode (true) or text mode (false).
		/// </summary>
		public bool IsPDU
		{
			set { command("AT+CMGF=" + (value ? 0 : 1)); }
		}

		public void SetPreferredStore(string memory)
		{
			command("AT+CPMS=\"" + memory + "\",\"" + memory + "\",\"" + memory + "\"");
		}

		/// <summary>
		/// Sends a text message and gives its reference.
		/// </summary>
		/// <exception cref="Exception">With the modem's error text.</exception>
		public int SendMessage(string number, string typeOfAddress, string text)
		{
			string command = "AT+CMGS=\"" + number + "\"," + typeOfAddress;
			send(command + "\r");
			List<string> lines = readAnswer(answerTimeout, true);
			if (lines.Count > 0)
				information(command, lines);

			send(text + "\x1A");
			return int.Parse(Regex.Match(string.Join("\n", information(command, readAnswer(30000, false))), "\\+CMGS: (\\d+)").Groups[1].Value);
		}

		/// <summary>
		/// Lists the stored messages of the given kinds (all when several are asked for).
		/// </summary>
		public SMSInfo[] ReadAllSMS(bool read, bool unread, bool stored)
		{
			string status = read && unread || stored ? "ALL" : unread ? "REC UNREAD" : "REC READ";
			List<string> lines = command("AT+CMGL=\"" + status + "\"");
			List<SMSInfo> messages = new List<SMSInfo>();
			for (int i = 0; i + 1 < lines.Count; i++)
			{
				Match header = Regex.Match(lines[i], "^\\+CMGL: \\d+,\"[^\"]*\",\"([^\"]*)\"");
				if (header.Success)
					messages.Add(new SMSInfo(header.Groups[1].Value, lines[++i]));
			}
			return messages.ToArray();
		}

		#endregion
	}
}
