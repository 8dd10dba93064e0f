// Stand-in for the host's Windows RAS wrapper: a pretend dial-up link whose traffic is this machine's loopback traffic.
namespace CyreZo
{
	using System;
	using System.Linq;
	using System.Net.NetworkInformation;
	using System.Threading;

	/// <summary>
	/// Dial-up connection of the device.
	/// </summary>
	public class RASConnection : IDisposable
	{
		private Timer timer;
		private bool up;
		private long sentAtStart, receivedAtStart;

		/// <summary>
		/// Raised once a second while the link is up, with the bytes sent and received since it came up.
		/// </summary>
		public event TrafficOccurredDelegate TrafficOccurred;

		/// <summary>
		/// Brings the link up.
		/// </summary>
		public void ConnectSync(string deviceName, DialupInformation dialup, UserCredentials credentials)
		{
			IPv4InterfaceStatistics start = loopbackStatistics();
			sentAtStart = start.BytesSent;
			receivedAtStart = start.BytesReceived;
			up = true;
			timer = new Timer(onTick, null, 1000, 1000);
		}

		/// <summary>
		/// Gives the link's address, "" when it is down.
		/// </summary>
		public void GetConnectionInfo(ref string ipAddress)
		{
			ipAddress = up ? "127.0.0.1" : "";
		}

		/// <summary>
		/// Takes the link down.
		/// </summary>
		public void Disconnect(bool wait)
		{
			up = false;
			Dispose();
		}

		/// <summary>
		/// Stops the traffic timer.
		/// </summary>
		public void Dispose()
		{
			if (timer != null)
				timer.Dispose();
			timer = null;
		}

		private void onTick(object state)
		{
			IPv4InterfaceStatistics now = loopbackStatistics();
			TrafficOccurredDelegate handler = TrafficOccurred;
			if (up && handler != null)
				handler(NetworkType.PCCardGSM, (int)(now.BytesSent - sentAtStart), (int)(now.BytesReceived - receivedAtStart));
		}

		private static IPv4InterfaceStatistics loopbackStatistics()
		{
			return NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).GetIPv4Statistics();
		}
	}
}
