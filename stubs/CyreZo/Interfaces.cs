// Stand-in for the connection manager's plug-in interfaces.
namespace CyreZo
{
	using ModemManager.GSM;
	using ModemManager.Phonebook;
	using ModemManager.SMS;

	public interface IConnection
	{
		event StateChangedDelegate ConnectionStateChanged;
		CurrentConnectionInfo ConnectInfo { get; }
		bool Disconnect();
		bool AbortConnection();
		bool Connect(Profile profile);
	}

	public interface INetworkSelection
	{
		event StateChangedDelegate NetworkSelected;
		Network Selected { get; }
		NetworkSelectionMode ModeOfSelection { get; set; }
		bool SelectNetwork(Network newNetwork);
		Network[] ScanForNetworks();
	}

	public interface IRadio
	{
		bool Enabled { get; set; }
	}

	public interface ISIM
	{
		SIMStateTypes SIMStatus { get; set; }
		event StateChangedDelegate SIMSecurityEventOccurred;
		bool EnableCredentials(bool enabled, string pinValue);
		bool EnterCredentials(string currentPINPUK, string newPIN);
		bool ChangeCredentials(string currentPIN, string newPIN);
	}

	public interface IWirelessNetworkState
	{
		event SignalStrengthDelegate SignalStrengthChanged;
	}

	public interface INetworkState
	{
		NetworkStateType ActiveState { get; set; }
		event NetworkStateChangedDelegate NetworkStateChanged;
		event TrafficOccurredDelegate TrafficOccurred;
	}

	public interface ISwitchableNetwork
	{
		bool SwitchNetwork(NetworkType newNetworkType);
		NetworkType ActiveType { get; }
		event StateChangedDelegate NetworkSwitched;
	}

	public interface ISMS
	{
		bool DeleteSMS(int index);
		SMSSettings Settings { get; set; }
		bool DeleteAllSMS(int index, SMSFlag flagValue);
		bool ConfigureSMS();
		SMSInfo ReadSMS(int index);
		int SendSMS(SMSInfo newMessage);
		int SendSMS(string newSMS);
		SMSInfo[] ReadAllSMS(SMSFlag flagValue);
		bool SupportsPDU { get; }
		event SMSArrivedDelegate SMSArrived;
	}

	public interface IPhonebook
	{
		bool SetActiveMemory(string memory);
		PhonebookMemory GetMemorySettings();
		bool SaveEntry(PhonebookEntry newEntry);
		bool DeleteEntry(int index);
		PhonebookCollection GetEntries();
	}

	public interface IBandSelection
	{
		BandsCollection SupportedBands { get; }
		Band ActiveBand { get; }
		bool SelectBand(Band newBand);
	}
}
