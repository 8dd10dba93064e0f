namespace CyreZo
{
	using System;
	using System.Threading;

	using ModemManager.ATBasedModem;
	using ModemManager.GSM;
	using ModemManager.Phonebook;
	using ModemManager.SMS;
	using Logging;

	/// <summary>
	/// Sony W800i device plugin.
	/// </summary>
	public partial class TreoPlugin : DevicePlugin, 
											IConnection, 
											INetworkSelection, 
											IRadio, 
											ISIM, 
											IWirelessNetworkState, 
											INetworkState, 
											ISwitchableNetwork, 
											ISMS, 
											IPhonebook,
											IBandSelection

	{
		#region Constructor

		/// <summary>
		/// Creates the plug-in for the given device.
		/// </summary>
		/// <param name="device">Device driven by the plug-in.</param>
		public TreoPlugin(HardwareDevice device) : base(device)
		{
			bugHandler = new BugsHandler();
			shutdownDevice = new ManualResetEvent(false);

			thrdTreo = new Thread(new ThreadStart(runTreoProcess));
			thrdTreo.IsBackground = true;

			curNetwork = new Gen25Network();
			curNetwork.TypeOfNetwork = NetworkType.PCCardGSM;

			rasCon = new RASConnection();
			rasCon.TrafficOccurred += new TrafficOccurredDelegate(onRASTrafficOccurred);
		}

		#endregion

		#region Private Members

		/// <summary>
		/// Handler to the bugs
		/// </summary>
		private BugsHandler bugHandler = null;

		/// <summary>
		/// Object allowing to manage AT commands
		/// </summary>
		private ATBasedModem modem = null;

		/// <summary>
		/// Thread responsible for polling.
		/// </summary>
		private Thread thrdTreo = null;

		/// <summary>
		/// Flag for continuation of thread.
		/// </summary>
		private bool continueThread = true;

		/// <summary>
		/// Flag for whether SMS is configured or not.
		/// </summary>
		private bool smsConfigured = false;

		/// <summary>
		/// Handle to signal event to shutdown device.
		/// </summary>
		private ManualResetEvent shutdownDevice = null;

		/// <summary>
		/// Current Network in context.
		/// </summary>
		private Network curNetwork = null;

		/// <summary>
		/// Current mode of selection.
		/// </summary>
		private NetworkSelectionMode curNetSelMode = NetworkSelectionMode.Automatic;

		/// <summary>
		/// SIM state.
		/// </summary>
		private SIMStateTypes simState;

		/// <summary>
		/// SMS configuration settings.
		/// </summary>
		private SMSSettings smsConfig;

		/// <summary>
		/// Current phone book location.
		/// </summary>
		private string phoneBook;

		/// <summary>
		/// Phonebook memory settings.
		/// </summary>
		private PhonebookMemory pbookSummary;

		/// <summary>
		/// Connnected or not.
		/// </summary>
		private bool connected;

		/// <summary>
		/// Manufacturer id
		/// </summary>
		private string strManufacturer;

		/// <summary>
		/// Model id
		/// </summary>
		private string strModelId;

		/// <summary>
		/// Revision id
		/// </summary>
		private string strRevId;

		/// <summary>
		/// Serial id
		/// </summary>
		private string strSerialNo;

		/// <summary>
		/// Current radio bands.
		/// </summary>
		private BandsCollection bands;

		/// <summary>
		/// Windows RAS Connection Manager
		/// </summary>
		private RASConnection rasCon;

		/// <summary>
		/// Current connection information.
		/// </summary>
		private CurrentConnectionInfo curConInfo = new CurrentConnectionInfo();
		
		/// <summary>
		/// Background thread handling generic polling.
		/// </summary>
		/// <exception cref="Exception">On any error.</exception>
		private void runTreoProcess()
		{
			try
			{	
				while(!shutdownDevice.WaitOne(5000, false))
				{
					SignalStrengthType lastRssi = SignalStrengthType.None;
					int loopCount = 0;
					SignalStrengthType newRssi = SignalStrengthType.None;

					string newProvider = "";

					// For SMS reception
					SMSInfo[] messages = null;

					NetworkStateType newState, lastState;
					NetworkStateType newGPRSState, lastGPRSState;

					newState = lastState = newGPRSState = lastGPRSState = NetworkStateType.Unavailable;

					while(continueThread)
					{	
						loopCount++;
						if(!continueThread)
							break;

						if(isReady && enabled)
						{
							try
							{								
							
								if (loopCount < 3 || loopCount % 5 == 0)
								{
									if (!isCriticalActRunning)
									{
										//Try first for a network
										bugHandler.Log(LogInfoLevel.Detailed, "Treo Getting GSM state...", "JCM");
										newState = getNetRegState();
										bugHandler.Log(LogInfoLevel.Detailed, "New Network State..." + newState, "JCM");
										bugHandler.Log(LogInfoLevel.Detailed, "Old Network State..." + lastState, "JCM");

										if (newState == NetworkStateType.Available)
										{
											if (lastState == NetworkStateType.Unknown || lastState == NetworkStateType.Unavailable)
											{
												bugHandler.Log(LogInfoLevel.Detailed, "GSM network found...", "JCM");

												//Try GPRS
												newGPRSState = getGPRSRegState();
												newProvider = getNetworkProvider();

												bugHandler.Log(LogInfoLevel.Detailed, "New GPRS Network State..." + newGPRSState, "JCM");
												bugHandler.Log(LogInfoLevel.Detailed, "Old GPRS Network State..." + lastGPRSState, "JCM");
												bugHandler.Log(LogInfoLevel.Detailed, "New Network Provider..." + newProvider, "JCM");

												lastState = newState;
												if(newGPRSState == NetworkStateType.Available)
												{
													if (lastGPRSState == NetworkStateType.Unknown || lastGPRSState == NetworkStateType.Unavailable)
													{
														bugHandler.Log(LogInfoLevel.Detailed, "Treo GPRS Network Found..." + newProvider, "JCM");
														
														lastGPRSState = newGPRSState;
														((Gen25Network)curNetwork).Name = newProvider;
														((Gen25Network)curNetwork).MNC = "";
														((Gen25Network)curNetwork).MCC = "";
														lastRssi = ((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.None;
														curNetwork.State = NetworkStateType.Available;
														onNetworkSwitched(10803, "Network switched.");
														Thread.Sleep(250);

														bugHandler.Log(LogInfoLevel.Detailed, "Treo GPRS Network Provider Name..." + newProvider, "JCM");
														onNetworkStateChanged(10602, "Network available.", curNetwork.State);
													}
												}
												else if (newGPRSState == NetworkStateType.Unavailable && lastGPRSState == NetworkStateType.Available)
												{
													// GSM found but GPRS not found. Still treat as not available for simplicity
													bugHandler.Log(LogInfoLevel.Detailed, "Treo GSM found but GPRS not found", "JCM");

													lastGPRSState = newGPRSState;
													((Gen25Network)curNetwork).Name = "";
													((Gen25Network)curNetwork).MNC = "";
													((Gen25Network)curNetwork).MCC = "";
													lastRssi = ((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.None;
													curNetwork.State = NetworkStateType.Unavailable;
													onNetworkStateChanged(10603, "Network unavailable.", curNetwork.State);
												}
											}
										}
										else if (newState == NetworkStateType.Unavailable && lastState == NetworkStateType.Available)
										{
											bugHandler.Log(LogInfoLevel.Detailed, "Treo GSM Network not found", "JCM");

											lastState = newState;
											lastGPRSState = NetworkStateType.Unavailable;
											((Gen25Network)curNetwork).Name = "";
											((Gen25Network)curNetwork).MNC = "";
											((Gen25Network)curNetwork).MCC = "";
											lastRssi = ((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.None;
											curNetwork.State = NetworkStateType.Unavailable;
											onNetworkStateChanged(10603, "Network unavailable.", curNetwork.State);
										}
									}
								}

								// Try for data now
								if (lastState == NetworkStateType.Available)
								{
									if(!continueThread)
										break;
									System.Threading.Thread.Sleep(500);
									
									if (loopCount < 3 || loopCount % 5 == 0)
									{
										if (!isCriticalActRunning)
										{
											newRssi = getRssi();
											if (lastRssi != newRssi)
											{
												lastRssi = newRssi;
												((Gen25Network)curNetwork).SignalStrength = lastRssi;
												onSignalStrengthChanged(lastRssi);
											}
										}
									}
								}

								// Try for SMS
								if(!continueThread)
									break;
								System.Threading.Thread.Sleep(500);
								if (loopCount % 4 == 0 && lastState == NetworkStateType.Available)
								{
									if (!isCriticalActRunning)
									{
										messages = null;

										if (!smsConfigured)
											ConfigureSMS();

										if (!isCriticalActRunning && smsConfigured && simState.getStatus(SIMStateType.Inserted))
										{
											messages = ReadAllSMS(SMSFlag.Unread);

											if (messages != null && messages.Length > 0)
												onSMSArrived(messages);
										}
									}
								}
							
								if(!continueThread)
									break;
								System.Threading.Thread.Sleep(500);
							}
							catch(Exception err)
							{
								bugHandler.Log(err, "JCM");
							}
						}
						else if (isReady && !enabled)
						{
							if (lastState == NetworkStateType.Available)
								lastState = NetworkStateType.Unavailable;
							if (lastGPRSState == NetworkStateType.Available)
								lastGPRSState = NetworkStateType.Unavailable;
							if (lastRssi != SignalStrengthType.None)
								lastRssi = SignalStrengthType.None;
							newProvider = "";
						}

						System.Threading.Thread.Sleep(2000);
					}
				} // End loop
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}
		}

		/// <summary>
		/// Stop thread.
		/// </summary>
		private void stopThread()
		{
			try
			{
				#region Lock up with this object

				Monitor.Enter(this);

				#endregion

				continueThread = false;
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}
			finally
			{
				#region Release object to threads

				Monitor.Exit(this);

				#endregion
			}
		}

		/// <summary>
		/// Start thread.
		/// </summary>
		private void startThread()
		{
			try
			{
				#region Lock up with this object

				Monitor.Enter(this);

				#endregion

				continueThread = true;
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}
			finally
			{
				#region Release object to threads

				Monitor.Exit(this);

				#endregion
			}
		}
		
		/// <summary>
		/// Device initialization.
		/// </summary>
		/// <param name="code">State code of operation.</param>
		/// <param name="message">State description.</param>
		private void onDeviceInitialized(int code, string message)
		{
			try
			{
				if(DeviceInitialized != null)
				{	
					foreach(StateChangedDelegate subscriber in DeviceInitialized.GetInvocationList())
					{
						subscriber.Invoke(NetworkType.PCCardGSM, code, message);
					}
				}
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}
		}
		
		/// <summary>
		/// Network switch notification.
		/// </summary>
		/// <param name="code">State code of operation.</param>
		/// <param name="message">State description.</param>
		/// <exception cref="Exception">On any error.</exception>
		private void onNetworkSwitched(int code, string message)
		{
			try
			{
				if(NetworkSwitched != null)
				{	
					foreach(StateChangedDelegate subscriber in NetworkSwitched.GetInvocationList())
					{
						subscriber.BeginInvoke(curNetwork.TypeOfNetwork, code, message, null, null);
					}
				}
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}
		}
		
		/// <summary>
		/// Network state changed notification.
		/// </summary>
		/// <param name="code">State code of operation.</param>
		/// <param name="message">State description.</param>
		/// <param name="newState">New state.</param>
		/// <exception cref="Exception">On any error.</exception>
		private void onNetworkStateChanged(int code, string message, NetworkStateType newState)
		{
			try
			{
				bugHandler.Log(LogInfoLevel.Detailed, "Treo Network State Changed : " + curNetwork.TypeOfNetwork, "JCM");

				if(NetworkStateChanged != null)
				{
					foreach(NetworkStateChangedDelegate subscriber in NetworkStateChanged.GetInvocationList())
					{
						subscriber.BeginInvoke(curNetwork.TypeOfNetwork, code, message, newState, null, null);
					}
				}
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}
		}
		
		/// <summary>
		/// Signal strength changed notification.
		/// </summary>
		/// <param name="enNewRssi">New signal strength.</param>
		/// <exception cref="Exception">On any error.</exception>
		private void onSignalStrengthChanged(SignalStrengthType enNewRssi)
		{
			try
			{
				if(SignalStrengthChanged != null)
				{
					foreach(SignalStrengthDelegate subscriber in SignalStrengthChanged.GetInvocationList())
					{
						subscriber.BeginInvoke(curNetwork.TypeOfNetwork, enNewRssi, null, null);
					}
				}
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}
		}
		
		/// <summary>
		/// Traffic notification.
		/// </summary>
		/// <param name="networkType">Type of network.</param>
		/// <param name="sentbytes">Number of bytes sent.</param>
		/// <param name="recdbytes">Number of bytes received.</param>
		/// <exception cref="Exception">On any error.</exception>
		private void onRASTrafficOccurred(NetworkType networkType, int sentbytes, int recdbytes)
		{
			try
			{
				if (curConInfo.IPAddress.Length == 0 || curConInfo.IPAddress == "0.0.0.0")
					rasCon.GetConnectionInfo(ref curConInfo.IPAddress);

				if(TrafficOccurred != null)
				{
					foreach(TrafficOccurredDelegate subscriber in TrafficOccurred.GetInvocationList())
					{
						subscriber.BeginInvoke(curNetwork.TypeOfNetwork, sentbytes, recdbytes, null, null);
					}
				}
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}
		}

		/// <summary>
		/// SIM security event notification.
		/// </summary>
		/// <param name="code">Code of operation.</param>
		/// <param name="message">Message descripting the instance.</param>
		private void onSIMSecurityEventOccurred(int code, string message)
		{
			try
			{
				if(SIMSecurityEventOccurred != null)
				{
					foreach(StateChangedDelegate subscriber in SIMSecurityEventOccurred.GetInvocationList())
					{
						subscriber.Invoke(curNetwork.TypeOfNetwork, code, message);
					}
				}
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}
		}

		/// <summary>
		/// SMS arrived notification.
		/// </summary>
		/// <param name="messages">Array of SMS messages.</param>
		/// <exception cref="Exception">On any error.</exception>
		private void onSMSArrived(SMSInfo[] messages)
		{
			try
			{
				if(SMSArrived != null)
				{
					foreach(SMSArrivedDelegate subscriber in SMSArrived.GetInvocationList())
					{
						subscriber.BeginInvoke(curNetwork.TypeOfNetwork, messages, null, null);
					}
				}
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}
		}

		/// <summary>
		/// Connection state changed notification.
		/// </summary>
		/// <param name="code">State code of operation.</param>
		/// <param name="message">State description.</param>
		/// <exception cref="Exception">On any error.</exception>
		private void onConnectionStateChanged(int code, string message)
		{
			try
			{
				switch(code)
				{
					case 10202: // connected
					{
						connected = true;

						if (rasCon != null)
							rasCon.GetConnectionInfo(ref curConInfo.IPAddress);

						break;
					}

					case 10207: // authenticating
					{
                        break;
					}
					default:
					{
						connected = false;
						curConInfo.IPAddress = "";

						break;
					}
				}

				switch(code)
				{
					case 10202: // connected
						break;
					case 10207: // authenticating
						break;
					default: // everything else
					{
						profileName = "";
						zmProfile = null;

						break;
					}
				}

				if(ConnectionStateChanged != null)
				{
					foreach(StateChangedDelegate subscriber in ConnectionStateChanged.GetInvocationList())
					{
						subscriber.Invoke(curNetwork.TypeOfNetwork, code, message);
					}
				}
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}
		}

		/// <summary>
		/// Initialization for network
		/// </summary>
		/// <exception cref="Exception">On any error.</exception>
		private void initializeForNetwork()
		{
			try
			{
				System.Threading.Monitor.Enter(modem);

				#region For device initialization, reset Network for home

				try
				{
					modem.NetworkRegStatus(ATCommandType.Set, true); // In Sony for result 'not ok' even for OK network access (O)
					Thread.Sleep(500);
				}
				catch(Exception err)
				{
					bugHandler.Log(err, "JCM");
				}

				#endregion

				#region For device initialization, reset GPRS for home

				try
				{
					modem.GPRSRegStatus(ATCommandType.Set, true); // In Sony for result 'not ok' even for OK network access (O)
					Thread.Sleep(2000);
				}
				catch(Exception err)
				{
					bugHandler.Log(err, "JCM");
				}

				#endregion

				#region For device initialization, attach Network for GPRS

				try
				{
					modem.AttachGPRS(ATCommandType.Set, true);

					Thread.Sleep(5000);
				}
				catch(Exception err)
				{
					bugHandler.Log(err, "JCM");
				}

				#endregion
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}
			finally
			{
				System.Threading.Monitor.Exit(modem);
			}
		}

		/// <summary>
		/// Gets the GSM network state.
		/// </summary>
		/// <returns>The network state.</returns>
		/// <exception cref="Exception">On any error.</exception>
		private NetworkStateType getNetRegState()
		{
			object returnVal = null;
			NetworkStateType newState = NetworkStateType.Unavailable;
			bool bLocked = false;

			try
			{
				try
				{
					// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

					if (System.Threading.Monitor.TryEnter(modem, 10000))
					{
						bLocked = true;

						returnVal = modem.NetworkRegStatus(ATCommandType.Get, true);
						System.Threading.Thread.Sleep(1500);

						bugHandler.Log(LogInfoLevel.Detailed, "CREG..." + returnVal.ToString(),"JCM");
					}
					else
					{
						bugHandler.Log(LogInfoLevel.Detailed, "Unable to acquire control of modem.", "JCM");
					}
				}
				catch(Exception err)
				{
					bugHandler.Log(err, "JCM");
				}
				finally
				{
					if (bLocked)
						System.Threading.Monitor.Exit(modem);
				}

				if (returnVal != null)
				{
					if(returnVal is Gen3Network)
						newState = ((Gen3Network)returnVal).State;
				}
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}

			return newState;
		}

		/// <summary>
		/// Gets the GPRS network state.
		/// </summary>
		/// <returns>The network state.</returns>
		/// <exception cref="Exception">On any error.</exception>
		private NetworkStateType getGPRSRegState()
		{
			object returnVal = null;
			NetworkStateType newState = NetworkStateType.Unavailable;
			bool bLocked = false;

			try
			{
				try
				{
					// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

					if (System.Threading.Monitor.TryEnter(modem, 10000))
					{
						bLocked = true;

						returnVal = modem.GPRSRegStatus(ATCommandType.Get, true);

						bugHandler.Log(LogInfoLevel.Detailed, "CGREG..." + returnVal.ToString(),"JCM");
					}
					else
					{
						bugHandler.Log(LogInfoLevel.Detailed, "Unable to acquire control of modem.", "JCM");
					}
				}
				catch(Exception err)
				{
					bugHandler.Log(err, "JCM");
				}
				finally
				{
					if (bLocked)
						System.Threading.Monitor.Exit(modem);
				}

				if (returnVal != null)
				{
					if(returnVal is Gen3Network)
						newState = ((Gen3Network)returnVal).State;
				}
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}

			return newState;
		}

		/// <summary>
		/// Gets the network provider.
		/// </summary>
		/// <returns>The network provider.</returns>
		/// <exception cref="Exception">On any error.</exception>
		private string getNetworkProvider()
		{
			object returnVal = null;
			string newVal = "";
			bool bLocked = false;

			try
			{
				try
				{
					// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

					if (System.Threading.Monitor.TryEnter(modem, 10000))
					{
						bLocked = true;

						returnVal = modem.NetworkOperator(ATCommandType.Get, "");
						
						bugHandler.Log(LogInfoLevel.Detailed, "COPS..." + returnVal.ToString(),"JCM");
					}
					else
					{
						bugHandler.Log(LogInfoLevel.Detailed, "Unable to acquire control of modem.", "JCM");
					}
				}
				catch(Exception err)
				{
					bugHandler.Log(err, "JCM");
				}
				finally
				{
					if (bLocked)
						System.Threading.Monitor.Exit(modem);
				}

				if (returnVal != null)
				{
					if(returnVal is Gen3Network)
						newVal = ((Gen25Network)returnVal).Name;
				}
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}

			return newVal;
		}

		/// <summary>
		/// Get RSSI from device
		/// </summary>
		/// <returns>The network signal's strength.</returns>
		/// <exception cref="Exception">On any error.</exception>
		private SignalStrengthType getRssi()
		{
			SignalStrengthType newVal = SignalStrengthType.None;
			bool bLocked = false;

			try
			{
				try
				{
					// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

					if (System.Threading.Monitor.TryEnter(modem, 10000))
					{
						bLocked = true;

						newVal = modem.Rssi;
					}
					else
					{
						bugHandler.Log(LogInfoLevel.Detailed, "Unable to acquire control of modem.", "JCM");
					}
				}
				catch(Exception err)
				{
					bugHandler.Log(err, "JCM");
				}
				finally
				{
					if (bLocked)
						System.Threading.Monitor.Exit(modem);
				}
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}
	
			return newVal;
		}

		/// <summary>
		/// Sets the pdp context with the provider with the GPRS service.
		/// </summary>
		/// <param name="apn">Access Point Name for the network to be connected to.</param>
		/// <param name="dataCompression">Use of data compression.</param>
		/// <param name="headerCompression">Use of header compression.</param>
		/// <exception cref="Exception">On any error.</exception>
		private void setPDPContext(string apn, bool dataCompression, bool headerCompression)
		{
			object resultVal;
			bool bLocked = false;

			try
			{
				try
				{
					// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

					if (System.Threading.Monitor.TryEnter(modem, 5000))
					{
						bLocked = true;

						resultVal = modem.PDPContext(ATCommandType.Set, apn, dataCompression, headerCompression);
						bugHandler.Log(LogInfoLevel.Detailed, "PDPContext..." + resultVal.ToString(),"JCM");
					}
				}
				catch
				{
					throw;
				}
			}
			finally
			{
				if (bLocked)
					System.Threading.Monitor.Exit(modem);
			}
		}

		#endregion
		
		#region Events

		/// <summary>
		/// Device initialization.
		/// </summary>
		/// <param name="code">State code of operation.</param>
		/// <param name="message">State description.</param>
		public override event StateChangedDelegate DeviceInitialized;

		private void ReOpenPort()
		{
			try
			{
				bugHandler.Log(LogInfoLevel.Detailed, "Beginning Open Device Blue Tooth...", "JCM");

				// Order important!

				#region Lock up with device

				Monitor.Enter(this);

				#endregion

				isCriticalActRunning = true;

				#region Release device to thread

				Monitor.Exit(this);

				#endregion

				if (!isReady)
				{
					if (modem == null)
					{
						bugHandler.Log(LogInfoLevel.Detailed, "Modem Re-Instant creation", "JCM");
						modem = new ATBasedModem();
					}

					#region Lock up with modem

					Monitor.Enter(modem);

					#endregion

					try
					{
						bugHandler.Log(LogInfoLevel.Detailed, "Modem reopening on port " + ((PCCardModem)device).Port, "JCM");

						modem.Open(@"\\.\" + ((PCCardModem)device).Port);
					}
					finally
					{
						#region Release modem to thread

						Monitor.Exit(modem);

						#endregion
					}

					bugHandler.Log(LogInfoLevel.Detailed, "Modem Power reset.","JCM");

					modem.Power = true;

					bugHandler.Log(LogInfoLevel.Detailed, "Treo Reinitialize Network.", "JCM");

					string strIMSI = modem.IMSI; // does not always return with PIN; check later on again if needed.
					bugHandler.Log(LogInfoLevel.Detailed, "Refetching Modem IMSI : " + strIMSI, "JCM");

					if(strIMSI == "")
					{
						simState.setStatus(SIMStateType.Inserted, false);
						simState.setStatus(SIMStateType.PIN, false);
						simState.setStatus(SIMStateType.LockedPIN, false);
						simState.setStatus(SIMStateType.SIMHasDeck, false);
						simState.setStatus(SIMStateType.PUK, false);
					}
					else
					{
						simState.setStatus(SIMStateType.Inserted, true);
						simState.setStatus(SIMStateType.PIN, false);
						simState.setStatus(SIMStateType.LockedPIN, false);
						simState.setStatus(SIMStateType.SIMHasDeck, false);
						simState.setStatus(SIMStateType.PUK, false);	

						object returnVal = modem.Pin(ATCommandType.Get, null, null);
						if(returnVal != null)
						{
							if(returnVal is SIMStateTypes)
							{
								simState = (SIMStateTypes)returnVal;
								if(simState.getStatus(SIMStateType.PIN) || simState.getStatus(SIMStateType.PUK))
								{
									onSIMSecurityEventOccurred(50204, "SIM locked, credentials required.");
								}
							}	
						}
					}

					onDeviceInitialized(10006, "Configuring device...");
				
					try
					{
						modem.ExtendedError = true;
					}
					catch(Exception err)
					{
						bugHandler.Log(err, "JCM");
					}

					bugHandler.Log(LogInfoLevel.Detailed, "Reset SIM memory.", "JCM");
					modem.SetPreferredPhonebook("SM");

					// Continue only if windows phone did not register that there is no PIN inserted,
					// or that PIN and SIM deck is available.
					if(!simState.getStatus(SIMStateType.PIN) && !simState.getStatus(SIMStateType.SIMHasDeck) ||
						simState.getStatus(SIMStateType.PIN) && simState.getStatus(SIMStateType.SIMHasDeck))
					{
						bugHandler.Log(LogInfoLevel.Detailed, "Treo Searching for Network...", "JCM");

						onDeviceInitialized(10007, "Searching for network...");

						#region Conditionally initialize device for network only if conditions are met

						initializeForNetwork();

						#endregion
					}
				
					if (strModelId == null || strModelId == string.Empty)
						strModelId = modem.ModelID;

					device.Driver = strModelId;

					isReady = true;

					bugHandler.Log(LogInfoLevel.Detailed, "Treo modem model " + modem.ModelID, "JCM");

					bugHandler.Log(LogInfoLevel.Detailed, "Complete reopening of port", "JCM");
				}
			}			
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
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

				if(isReady == true)
				{
					bugHandler.Log(LogInfoLevel.Detailed, "Device re-opened...", "JCM");
					onDeviceInitialized(10004, "Device successfully opened.");
				}

			}
		}
		
		/// <summary>
		/// Closes the device.
		/// </summary>
		private void ClosePort()
		{
			try
			{
				bugHandler.Log(LogInfoLevel.Detailed, "Modem closing...", "JCM");

				#region Lock up with device

				Monitor.Enter(this);

				#endregion

				isCriticalActRunning = true;

				#region Release device to thread

				Monitor.Exit(this);

				#endregion

				// In sync with busy flag
				modem.Close();

				bugHandler.Log(LogInfoLevel.Detailed, "Modem Closed", "JCM");
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}	
			finally
			{
				#region Lock up with device

				Monitor.Enter(this);

				#endregion

				isCriticalActRunning = false;
				isReady = false;

				#region Release device to thread

				Monitor.Exit(this);

				#endregion
			}
		}

        /// <summary>
        /// Opens the device.
        /// </summary>
        /// <returns>True if successful; false otherwise.</returns>
        public override bool OpenDevice()
		{
            bool processingStatus = false;

			try
			{
				bugHandler.Log(LogInfoLevel.Detailed, "Beginning Open Device Blue Tooth...", "JCM");

				// Order important!

				#region Lock up with device

				Monitor.Enter(this);

				#endregion

				isCriticalActRunning = true;

				#region Release device to thread

				Monitor.Exit(this);

				#endregion

				if (!isReady)
				{
					modem = new ATBasedModem();

					try
					{
						#region Lock up with modem

						Monitor.Enter(modem);

						#endregion

						try
						{
							// create port per the device port
							modem.Open(@"\\.\" + ((PCCardModem)device).Port);
						}
						finally
						{
							#region Release modem to thread

							Monitor.Exit(modem);

							#endregion
						}
					}
					catch(Exception)
					{
						throw new Exception("Problem in port opening...");
					}

					enabled = modem.Power;

					bugHandler.Log(LogInfoLevel.Detailed, "Modem Name : " + device.Name.ToString(), "JCM");
					bugHandler.Log(LogInfoLevel.Detailed, "Modem Port : " + ((PCCardModem)device).Port.ToString(), "JCM");
					bugHandler.Log(LogInfoLevel.Detailed, "Modem power : " + enabled.ToString(), "JCM");

					if(!enabled)
						enabled = modem.Power = true;

					string strIMSI = modem.IMSI; // does not always return with PIN; check later on again if needed.
					bugHandler.Log(LogInfoLevel.Detailed, "Modem IMSI : " + strIMSI, "JCM");

					// A 'fake' SIM state if modem or Windows phone is not responding.
					if(strIMSI == "")
					{
						simState.setStatus(SIMStateType.Inserted, false);
						simState.setStatus(SIMStateType.PIN, false);
						simState.setStatus(SIMStateType.LockedPIN, false);
						simState.setStatus(SIMStateType.SIMHasDeck, false);
						simState.setStatus(SIMStateType.PUK, false);
					}
					else
					{
						simState.setStatus(SIMStateType.Inserted, true);
						simState.setStatus(SIMStateType.PIN, false);
						simState.setStatus(SIMStateType.LockedPIN, false);
						simState.setStatus(SIMStateType.SIMHasDeck, false);
						simState.setStatus(SIMStateType.PUK, false);	

						object returnVal = modem.Pin(ATCommandType.Get, null, null);
						if(returnVal != null)
						{
							if(returnVal is SIMStateTypes)
							{
								simState = (SIMStateTypes)returnVal;
								if(simState.getStatus(SIMStateType.PIN) || simState.getStatus(SIMStateType.PUK))
								{
									#region ignore

									onSIMSecurityEventOccurred(50204, "SIM locked, credentials required.");

									#endregion
								}
							}	
						}
					}

					#region Connection Update

					onDeviceInitialized(10006, "Configuring device...");

					#endregion

					#region Set Verbose Error
				
					try
					{
						modem.ExtendedError = true;
					}
					catch(Exception err)
					{
						bugHandler.Log(err, "JCM");
					}

					#endregion

					bugHandler.Log(LogInfoLevel.Detailed, "Beginning SIM memory set...", "JCM");
					modem.SetPreferredPhonebook("SM"); // rel 1.4.0.0
					bugHandler.Log(LogInfoLevel.Detailed, "End SIM memmory set...", "JCM");

					// Continue only if windows phone did not register that there is no PIN inserted,
					// or that PIN and SIM deck is available.
					if(!simState.getStatus(SIMStateType.PIN) && !simState.getStatus(SIMStateType.SIMHasDeck) ||
						simState.getStatus(SIMStateType.PIN) && simState.getStatus(SIMStateType.SIMHasDeck))
					{
						bugHandler.Log(LogInfoLevel.Detailed, "Treo Searching for network...", "JCM");

						#region Connection Update

						onDeviceInitialized(10007, "Searching for network...");

						#endregion

						#region Conditionally initialize device for network only if conditions are met

						initializeForNetwork();

						#endregion
					}

					// Attach the model Id to the device. Only if not explicitly set via custom keys.
					if (strModelId == null || strModelId == string.Empty)
						strModelId = modem.ModelID;

					device.Driver = strModelId;	
				

					#region Start thread

					bugHandler.Log(LogInfoLevel.Detailed, "Beginning treo thread...", "JCM");
					startThread();
					thrdTreo.Start();

					#endregion

#region Set device open and Done

					processingStatus = true;

				}
				else
				{
					processingStatus = true;
				}

				#endregion
			}			
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}	
			finally
			{
				#region Lock up with device

				Monitor.Enter(this);

				#endregion

				isCriticalActRunning = false;
				isReady = processingStatus;

				#region Release device to thread

				Monitor.Exit(this);

				#endregion

				if(isReady == true)
				{
					bugHandler.Log(LogInfoLevel.Detailed, "Device opened...", "JCM");
					onDeviceInitialized(10004, "Device successfully opened.");
				}
			}

			return processingStatus;
		}

		/// <summary>
		/// Closes the device.
		/// </summary>
		/// <returns>True if successful; false otherwise.</returns>
		public override bool CloseDevice()
		{
			bool bClosed = false;

			try
			{
				#region Lock up with device

				Monitor.Enter(this);

				#endregion

				isCriticalActRunning = true;

				#region Release device to thread

				Monitor.Exit(this);

				#endregion

				try
				{
					bugHandler.Log(LogInfoLevel.Detailed, "Treo Thread State ..." + thrdTreo.ThreadState, "JCM");

					if ((thrdTreo.ThreadState & ThreadState.Running) == ThreadState.Running)
						stopThread();

					if ((thrdTreo.ThreadState & ThreadState.Unstarted) != ThreadState.Unstarted) // only a started thread can be joined
					{
						shutdownDevice.Set();
						if (!thrdTreo.Join(5000)) // give 5 seconds to wind down
						{
							bugHandler.Log(LogInfoLevel.Detailed, "Aborting Thread...", "JCM");
							thrdTreo.Abort();
							thrdTreo.Join(5000);
						}
						else
						{
							bugHandler.Log(LogInfoLevel.Detailed, "Treo thread terminated normally.", "JCM");
						}
					}
				}
				catch(Exception err)
				{
					bugHandler.Log(err, "JCM");
				}

				if (shutdownDevice != null)
					shutdownDevice.Close();

				try
				{
					rasCon.TrafficOccurred -= new TrafficOccurredDelegate(onRASTrafficOccurred);
					rasCon.Dispose();
					bugHandler.Log(LogInfoLevel.Detailed, "Treo RAS connection disposed.", "JCM");

					modem.Write("AT+CGATT=0", 500);
					bugHandler.Log(LogInfoLevel.Detailed, "Treo GPRS detached", "JCM");

					modem.Close();
					modem.Dispose();
				
					bClosed = true;
				}
				catch(Exception err)
				{
					bugHandler.Log(err, "JCM");
				}
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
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

			return bClosed;
		}

        /// <summary>
        /// Pause the device.
        /// </summary>
        /// <returns>True if successful; false otherwise.</returns>
		public override bool PauseProcess()
		{
			bool bPaused = false;

			try
			{
				bPaused = true;
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
			}

			return bPaused;
		}


        /// <summary>
        /// Resume the device.
        /// </summary>
        /// <returns>True if successful; false otherwise.</returns>

		public override bool ResumeProcess()
		{
			return false;
		}

		/// <summary>
		/// Refreshes the data for the device.
		/// </summary>
		public override void RefreshDeviceData()
		{
			bool bLocked = false;

			try
			{
				if (!isCriticalActRunning && isReady)
				{
					#region Lock up with device

					Monitor.Enter(this);

					#endregion

					isCriticalActRunning = true;

					#region Release device to thread

					Monitor.Exit(this);

					#endregion

					if(device != null)
					{
						try
						{
							if (System.Threading.Monitor.TryEnter(modem, 5000))
							{
								bLocked = true;

								if (strManufacturer == null || strManufacturer == string.Empty)
									strManufacturer = modem.ManufacturerID;

								if (strModelId == null || strModelId == string.Empty)
									strModelId = modem.ModelID;

								if (strRevId == null || strRevId == string.Empty)
									strRevId = modem.RevisionNumber;

								if (strSerialNo == null || strSerialNo == string.Empty)
									strSerialNo = modem.SerialNumber;

								if (device.Name.Trim().Length == 0)
									device.Name = "Sony Ericsson";
								if (device.DescriptiveName.Trim().Length == 0)
									device.DescriptiveName = "Sony Ericsson";
								if (((PCCardModem)device).IMEINo.Trim().Length == 0)
									((PCCardModem)device).IMEINo = strSerialNo;
							}
							// else don't adjust values

						}
						catch(Exception err)
						{
							bugHandler.Log(err, "JCM");
						}
						finally
						{
							#region Release modem to thread

							if (bLocked)
								Monitor.Exit(modem);
							
							#endregion
						}

						device.Driver = strModelId;
						device.Manufacturer = strManufacturer;
						device.Firmware = strRevId;

					}
				}
			}
			catch(Exception err)
			{
				bugHandler.Log(err, "JCM");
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
		}

		#endregion	
	}
}
