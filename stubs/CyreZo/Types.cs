// Stand-in for the connection manager's delegates, enumerations, network, profile and exception types.
namespace CyreZo
{
	using System;

	public delegate void StateChangedDelegate(NetworkType networkType, int code, string message);
	public delegate void NetworkStateChangedDelegate(NetworkType networkType, int code, string message, NetworkStateType newState);
	public delegate void SignalStrengthDelegate(NetworkType networkType, SignalStrengthType enNewRssi);
	public delegate void TrafficOccurredDelegate(NetworkType networkType, int sentBytes, int receivedBytes);
	public delegate void SMSArrivedDelegate(NetworkType networkType, ModemManager.SMS.SMSInfo[] messages);

	public enum NetworkType { PCCardGSM }
	public enum NetworkStateType { Unknown, Available, Unavailable, Forbidden }
	public enum SignalStrengthType { None, Low, Medium, High }
	public enum NetworkSelectionMode { Automatic, Manual }
	public enum SIMStateType { Inserted, PIN, LockedPIN, SIMHasDeck, PUK }
	public enum ATCommandType { Get, Set }
	public enum LogInfoLevel { Detailed }

	/// <summary>
	/// A network of any kind.
	/// </summary>
	public class Network
	{
		public NetworkStateType State { get; set; }
		public NetworkType TypeOfNetwork { get; set; }
	}

	/// <summary>
	/// A GSM/GPRS network.
	/// </summary>
	public class Gen25Network : Network
	{
		public string Name { get; set; }
		public string MCC { get; set; }
		public string MNC { get; set; }
		public SignalStrengthType SignalStrength { get; set; }
	}

	/// <summary>
	/// A UMTS network.
	/// </summary>
	public class Gen3Network : Gen25Network
	{
	}

	/// <summary>
	/// Flags of the SIM's state, one a SIMStateType.
	/// </summary>
	public struct SIMStateTypes
	{
		private int flags;

		public bool getStatus(SIMStateType type)
		{
			return (flags & (1 << (int)type)) != 0;
		}

		public void setStatus(SIMStateType type, bool value)
		{
			flags = value ? flags | (1 << (int)type) : flags & ~(1 << (int)type);
		}
	}

	public class ZMException : Exception
	{
		public int Code { get; private set; }

		public ZMException(int code, string message) : this(code, message, null)
		{
		}

		protected ZMException(int code, string message, Exception inner) : base(message, inner)
		{
			Code = code;
		}
	}

	public class ConnectionException : ZMException
	{
		public ConnectionException(int code, string message, Exception inner) : base(code, message, inner)
		{
		}
	}

	public class Profile
	{
		public string Name { get; set; }
	}

	public class NetworkInformation
	{
		public string APN { get; set; }
		public bool DataCompression { get; set; }
		public bool HeaderCompression { get; set; }
	}

	public class DialupInformation
	{
		public string PhoneNumber { get; set; }
	}

	public class UserCredentials
	{
		public string UserName { get; set; }
		public string Password { get; set; }
	}

	/// <summary>
	/// Profile of a GPRS connection.
	/// </summary>
	public class Gen25NetworkProfile : Profile
	{
		public NetworkInformation NetworkInformation { get; } = new NetworkInformation();
		public DialupInformation DialupInformation { get; } = new DialupInformation();
		public UserCredentials UserCredentials { get; } = new UserCredentials();
	}

	public class CurrentConnectionInfo
	{
		public string IPAddress = "";
	}
}
