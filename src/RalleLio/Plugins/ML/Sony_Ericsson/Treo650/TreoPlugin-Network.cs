namespace CyreZo
{
	using System;
	using System.Text.RegularExpressions;
	using System.Threading;

	using Logging;

	/// <summary>
	/// Sony W800i device plugin.
	/// </summary>
	public partial class TreoPlugin : DevicePlugin
	{
		#region INetwork Members

		/// <summary>
		/// Performs an explicit scan for networks. 
		/// </summary>
		/// <returns>Array of available networks.</returns>
		/// <exception cref="Exception">On any error.</exception>
		public Network[] ScanForNetworks()
		{
			Network[] networks = null;
			bool bLocked = false;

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
					// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

					if (System.Threading.Monitor.TryEnter(modem, 5000))
					{
						bLocked = true;

						string sNetworks = modem.Write("AT+COPS=?", 60000).Replace("+COPS: ", ""); // result should look like:
					
                        //+ COPS: (2, " ", " ", "23402"), (1, " ", " ", "23403"), (3, " ", " ", "23410"),
                        //(3, " ", " ", "23415"), (3, " ", " ", "23432"), (3, " ", " ", "23499"), (,
                        //" ", " ", "23402"), (0, " ", " ", "23410"), (0, " ", " ", "23415"), (0, " ",
                        //" ", "23432"), (0, " ", " ", "23499"), , (0 - 4)

						// The following codes are defined in GSM 07.07:

						//     0: unknown
						//     1: available
						//     2: current
						//     3: forbidden

						// when receiving ok from <oper> or missing value
						//     1: Numeric form   e.g., "310170"
						//     2: Short form     e.g., "TMO"

						sNetworks = sNetworks.Substring(0, sNetworks.IndexOf(",,")+1);

						string[] aNetworks = Regex.Split(sNetworks.Replace("(", ""), "\\)," );

						if (aNetworks.Length > 0)
						{
							networks = new Gen3Network[aNetworks.Length];

							int j = 0;
							for (int i = 0; i < aNetworks.Length; i++)
							{
								// Add in: 16/July/2007 rel 1.3.0.0 to filter out arbitrary splits done via Regex.Split above.
								if(aNetworks[i] != null && aNetworks[i].Trim() != string.Empty) 
								{
									string[] aFields = Regex.Split(aNetworks[i].Replace("+COPS: ", ""), "," );

									if (aFields.Length > 0)
									{
										networks[j] = new Gen3Network();

										string sWord = aFields[0].Replace("(", "");
										// state
										//	0 = unknown;
										//	1 = available;
										//	2 = current; - in use
										//	3 = forbidden
										if(sWord == "0")
											networks[j].State = NetworkStateType.Unknown;
										else if(sWord == "1") 
											networks[j].State = NetworkStateType.Available;
										else if(sWord == "2") // In Sony 400F 'Current' means available.
											networks[j].State = NetworkStateType.Available;
										else if(sWord == "3")
											networks[j].State = NetworkStateType.Forbidden;

										// Name
										if (aFields.Length > 1)
										{
											((Gen25Network)networks[j]).Name = Regex.Replace(aFields[1], "\"", "");

											// MCC
											if (aFields.Length > 3)
											{
												// MNC
												sWord = Regex.Replace(aFields[3], "\"", "");

												((Gen25Network)networks[j]).MCC = sWord.Substring(0, 3);
												((Gen25Network)networks[j]).MNC = sWord.Substring(3);
											}
										}
										
										j++;
									}
								}
							}

							Array.Resize(ref networks, j);
						}
					}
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

			return networks;
		}

		#endregion

		#region INetworkSelection Members

		/// <summary>
		/// Network selected notification.
		/// </summary>
		/// <param name="networkType">Network type.</param>
		/// <param name="code">State code of operation.</param>
		/// <param name="message">State description.</param>
		/// <exception cref="Exception">On any error.</exception>
		public event StateChangedDelegate NetworkSelected;

		
		/// <summary>
		/// Gets a reference to the currently selected network.
		/// </summary>
		public Network Selected
		{
			get
			{
				return curNetwork;
			}
		}


		/// <summary>
		/// Gets/sets the selection mode.
		/// </summary>
		public NetworkSelectionMode ModeOfSelection
		{
			get
			{
				return curNetSelMode;
			}
			set
			{
				// No support from modem.
			}
		}


		/// <summary>
		/// Selects the given network.
		/// </summary>
		/// <param name="newNetwork">Network to select.</param>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="Exception">On any error.</exception>
		public bool SelectNetwork(Network newNetwork)
		{
			bool bReturn = false;
			bool bLocked = false;

			try
			{
				#region Lock up with device

				Monitor.Enter(this);

				#endregion

				isCriticalActRunning = true;

				#region Release device to thread

				Monitor.Exit(this);

				#endregion
	
				if(newNetwork is Gen25Network)
				{
					try
					{
						// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

						if (System.Threading.Monitor.TryEnter(modem, 5000))
						{
							bLocked = true;

							string sResult = modem.Write("AT+COPS=1,0,\"" + (((Gen25Network)newNetwork).Name ?? "").Replace("\"", "") + "\"", 20000);
							if(!sResult.StartsWith("OK"))
								sResult = sResult.Substring(sResult.IndexOf("OK")).Trim();

							if(sResult == "OK")
							{
								bReturn = true;
		
								curNetSelMode = NetworkSelectionMode.Manual;

								((Gen25Network)curNetwork).MNC = ((Gen25Network)newNetwork).MNC;
								((Gen25Network)curNetwork).MCC = ((Gen25Network)newNetwork).MCC;
								((Gen25Network)curNetwork).Name = ((Gen25Network)newNetwork).Name;
								curNetwork.State = NetworkStateType.Available;
								((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.High;

								onNetworkStateChanged(10602, "Network available.", curNetwork.State);
							}
						}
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

			return bReturn;
		}

		#endregion

		#region Events

		/// <summary>
		/// Traffic notification.
		/// </summary>
		/// <param name="networkType">Network type.</param>
		/// <param name="sentbytes">Number of bytes sent.</param>
		/// <param name="recdbytes">Number of bytes received.</param>
		/// <exception cref="Exception">On any error.</exception>
		public event TrafficOccurredDelegate TrafficOccurred;

		#endregion

		#region INetworkState Members

		/// <summary>
		/// Gets or sets the active state.
		/// </summary>
		public NetworkStateType ActiveState
		{
			get
			{
				return curNetwork.State;
			}
			set
			{
				throw new ZMException(10601, "Not implemented.");
			}
		}

		#endregion

		#region Events

		/// <summary>
		/// State changed notification.
		/// </summary>
		/// <param name="networkType">Network type.</param>
		/// <param name="code">State code of operation.</param>
		/// <param name="message">State description.</param>
		/// <param name="newState">New state of network.</param>
		/// <exception cref="Exception">On any error.</exception>
		public event NetworkStateChangedDelegate NetworkStateChanged;

		#endregion		
		
		#region IRadio Members

		/// <summary>
		/// Gets or sets power status.
		/// </summary>
		public bool Enabled
		{
			get
			{
				return enabled;
			}
			
			set
			{
				bool bLocked = false;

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
						// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

						if (System.Threading.Monitor.TryEnter(modem, 5000))
						{
							bLocked = true;

							modem.Power = value;
							enabled = value;
						}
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

					if(!value)
					{
						Thread.Sleep(2000);

						curNetwork.State = NetworkStateType.Unavailable;
						onSignalStrengthChanged(SignalStrengthType.None); // REL 1.0.0.11
						Thread.Sleep(500);
						
						onNetworkStateChanged(10603, "Network unavailable due to power off.", curNetwork.State);
					}
					else if (value == true)
					{
						try
						{
							#region Smart Pc re-connection logic

							// Wait a bit to finish poweron-up activities
							Thread.Sleep(2000);

							// Reconnect to the network which was registered.
							if (System.Threading.Monitor.TryEnter(modem, 5000))
							{
								bLocked = true;
								
								modem.Write("AT+COPS=0,0", 4000);
							}
							
							Thread.Sleep(7000);

							#endregion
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
		}

		#endregion

		#region ISIM Members


		/// <summary>
		/// Gets or sets SIM card status.
		/// </summary>
		public SIMStateTypes SIMStatus
		{
			get
			{
				return simState;
			}
			set
			{
				simState = value;
			}
		}


		/// <summary>
		/// SIM security event notification.
		/// </summary>
		/// <param name="networkType">Network type.</param>
		/// <param name="code">Code of operation.</param>
		/// <param name="message">Message descripting the instance.</param>
		/// <exception cref="Exception">On any error.</exception>
		public event StateChangedDelegate SIMSecurityEventOccurred;

		/// <summary>
		/// Enables or disables credentials.
		/// </summary>
		/// <param name="enabled">Enabled or disabled.</param>
		/// <param name="pinValue">PIN to set for credentials.</param>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="Exception">On any error.</exception>
		public bool EnableCredentials(bool enabled, string pinValue)
		{
			bool bCmdOK = false;
			bool bLocked = false;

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
					// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

					if (System.Threading.Monitor.TryEnter(modem, 5000))
					{
						bLocked = true;

						modem.SetSIMLock(pinValue, enabled);
						bCmdOK = true;
					}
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

				if(bCmdOK == true)
				{
					if(enabled == true)
					{
						simState.setStatus(SIMStateType.PIN, true);
						simState.setStatus(SIMStateType.SIMHasDeck, true);
						simState.setStatus(SIMStateType.PUK, false);
						simState.setStatus(SIMStateType.LockedPIN, false);
					}
					else
					{
						simState.setStatus(SIMStateType.PIN, false);
						simState.setStatus(SIMStateType.SIMHasDeck, false);
						simState.setStatus(SIMStateType.PUK, false);
						simState.setStatus(SIMStateType.LockedPIN, false);
					}
				}
				else
				{
					simState.setStatus(SIMStateType.PIN, false);
					simState.setStatus(SIMStateType.SIMHasDeck, false);
					simState.setStatus(SIMStateType.PUK, false);
					simState.setStatus(SIMStateType.LockedPIN, false);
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

			return bCmdOK;
		}

		
		/// <summary>
		/// Enters credentials.
		/// </summary>
		/// <param name="currentPINPUK">Current PIN or PUK.</param>
		/// <param name="newPIN">New PIN.</param>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="Exception">On any error.</exception>
		public bool EnterCredentials(string currentPINPUK, string newPIN)
		{
			bool bReturn = false;
			bool bPINreq = false;

			bool bLocked = false;

			try
			{
				#region Lock up with device

				Monitor.Enter(this);

				#endregion

				isCriticalActRunning = true;

				#region Release device to thread

				Monitor.Exit(this);

				#endregion

				object returnVal = null;

				// Note: New method
				// Do the cheking and do unlock with given numbers
				if(simState.getStatus(SIMStateType.PUK))
				{
					try
					{
						// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

						if (System.Threading.Monitor.TryEnter(modem, 5000))
						{
							bLocked = true;

							returnVal = modem.Pin(ATCommandType.Set, currentPINPUK, newPIN);
							bPINreq = true;		
						}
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
				}
				else if(simState.getStatus(SIMStateType.PIN))
				{
					try
					{
						// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

						if (System.Threading.Monitor.TryEnter(modem, 5000))
						{
							bLocked = true;

							returnVal = modem.Pin(ATCommandType.Set, currentPINPUK, null);
							bPINreq = false;
						}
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
				}

				if(returnVal != null)
				{
					if(returnVal.ToString().IndexOf("OK") >= 0)
					{
						bReturn = true;

						if(bPINreq == false)
						{
							simState.setStatus(SIMStateType.PIN, true);
							simState.setStatus(SIMStateType.SIMHasDeck, true);
							simState.setStatus(SIMStateType.PUK, false);
							simState.setStatus(SIMStateType.LockedPIN, false);
						}
						else
						{
							simState.setStatus(SIMStateType.PIN, true);
							simState.setStatus(SIMStateType.SIMHasDeck, true);
							simState.setStatus(SIMStateType.PUK, false);
							simState.setStatus(SIMStateType.LockedPIN, false);
						}

					}
					else
					{
						simState.setStatus(SIMStateType.PIN, true);
						simState.setStatus(SIMStateType.SIMHasDeck, false);
						simState.setStatus(SIMStateType.PUK, false);
						simState.setStatus(SIMStateType.LockedPIN, false);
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

			return bReturn;
		}

		
		/// <summary>
		/// Changes current credentials.
		/// </summary>
		/// <param name="currentPIN">Current PIN of the device.</param>
		/// <param name="newPIN">New PIN.</param>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="Exception">On any error.</exception>
		public bool ChangeCredentials(string currentPIN, string newPIN)
		{
			bool bCmdOK = false;
			bool bReturn = false;

			bool bLocked = false;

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
					// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

					if (System.Threading.Monitor.TryEnter(modem, 5000))
					{
						bLocked = true;

						modem.ChangePIN(currentPIN, newPIN);
						bCmdOK = true;		
					}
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

				if(bCmdOK == true)
				{
					bReturn = true;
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

			return bReturn;
		}

		#endregion		

		#region IWirelessNetworkState Members

		/// <summary>
		/// Signal strength changed notificataion.
		/// </summary>
		/// <param name="networkType">Network type.</param>
		/// <param name="enNewRssi">New signal strength.</param>
		/// <exception cref="Exception">On any error.</exception>
		public event SignalStrengthDelegate SignalStrengthChanged;

		#endregion

		#region ISwitchableNetwork Members

		/// <summary>
		/// Switches the network of the device.
		/// </summary>
		/// <param name="newNetworkType">New network type.</param>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="Exception">On any error.</exception>
		public bool SwitchNetwork(NetworkType newNetworkType)
		{
			throw new ZMException(10801, "Not implemented.");
		}

		/// <summary>
		/// Gets the currently active network for the device.
		/// </summary>
		public NetworkType ActiveType
		{
			get
			{
				return NetworkType.PCCardGSM;
			}
		}
		
		/// <summary>
		/// Network switched notification.
		/// </summary>
		/// <param name="newNetworkType">New network type.</param>
		/// <param name="code">State code of operation.</param>
		/// <param name="message">State description.</param>
		/// <exception cref="Exception">On any error.</exception>
		public event StateChangedDelegate NetworkSwitched;

		#endregion
	}
}
