using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyreZo;
using Xunit;
using PhoneStandIn = Phone.Phone;

[assembly: CollectionBehavior(MaxParallelThreads = 16)]

namespace Treo650.Tests
{
	/// <summary>
	/// The phone stand-in on a free loopback port and a plug-in opened on it as the host makes it, with the events it raised.
	/// </summary>
	public class Rig
	{
		public readonly PhoneStandIn Phone;
		public readonly PCCardModem Device;
		public TreoPlugin Plugin { get; private set; }
		public bool Opened { get; private set; }
		private readonly List<string> events = new List<string>();

		public Rig() : this(null)
		{
		}

		protected Rig(string simPin)
		{
			Phone = new PhoneStandIn(simPin);
			Device = new PCCardModem { Port = "127.0.0.1:" + Phone.Start(0) };
			Open();
		}

		/// <summary>
		/// Makes a new plug-in on the phone and opens it, forgetting earlier events.
		/// </summary>
		public void Open()
		{
			Clear();
			Plugin = new TreoPlugin(Device);
			Plugin.DeviceInitialized += (type, code, message) => add("DeviceInitialized " + code);
			Plugin.ConnectionStateChanged += (type, code, message) => add("ConnectionStateChanged " + code);
			Plugin.SIMSecurityEventOccurred += (type, code, message) => add("SIMSecurityEventOccurred " + code);
			Plugin.NetworkSwitched += (type, code, message) => add("NetworkSwitched " + code);
			Plugin.NetworkStateChanged += (type, code, message, state) => add("NetworkStateChanged " + code + " " + state);
			Plugin.SignalStrengthChanged += (type, signal) => add("SignalStrengthChanged " + signal);
			Plugin.TrafficOccurred += (type, sent, received) => add("TrafficOccurred");
			Plugin.SMSArrived += (type, messages) => Array.ForEach(messages, m => add("SMSArrived " + m.PhoneNo + ": " + m.Message));
			Opened = Plugin.OpenDevice();
		}

		public string[] Events
		{
			get { lock (events) return events.ToArray(); }
		}

		public void Clear()
		{
			lock (events)
				events.Clear();
		}

		/// <summary>
		/// Waits for an event, or for a condition on the phone.
		/// </summary>
		public bool WaitFor(string expected, int seconds = 60)
		{
			return WaitFor(() => Events.Contains(expected), seconds);
		}

		public bool WaitFor(Func<bool> condition, int seconds = 60)
		{
			DateTime deadline = DateTime.Now.AddSeconds(seconds);
			while (!condition() && DateTime.Now < deadline)
				Thread.Sleep(200);
			return condition();
		}

		private void add(string e)
		{
			lock (events)
				events.Add(e);
		}
	}

	/// <summary>
	/// A rig whose phone's SIM asks for PIN 4444 at start.
	/// </summary>
	public class LockedRig : Rig
	{
		public LockedRig() : base("4444")
		{
		}
	}
}
