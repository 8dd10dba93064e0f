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
		#region IPhonebook Members

		/// <summary>
		/// Sets the active phone book.
		/// </summary>
		/// <param name="memory">Memory type.</param>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="Exception">On error.</exception>
		public bool SetActiveMemory(string memory)
		{
			bool bCmdOK, bReturn;
			bCmdOK = bReturn = false;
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

						bCmdOK = modem.SetPreferredPhonebook(memory);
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

				if(bCmdOK)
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

		/// <summary>
		/// Gets the phone book settings.
		/// </summary>
		/// <returns>Settings.</returns>
		/// <exception cref="Exception">On error.</exception>
		public PhonebookMemory GetMemorySettings()
		{
			PhonebookMemory pbMem = null;
			int used, total;
			used = total = 0;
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

						modem.GetPreferredPhonebook(phoneBook, ref used, ref total);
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

				pbMem = new PhonebookMemory("", used, total);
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

			if (pbookSummary == null)
				pbookSummary = pbMem;
		
			return pbMem;			
		}


		/// <summary>
		/// Saves a phone book entry.
		/// </summary>
		/// <param name="newEntry">Entry to save.</param>
		/// <returns>Id of saved entry.</returns>
		/// <exception cref="Exception">On error.</exception>
		public bool SaveEntry(PhonebookEntry newEntry)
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

				try
				{
					// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

					if (System.Threading.Monitor.TryEnter(modem, 5000))
					{
						bLocked = true;

						modem.WriteEntry(newEntry);
						bReturn = true;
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

			return bReturn;			
		}


		/// <summary>
		/// Deletes a phone book entry.
		/// </summary>
		/// <param name="index">Index of entry to delete.</param>
		/// <returns>True if successful; false otherwise.</returns>
		/// <exception cref="Exception">On error.</exception>
		public bool DeleteEntry(int index)
		{
			return true;
		}


		/// <summary>
		/// Gets all of the entries.
		/// </summary>
		/// <returns>Collection of entries.</returns>
		/// <exception cref="Exception">On error.</exception>
		public PhonebookCollection GetEntries()
		{
			PhonebookCollection entries = null;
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

				#region Critical Loop

				try
				{
					// Add in timeout to deal with deadlock condition since no time-based APIs for Monitor in .NET compact edition

					if (System.Threading.Monitor.TryEnter(modem, 5000))
					{
						bLocked = true;

						// Must have get summary information before calling read.
						// This method is being called individually in case we're being called directly and
						//	not through read process.
						if (pbookSummary == null)
							GetMemorySettings();

						if (pbookSummary != null)
							entries = modem.ReadEntries(pbookSummary.TotalLocations);
						else
							bugHandler.Log(LogInfoLevel.Detailed, "Unable to retrieve memory settings.","JCM");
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

			return entries;			
		}
		
		#endregion

		#region IBandSelection Members

		/// <summary>
		/// Gets the collection of supported bands.
		/// </summary>
		public BandsCollection SupportedBands
		{
			get
			{
				string resultValue;
				int actualBand;
				bool bLocked = false;
				resultValue = "";

				if(bands == null)
				{	
					actualBand = 4; // default to dual band
					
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

								resultValue = modem.Write("AT_OSBM?");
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

						Thread.Sleep(1000);

						if(resultValue.Trim().Length > 1) // e.g. 0, 1, 2, 3, 4
						{
							resultValue = resultValue.Substring(resultValue.Length - 1, 1);

							try
							{
								actualBand = int.Parse(resultValue);
							}
							catch(Exception){}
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

					// Create local collection to return
					bands = new BandsCollection();
				
					// Names here are arbitrary.
					// Reference: AT+OSBM Spec from Sony Ericsson. ok.
					bands.Add(new Band("EGSM", 1, actualBand == 1));
					bands.Add(new Band("DCS", 2, actualBand == 2));
					bands.Add(new Band("PCS", 3, actualBand == 3));
					bands.Add(new Band("EGSM/PCS GSM900-DCS1800", 4, actualBand == 4));
					bands.Add(new Band("EGSM/PCS GSM900-PCS1800", 5, actualBand == 5));
				}

				return bands;
			}
		}
	
		
		/// <summary>
		/// Gets the active band.
		/// </summary>
		public Band ActiveBand
		{
			get
			{
				return null;
			}
		}

	
		/// <summary>
		/// Selects the given band.
		/// </summary>
		/// <param name="newBand">Band to select.</param>
		/// <returns>True if successful; false otherwise.</returns>
		public bool SelectBand(Band newBand)
		{
			return false; // no modem support
		}

		#endregion
	}
}
