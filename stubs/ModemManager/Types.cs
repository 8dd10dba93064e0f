// Replacement for the ModemManager library's SMS, phonebook and band types.
namespace ModemManager.SMS
{
	public enum SMSFlag { Unread }

	public enum TypOfNum { Unknown, International }

	/// <summary>
	/// Type of a phone number's address.
	/// </summary>
	public class TypeOfAddress
	{
		public TypOfNum TypeOfNumber;
	}

	/// <summary>
	/// A short message.
	/// </summary>
	public class SMSInfo
	{
		public string PhoneNo;
		public string Message;
		public TypeOfAddress TypeOfAddress_Of_Phone = new TypeOfAddress();

		/// <summary>
		/// A message to or from the number; a number starting with + is international.
		/// </summary>
		public SMSInfo(string phoneNo, string message)
		{
			PhoneNo = phoneNo;
			Message = message;
			TypeOfAddress_Of_Phone.TypeOfNumber = phoneNo.StartsWith("+") ? TypOfNum.International : TypOfNum.Unknown;
		}
	}

	/// <summary>
	/// SMS settings of the device.
	/// </summary>
	public struct SMSSettings
	{
		public string ServiceCentreNo;
		public bool RequestSMSDelivery;
		public int MessageClass;
		public int ValidityPeriod;
	}
}

namespace ModemManager.Phonebook
{
	using System.Collections.Generic;

	/// <summary>
	/// One place of a phonebook.
	/// </summary>
	public class PhonebookEntry
	{
		public int Index;
		public string Number;
		public string Name;

		public PhonebookEntry(int index, string number, string name)
		{
			Index = index;
			Number = number;
			Name = name;
		}
	}

	public class PhonebookCollection : List<PhonebookEntry>
	{
	}

	/// <summary>
	/// Use of a phonebook memory.
	/// </summary>
	public class PhonebookMemory
	{
		public string Memory;
		public int UsedLocations;
		public int TotalLocations;

		public PhonebookMemory(string memory, int used, int total)
		{
			Memory = memory;
			UsedLocations = used;
			TotalLocations = total;
		}
	}
}

namespace ModemManager.GSM
{
	using System.Collections.Generic;

	/// <summary>
	/// A radio band.
	/// </summary>
	public class Band
	{
		public string Name;
		public int ID;
		public bool Active;

		public Band(string name, int id, bool active)
		{
			Name = name;
			ID = id;
			Active = active;
		}
	}

	public class BandsCollection : List<Band>
	{
	}
}
