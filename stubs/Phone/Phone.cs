// Stand-in for the phone (Sony Ericsson W800i): answers AT commands on a loopback TCP port, one client at a time.
namespace Phone
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;

	/// <summary>
	/// A network operator the phone sees.
	/// </summary>
	public class Operator
	{
		public string Name, ShortName, Numeric;
		public bool Forbidden;
	}

	/// <summary>
	/// A phonebook memory: its size and its entries ("number",type,"name") by place.
	/// </summary>
	public class Phonebook
	{
		public int Size;
		public SortedDictionary<int, string> Entries = new SortedDictionary<int, string>();
	}

	/// <summary>
	/// A message in the phone's store.
	/// </summary>
	public class Message
	{
		public string Status, Number, Time, Text;
	}

	/// <summary>
	/// The phone, its SIM and its network, kept as state.
	/// </summary>
	public class Phone
	{
		#region State

		public const string OwnNumber = "+447700900123";
		public const string Puk = "12345678";
		public string Pin = "1234";
		public bool PinLock, PinPending, PukPending;
		public int WrongPins;
		public bool Power = true, Attached = true, ManualSelection, ExtendedErrors, TextMode, ClientConnected;
		public int CregMode, CgregMode;
		public Operator[] Operators =
		{
			new Operator { Name = "Vodafone UK", ShortName = "Vodafone", Numeric = "23415" },
			new Operator { Name = "O2 - UK", ShortName = "O2", Numeric = "23410" },
			new Operator { Name = "Orange", ShortName = "Orange", Numeric = "23433", Forbidden = true },
		};
		public Operator Current;
		public Dictionary<string, Phonebook> Phonebooks = new Dictionary<string, Phonebook>
		{
			{ "SM", new Phonebook { Size = 250 } },
			{ "ME", new Phonebook { Size = 500 } },
		};
		public string Memory = "SM";
		public string ServiceCentre = "+447785016005";
		public string TextModeSettings = "17,167,0,0";
		public string PdpContext = "";
		public List<Message> Store = new List<Message>();
		public int NextReference = 1;
		private readonly List<string> commands = new List<string>();

		/// <summary>
		/// The commands got so far.
		/// </summary>
		public string[] Commands
		{
			get { lock (commands) return commands.ToArray(); }
		}

		/// <summary>
		/// Registered to the current operator: radio on and no PIN or PUK pending.
		/// </summary>
		public bool Registered
		{
			get { return Power && !PinPending && !PukPending; }
		}

		#endregion

		/// <summary>
		/// A phone whose SIM asks for simPin at start; without one the PIN is 1234 and the lock is off.
		/// </summary>
		public Phone(string simPin)
		{
			Current = Operators[0];
			if (simPin != null)
			{
				Pin = simPin;
				PinLock = PinPending = true;
			}
		}

		public static void Main(string[] args)
		{
			int port = new Phone(args.Length > 1 ? args[1] : null).Start(int.Parse(args[0]));
			Console.WriteLine("Phone listening on 127.0.0.1:" + port);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Listens on the loopback port (0: a free one) and gives the port.
		/// </summary>
		public int Start(int port)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Thread thread = new Thread(() =>
			{
				while (true)
					serve(listener.AcceptTcpClient());
			});
			thread.IsBackground = true;
			thread.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		#region Serving

		private void serve(TcpClient client)
		{
			ClientConnected = true;
			try
			{
				NetworkStream stream = client.GetStream();
				StringBuilder line = new StringBuilder();
				int c;
				while ((c = stream.ReadByte()) >= 0)
				{
					if (c != '\r' && c != '\n')
					{
						line.Append((char)c);
						continue;
					}
					string command = line.ToString().Trim();
					line.Clear();
					if (command.Length == 0)
						continue;
					Console.WriteLine(command);
					lock (commands)
						commands.Add(command);
					// No echo of the command is sent ahead of the answer, unlike a GSM modem with
					// echo on, its usual default, so a reader sees only the answer lines.
					byte[] answer = Encoding.ASCII.GetBytes(this.answer(command, stream));
					stream.Write(answer, 0, answer.Length);
				}
			}
			catch (IOException)
			{
			}
			client.Close();
			ClientConnected = false;
		}

		private static string ok(params string[] lines)
		{
			return string.Concat(lines.Select(l => "\r\n" + l + "\r\n")) + "\r\nOK\r\n";
		}

		private string error(string kind, int code)
		{
			return ExtendedErrors ? "\r\n+" + kind + " ERROR: " + code + "\r\n" : "\r\nERROR\r\n";
		}

		/// <summary>
		/// Checks a PIN; the third wrong one in a row makes the SIM ask for its PUK.
		/// </summary>
		private bool checkPin(string pin)
		{
			if (pin == Pin)
			{
				WrongPins = 0;
				return true;
			}
			if (++WrongPins >= 3)
				PukPending = true;
			return false;
		}

		/// <summary>
		/// Carries out a command and gives the whole answer.
		/// </summary>
		private string answer(string command, NetworkStream stream)
		{
			Match m = null;
			Func<string, bool> matches = pattern => (m = Regex.Match(command, "^" + pattern + "$")).Success;
			Func<int, string> arg = i => m.Groups[i].Value;

			if (Regex.IsMatch(command, "^AT\\+(CPB|CSCA|CMGS|CMGL|CPMS|CLCK|CPWD)") && (PinPending || PukPending))
				return error("CME", PukPending ? 12 : 11);

			if (matches("AT\\+CFUN\\?"))
				return ok("+CFUN: " + (Power ? 1 : 0));
			if (matches("AT\\+CFUN=([01])"))
				Power = arg(1) == "1";
			else if (matches("AT\\+CIMI"))
				return ok("234150123456789");
			else if (matches("AT\\+CGMI"))
				return ok("Sony Ericsson");
			else if (matches("AT\\+CGMM"))
				return ok("W800i");
			else if (matches("AT\\+CGMR"))
				return ok("R1BD001");
			else if (matches("AT\\+CGSN"))
				return ok("351234567890123");
			else if (matches("AT\\+CMEE=([01])"))
				ExtendedErrors = arg(1) == "1";
			else if (matches("AT\\+CPIN\\?"))
				return ok("+CPIN: " + (PukPending ? "SIM PUK" : PinPending ? "SIM PIN" : "READY"));
			else if (matches("AT\\+CPIN=\"([^\"]*)\"(,\"([^\"]*)\")?"))
			{
				if (PukPending && m.Groups[3].Success && arg(1) == Puk)
				{
					Pin = arg(3);
					PukPending = PinPending = false;
					WrongPins = 0;
				}
				else if (PukPending || !PinPending)
					return error("CME", PukPending ? 16 : 3);
				else if (checkPin(arg(1)))
					PinPending = false;
				else
					return error("CME", 16);
			}
			else if (matches("AT\\+CLCK=\"SC\",([01]),\"([^\"]*)\""))
			{
				if (!checkPin(arg(2)))
					return error("CME", 16);
				PinLock = arg(1) == "1";
			}
			else if (matches("AT\\+CPWD=\"SC\",\"([^\"]*)\",\"([^\"]*)\""))
			{
				if (!checkPin(arg(1)))
					return error("CME", 16);
				Pin = arg(2);
			}
			else if (matches("AT\\+CREG=([012])"))
				CregMode = int.Parse(arg(1));
			else if (matches("AT\\+CREG\\?"))
				return ok("+CREG: " + CregMode + "," + (Registered ? 1 : 0));
			else if (matches("AT\\+CGREG=([012])"))
				CgregMode = int.Parse(arg(1));
			else if (matches("AT\\+CGREG\\?"))
				return ok("+CGREG: " + CgregMode + "," + (Registered && Attached ? 1 : 0));
			else if (matches("AT\\+CGATT=([01])"))
				Attached = arg(1) == "1";
			else if (matches("AT\\+COPS=\\?"))
				return ok("+COPS: " + string.Join(",", Operators.Select(o => "(" + (o.Forbidden ? 3 : o == Current && Registered ? 2 : 1) + ",\"" + o.Name + "\",\"" + o.ShortName + "\",\"" + o.Numeric + "\")")) + ",,(0-4),(0-2)");
			else if (matches("AT\\+COPS=1,0,\"([^\"]*)\""))
			{
				Operator chosen = Operators.FirstOrDefault(o => o.Name == arg(1));
				if (chosen == null || chosen.Forbidden)
					return error("CME", chosen == null ? 30 : 32);
				Current = chosen;
				ManualSelection = true;
			}
			else if (matches("AT\\+COPS=0(,0)?"))
			{
				Current = Operators.First(o => !o.Forbidden);
				ManualSelection = false;
			}
			else if (matches("AT\\+COPS\\?"))
				return ok("+COPS: " + (ManualSelection ? 1 : 0) + (Registered ? ",0,\"" + Current.Name + "\"" : ""));
			else if (matches("AT\\+CSQ"))
				return ok(Registered ? "+CSQ: 20,99" : "+CSQ: 99,99");
			else if (matches("AT\\+CPBS=\"([^\"]*)\""))
			{
				if (!Phonebooks.ContainsKey(arg(1)))
					return error("CME", 4);
				Memory = arg(1);
			}
			else if (matches("AT\\+CPBS\\?"))
				return ok("+CPBS: \"" + Memory + "\"," + Phonebooks[Memory].Entries.Count + "," + Phonebooks[Memory].Size);
			else if (matches("AT\\+CPBW=(\\d*),(\"[^\"]*\",\\d+,\"[^\"]*\")"))
			{
				Phonebook book = Phonebooks[Memory];
				int place = arg(1).Length > 0 ? int.Parse(arg(1)) : Enumerable.Range(1, book.Size).FirstOrDefault(i => !book.Entries.ContainsKey(i));
				if (place < 1 || place > book.Size)
					return error("CME", 21);
				book.Entries[place] = arg(2);
			}
			else if (matches("AT\\+CPBR=(\\d+)(,(\\d+))?"))
			{
				int first = int.Parse(arg(1)), last = m.Groups[3].Success ? int.Parse(arg(3)) : first;
				return ok(Phonebooks[Memory].Entries.Where(e => e.Key >= first && e.Key <= last).Select(e => "+CPBR: " + e.Key + "," + e.Value).ToArray());
			}
			else if (matches("AT\\+CSCA\\?"))
				return ok("+CSCA: \"" + ServiceCentre + "\"," + (ServiceCentre.StartsWith("+") ? 145 : 129));
			else if (matches("AT\\+CSCA=\"([^\"]*)\"(,\\d+)?"))
				ServiceCentre = arg(1);
			else if (matches("AT\\+CSMP=(\\d+,\\d+,\\d+,\\d+)"))
				TextModeSettings = arg(1);
			else if (matches("AT\\+CMGF=([01])"))
				TextMode = arg(1) == "1";
			else if (matches("AT\\+CPMS=\"(SM|ME)\"(,\"(SM|ME)\"){0,2}"))
			{
			}
			else if (matches("AT\\+CMGS=\"([^\"]*)\",(\\d+)") && TextMode)
				return send(arg(1), arg(2), stream);
			else if (matches("AT\\+CMGL=\"(REC UNREAD|REC READ|ALL)\"") && TextMode)
				return list(arg(1));
			else if (matches("AT\\+CGDCONT=(.*)"))
				PdpContext = arg(1);
			else if (matches("AT_OSBM\\?"))
				return ok("_OSBM: 2");
			else
				return "\r\nERROR\r\n";

			// Set commands that get this far answer a bare OK. For AT+CPMS this stub neither
			// stores the chosen memory nor gives a +CPMS line of used and total places, unlike a
			// modem, which reports them.
			return ok();
		}

		/// <summary>
		/// Asks for the text of a message with the "> " prompt, reads it up to Ctrl-Z and sends it.
		/// </summary>
		private string send(string number, string type, NetworkStream stream)
		{
			stream.Write(Encoding.ASCII.GetBytes("\r\n> "), 0, 4);
			StringBuilder text = new StringBuilder();
			int c;
			while ((c = stream.ReadByte()) >= 0 && c != 0x1A)
				text.Append((char)c);
			if (!Registered)
				return error("CMS", 331);

			int reference = NextReference++;
			Console.WriteLine("SMS " + reference + " to " + number + " (type " + type + "): " + text);
			// Nothing reaches a network. A message to OwnNumber goes straight into the store as
			// unread, and any other number is only logged, whereas a real phone hands the message
			// to the network.
			if (number == OwnNumber)
			{
				lock (Store)
					Store.Add(new Message { Status = "REC UNREAD", Number = OwnNumber, Time = DateTime.Now.ToString("yy/MM/dd,HH:mm:ss") + "+00", Text = text.ToString() });
			}
			return ok("+CMGS: " + reference);
		}

		/// <summary>
		/// Lists the stored messages of a status, marking the unread ones listed read.
		/// </summary>
		private string list(string status)
		{
			List<string> lines = new List<string>();
			lock (Store)
			{
				for (int i = 0; i < Store.Count; i++)
				{
					Message message = Store[i];
					if (status != "ALL" && message.Status != status)
						continue;
					lines.Add("+CMGL: " + (i + 1) + ",\"" + message.Status + "\",\"" + message.Number + "\",,\"" + message.Time + "\"");
					lines.Add(message.Text);
					if (message.Status == "REC UNREAD")
						message.Status = "REC READ";
				}
			}
			return ok(lines.ToArray());
		}

		#endregion
	}
}
