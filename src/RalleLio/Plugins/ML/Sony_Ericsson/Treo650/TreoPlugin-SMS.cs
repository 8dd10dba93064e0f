using System;
using System.Threading;

using Logging;
using ModemManager.ATBasedModem;
using ModemManager.GSM;
using ModemManager.Phonebook;
using ModemManager.SMS;

namespace CyreZo
{
	/// <summary>
	/// Sony W800i device plugin.
	/// </summary>
	public partial class TreoPlugin : DevicePlugin
	{
		#region ISMS Members
		
		/// <summary>
		/// Deletes an SMS from the device.
		/// </summary>
		/// <param name="index">Index of the SMS message.</param>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="Exception">On error.</exception>
		public bool DeleteSMS(int index)
		{
			throw new ZMException(50401, "Delete SMS not implemented.");
		}

		
		/// <summary>
		/// Gets or sets the SMS settings on the device.
		/// </summary>
		public SMSSettings Settings
		{
			get
			{
				if(smsConfigured == false)
					ConfigureSMS();

				return smsConfig;
			}
			set
			{
				SMSSettings newConfig = value;

				#region Ready to write
		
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

							// Service center number
							modem.ServiceCentreNo = newConfig.ServiceCentreNo;
				
							// Message type
							// 17 = deliver message
							// 49(decimal) = 31(Hex) 0011 0001 binary = receive message
							if(newConfig.RequestSMSDelivery)
							{									
								// Message class
								switch(newConfig.MessageClass)
								{
									case 0:
										modem.SetSMSTextModeSettings(17, newConfig.ValidityPeriod, 0, 240);
										break;
									case 1:
										modem.SetSMSTextModeSettings(17, newConfig.ValidityPeriod, 0, 241);
										break;
									case 2:
										modem.SetSMSTextModeSettings(17, newConfig.ValidityPeriod, 0, 242);
										break;
									case 3:
										modem.SetSMSTextModeSettings(17, newConfig.ValidityPeriod, 0, 243);
										break;
									default:
										modem.SetSMSTextModeSettings(17, newConfig.ValidityPeriod, 0, 242);
										break;
								}
							}
							else
							{
								// Message class
								switch(newConfig.MessageClass)
								{
									case 0:
										modem.SetSMSTextModeSettings(49, newConfig.ValidityPeriod, 0, 240);
										break;
									case 1:
										modem.SetSMSTextModeSettings(49, newConfig.ValidityPeriod, 0, 241);
										break;
									case 2:
										modem.SetSMSTextModeSettings(49, newConfig.ValidityPeriod, 0, 242);
										break;
									case 3:
										modem.SetSMSTextModeSettings(49, newConfig.ValidityPeriod, 0, 243);
										break;
									default:
										modem.SetSMSTextModeSettings(49, newConfig.ValidityPeriod, 0, 242);
										break;
								}
							}

							// finally
							smsConfig = newConfig;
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

				#endregion
			}
		}

		
		/// <summary>
		/// Deletes all of the SMS messages from the device.
		/// </summary>
		/// <param name="index">Index of the message.</param>
		/// <param name="flagValue">Flags of the message.</param>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="Exception">On error.</exception>
		public bool DeleteAllSMS(int index, SMSFlag flagValue)
		{
			throw new ZMException(50401, "Delete all SMS not implemented.");
		}

		
		/// <summary>
		/// Configures SMS for the device.
		/// </summary>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="Exception">On error.</exception>
		public bool ConfigureSMS()
		{
			bool processingStatus, bLocked;

			processingStatus = bLocked = false;

			try
			{
				#region Ready to read

				#region Lock up with device

				Monitor.Enter(this);

				#endregion

				isCriticalActRunning = true;

				#region Release device to thread

				Monitor.Exit(this);

				#endregion

				if(smsConfigured == false)
				{
					try
					{
						if (System.Threading.Monitor.TryEnter(modem))
						{
							bLocked = true;

							smsConfig.ServiceCentreNo = modem.ServiceCentreNo;					
						
							modem.IsPDU = false;

							// Set Read & Write - SIM
							modem.SetPreferredStore("SM");
						}
						else
						{
							smsConfig.ServiceCentreNo = "ERROR";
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

					if(smsConfig.ServiceCentreNo.IndexOf("ERROR") >= 0 || smsConfig.ServiceCentreNo.IndexOf("CSCA") >= 0)
					{
						smsConfig.ServiceCentreNo = "";
						processingStatus = smsConfigured = false;
					}
					else
						processingStatus = smsConfigured = true;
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

				#region Release device to thread

				Monitor.Exit(this);

				#endregion
			}

			return processingStatus;
		}

        /// <summary>
        /// Gets a SMS message.
        /// </summary>
        /// <returns>SMS message.</returns>
        /// <exception cref="Exception">On error.</exception>
        public SMSInfo ReadSMS(int index)
		{
			throw new ZMException(50401, "Delete all SMS not implemented.");
		}

		
		/// <summary>
		/// Sends an SMS message.
		/// </summary>
		/// <param name="newMessage">New SMS message.</param>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="Exception">On error.</exception>
		public int SendSMS(SMSInfo newMessage)
		{
			int iMsgNos = 0;			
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

				if(smsConfigured == false) //rel 1.1.1
					ConfigureSMS();

				try
				{
					//					Rel 1.8.2.4 - 8/4/2006

					//					Added condition for locking up with a given timeout setting because if target device
					//						is entering sleep mode or is being used for outgoing/incoming traffic, we want
					//						to avoid long delays waiting to access modem to send SMS. Modemmanager locks up
					//						until previous AT command completes, even in asynchronous read mode.

					// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

					if (System.Threading.Monitor.TryEnter(modem, 5000) && smsConfigured == true)
					{
						bLocked = true;

						if(newMessage.TypeOfAddress_Of_Phone.TypeOfNumber == TypOfNum.International)
						{
							iMsgNos = modem.SendMessage(newMessage.PhoneNo, "145", newMessage.Message);
						}
						else
						{
							iMsgNos = modem.SendMessage(newMessage.PhoneNo, "129", newMessage.Message);
						}
					}
					else
					{
						iMsgNos = 0;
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

			return iMsgNos;
		}


		/// <summary>
		/// Sends an SMS message.
		/// </summary>
		/// <param name="newSMS">SMS message in PDU format.</param>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="Exception">On error.</exception>
		public int SendSMS(string newSMS)
		{
			throw new ZMException(50401, "Delete all SMS not implemented.");
		}

		
		/// <summary>
		/// Reads all of the SMS messages.
		/// </summary>
		/// <param name="flagValue">Flag value for the messages.</param>
		/// <returns>Array of SMS messages.</returns>
		/// <exception cref="Exception">On error.</exception>
		public SMSInfo[] ReadAllSMS(SMSFlag flagValue)
		{
			SMSInfo[] messagesInfo = null;
			bool bLocked =  false;

			try
			{
				// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

				if (System.Threading.Monitor.TryEnter(modem, 5000))
				{
					bLocked = true;

					messagesInfo = modem.ReadAllSMS(false,true,false);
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
			
			return messagesInfo;
		}

		
		/// <summary>
		/// Gets the ability to support PDU.
		/// </summary>
		public bool SupportsPDU
		{
			get
			{
				return false;
			}
		}


		/// <summary>
		/// SMS arrived notification.
		/// </summary>
		/// <param name="networkType">Network type.</param>
		/// <param name="messages">Array of SMS messages.</param>
		/// <exception cref="Exception">On any error.</exception>
		public event SMSArrivedDelegate SMSArrived;

		#endregion
	}
}
