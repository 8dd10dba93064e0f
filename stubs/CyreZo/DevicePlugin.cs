// Stand-in for the connection manager's plug-in base class and hardware device types.
namespace CyreZo
{
	/// <summary>
	/// Base of every device plug-in that the connection manager loads.
	/// </summary>
	public abstract class DevicePlugin
	{
		protected HardwareDevice device;
		protected bool isReady;
		protected bool enabled;
		protected bool isCriticalActRunning;
		protected string profileName = "";
		protected Profile zmProfile;

		protected DevicePlugin(HardwareDevice device)
		{
			this.device = device;
		}

		public abstract bool OpenDevice();
		public abstract bool CloseDevice();
		public abstract bool PauseProcess();
		public abstract bool ResumeProcess();
		public abstract void RefreshDeviceData();
		public abstract event StateChangedDelegate DeviceInitialized;
	}

	/// <summary>
	/// A piece of hardware known to the connection manager.
	/// </summary>
	public class HardwareDevice
	{
		public string Name = "";
		public string DescriptiveName = "";
		public string Driver = "";
		public string Manufacturer = "";
		public string Firmware = "";
	}

	/// <summary>
	/// A modem reached through a port.
	/// </summary>
	public class PCCardModem : HardwareDevice
	{
		public string Port = "";
		public string IMEINo = "";
	}
}
