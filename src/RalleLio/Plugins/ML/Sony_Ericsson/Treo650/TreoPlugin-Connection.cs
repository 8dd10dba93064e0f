namespace CyreZo
{
	using System;
	using System.Threading;

	/// <summary>
	/// Sony W800i device plugin.
	/// </summary>
	public partial class TreoPlugin : DevicePlugin
	{
		#region Events

		/// <summary>
		/// Connection state changed delegate.
		/// </summary>
		/// <param name="networkType">Network type.</param>
		/// <param name="code">Code of operation.</param>
		/// <param name="message">Message describing the operation.</param>
		public event StateChangedDelegate ConnectionStateChanged;

		#endregion

		#region IConnection Members

		/// <summary>
		/// Gets current connection information.
		/// </summary>
		public CurrentConnectionInfo ConnectInfo
		{
			get 
			{
				return curConInfo; 
			}
		}


		/// <summary>
		/// Disconnects the connection.
		/// </summary>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="ConnectionException">On connection exception.</exception>
		public bool Disconnect()
		{
			bool processingStatus = false;
			
			try
			{
				#region Lock up with device

				Monitor.Enter(this);

				#endregion

				isCriticalActRunning = true;

				#region Release device to thread

				Monitor.Exit(this);

				#endregion

				rasCon.Disconnect(true); // rel 1.3.0.0

				#region GPRS Connection Update

				processingStatus = true;
            
				profileName = "";

				#endregion

				bugHandler.Log(LogInfoLevel.Detailed, "Treo opening device after disconnect.", "JCM");
				ReOpenPort();

				#region Connection Update

				onConnectionStateChanged(10204, "Disconnected.");
				
				#endregion
			}
			catch(Exception err)
			{
				throw new ConnectionException(10205, "Cannot disconnect.", err);
			}
			finally
			{
				#region Lock up with device

				Monitor.Enter(this);

				#endregion

				isCriticalActRunning = false;

				#region Release device to thread

				Monitor.Exit(this);

				#endregion
			}

			return processingStatus;
		}


		/// <summary>
		/// Aborts the connection. Added rel 1.4.0.0
		/// </summary>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="ConnectionException">On connection exception.</exception>
		public bool AbortConnection()
		{
			return Disconnect();
		}

		
		/// <summary>
		/// Connects to a given profile.
		/// </summary>
		/// <param name="profile">Profile to connect to.</param>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="ConnectionException">On connection exception.</exception>
		public bool Connect(Profile profile)
		{
			bool processingStatus = false;

			try
			{
				#region Lock up with device

				Monitor.Enter(this);

				#endregion

				isCriticalActRunning = true;

				#region Release device to thread

				Monitor.Exit(this);

				#endregion

				#region Ensure profile type is correct

				if(!(profile is Gen25NetworkProfile))
					throw new ZMException(10206, "Incompatible profile.");

				#endregion

				#region Create connection process

				zmProfile = profile;

				// process GPRS
				// prepare connection
				Gen25NetworkProfile gprsProfile = (Gen25NetworkProfile)profile;

				setPDPContext(gprsProfile.NetworkInformation.APN, gprsProfile.NetworkInformation.DataCompression, gprsProfile.NetworkInformation.HeaderCompression);

				// connect 
				profileName = gprsProfile.Name;

				bugHandler.Log(LogInfoLevel.Detailed, "Treo closing device before connect", "JCM");
				ClosePort(); // rel 1.3.0.0

                #region Connection Update

				onConnectionStateChanged(10207, "Authenticating.");

                #endregion
				
				bugHandler.Log(LogInfoLevel.Detailed, "Treo trying connect via RAS...", "JCM");
				rasCon.ConnectSync(device.Name, gprsProfile.DialupInformation, gprsProfile.UserCredentials);

				#region Connection Update

				processingStatus = true;

                #endregion

				onConnectionStateChanged(10202, "Connected.");

				#endregion
			}
			catch(Exception err)
			{
				ReOpenPort();
				throw new ConnectionException(10203, "Cannot connect.", err);
			}
			finally
			{
				#region Lock up with device

				Monitor.Enter(this);

				#endregion

				isCriticalActRunning = false;

				#region Release device to thread

				Monitor.Exit(this);

				#endregion
			}

			return processingStatus;
		}

		#endregion
	}
}
