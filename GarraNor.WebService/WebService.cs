using System; 
using System.Collections.Generic; 
using System.ServiceModel; 
using System.ServiceModel.Web; 
using GarraNor.Data.Contracts;
using System.Xml;
using System.Configuration;
using GarraNor.Data;
using System.Configuration.Provider; 

namespace GarraNor.WebService 
{ 
	[ServiceBehavior(Namespace = "http://inventory.example/")]
	public class WebService : IWebService 
	{ 
		private DatabaseManager _Database;
		private DatabaseManager.DatabaseType GetDatabaseType()
		{
			// Upper-casing makes the match case-insensitive, so "mssql" is accepted. If DBType is
			// absent, ToUpper throws NullReferenceException.
			string DatabaseTypeFromConfig = ConfigurationManager.AppSettings["DBType"].ToUpper();
			switch(DatabaseTypeFromConfig)
			{
				case "MSSQL":
					return DatabaseManager.DatabaseType.MSSql;
				default:
					throw new NotSupportedException("The supplied database type is either not recognized or not supported.");
			}
		}

		private DatabaseManager GetDatabase()
		{
			// Created on first use and then reused by this instance.
			if (_Database == null)
			{
				_Database = new DatabaseManager(ConfigurationManager.ConnectionStrings["KnowITSQL"].ConnectionString, this.GetDatabaseType());
			}
			return _Database;
		}

		public void AddOrUpdateDevice(GarraNor.Data.Contracts.Device Device, GarraNor.Data.Contracts.Collector Coll) 
		{ 
			//////////////////////////////////////////////////////////////////////////////////////////////////////
			// Compare the xml data received with the scan ranges in the database (ScanRange).
			//  Proceed with data insertion only if the IP address is within a valid scan range.
			//  There are at times quite a few IP addresses associated with a device.  Currently, any single IPAddress
			//  being valid is enough to save the data.
			//////////////////////////////////////////////////////////////////////////////////////////////////////
			if (!DeviceWithinScanRange(Device))
			{
				return;
			}

			// The collector and device must exist before their ids can key the field lookup and
			// update.
			long collectorID = GetDatabase().CreateCollector(Coll); 
			long deviceID = GetDatabase().CreateDevice(Device);
			SortedList<string, long> FieldIDs = GetDatabase().GetAllFieldIdsForCollector(collectorID);
			GetDatabase().UpdateFields(deviceID, collectorID, Coll, FieldIDs);
		}

		private bool DeviceWithinScanRange(Device Device)
		{
			List<ScanRange> ScanRanges = GetDatabase().GetScanRanges();

			// Is there even an IP address to validate ?
			if (Device.IPAddress.Length <= 0)
			{
				return false;
			}

			bool ValidScanRange = false;

			// Stops at the first address that lies in an enabled range.
			for (int i = 0; i < Device.IPAddress.Length && !ValidScanRange; i++)
			{
				// Get the ith IPaddress
				string[] origIPaddr = Device.IPAddress[i].Split(".".ToCharArray(), 4);

				// Only an IPv4 address, of four dotted parts, can lie within a scan range.
				if (origIPaddr.Length != 4)
				{
					continue;
				}

				// Loop through each entry in the scanranges, check whether the IP address is within the range.
				foreach (ScanRange range in ScanRanges)
				{
					// Ip addr within the Scan Range ?
					if (range.Enabled)
					{
						// Bounds are split the same way, so StartIP and EndIP must each have four
						// numeric parts.
						string[] minIP = range.StartIP.Split(".".ToCharArray(), 4);
						string[] maxIP = range.EndIP.Split(".".ToCharArray(), 4);

						// An octet is bound by the range's only while the octets before it equal the range's.
						bool atMin = true, atMax = true;
						for (int j = 0; j < 4; j++)
						{
							// A non-numeric part makes int.Parse throw FormatException out to the
							// caller.
							if ((atMin && int.Parse(origIPaddr[j]) < int.Parse(minIP[j])) || (atMax && int.Parse(origIPaddr[j]) > int.Parse(maxIP[j])))
							{
								break;
							}
							atMin = atMin && int.Parse(origIPaddr[j]) == int.Parse(minIP[j]);
							atMax = atMax && int.Parse(origIPaddr[j]) == int.Parse(maxIP[j]);

							// Reaching the fourth octet without a break means every octet passed.
							if (j == 3)
							{
								// The first matching range in list order sets SiteID on the
								// caller's Device, and CreateDevice then stores it.
								Device.SiteID = range.ID;
								ValidScanRange = true;
							}
						}

						if (ValidScanRange)
						{
							break;
						}
					}
				}
			}

			return ValidScanRange;

		}

		public void UpdateDeviceTimestamp(GarraNor.Data.Contracts.Device Device)
		{
			// Don't update timestamps for invalid scan ranges.
			if (!DeviceWithinScanRange(Device))
			{
				return;
			}
			
			long deviceID = GetDatabase().CreateDevice(Device); 
			GetDatabase().UpdateDeviceTimestamp(deviceID); 
		
		}

		/// <summary>
		/// Unlike the two methods above, this one stores the device without a scan-range check.
		/// </summary>
		public void UpdateDeviceCredentialSet(GarraNor.Data.Contracts.Device Device)
		{
			long deviceID = GetDatabase().CreateDevice(Device);
			GetDatabase().UpdateDeviceCredentials(deviceID, Device.Credentials.CredentialID);
		}

		public long GetDeviceID(GarraNor.Data.Contracts.Device Device) 
		{
			long deviceID = 0;
			// Any failure gives 0.
			try { deviceID = GetDatabase().CreateDevice(Device); }
            catch { }
			return deviceID;
		}

		public string GetCollectorListXML()
		{
			string collectorList = string.Empty;

            // Any failure gives an empty string.
            try
            {
                XmlDocument xmlData = GetDatabase().GetAllCollectorsXml();
                collectorList = xmlData.OuterXml;
            }
            catch { }

			return collectorList;

		}
	} 
} 
