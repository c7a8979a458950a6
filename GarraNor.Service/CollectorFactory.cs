using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Principal;
using GarraNor.Data;
using GarraNor.Data.Contracts;

namespace GarraNor.Service
{
	/// <summary>
	/// Factory class that creates and returns Collector information for a device.
	/// </summary>
	public sealed class CollectorFactory
	{
        #region Public Methods

        /// <summary>
        /// Executes all the collector type charts for a device, and gets all the data associated with the specified settings.
        /// </summary>
        /// <param name="Collector">The collector associated with a device.</param>
        /// <param name="Device">The device for the collector.</param>
        /// <returns>
        /// An array of arrays of strings of the returned data specified in the Collector's fields list.
        /// </returns>
        /// <exception cref="System.NotSupportedException">
        /// If the method is specification is not Windows or UNIX.
        /// </exception>
        public static GarraNor.Data.Contracts.Collector GetCollector(GarraNor.Data.Contracts.Collector Collector, GarraNor.Data.Contracts.Device Device)
        {
            // Only the Windows and UNIX connection methods are handled, and any other value throws
            // NotSupportedException.
            if (Device.Method == GarraNor.Data.Contracts.Device.ConnectionMethod.Windows)
                return GetCollector_Windows(Collector, Device);
            else if (Device.Method == GarraNor.Data.Contracts.Device.ConnectionMethod.UNIX)
                return GetCollector_UNIX(Collector, Device);
            else
                throw new NotSupportedException("The specified device connection method is not supported. This should never happen. If it did, there's a serious problem.");
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Executes all the collector type charts for a Windows device, and gets all the data associated with the specified settings.
        /// </summary>
        /// <param name="Collector">The collector associated with a device.</param>
        /// <param name="Device">The device for the collector.</param>
        /// <returns>
        /// An array of arrays of strings of the returned data specified in the Collector's fields list.
        /// </returns>
        private static GarraNor.Data.Contracts.Collector GetCollector_Windows(GarraNor.Data.Contracts.Collector Collector, GarraNor.Data.Contracts.Device Device)
        {
            ManagementScope scope = null;
            if (Device != null)
            {
                string ipAddress = string.Empty;
                for (int i = 0; (ipAddress == string.Empty || ipAddress == "0.0.0.0") && i < Device.IPAddress.Length; ipAddress = Device.IPAddress[i], i++) ;
                ConnectionOptions options = new ConnectionOptions();
                options.Username = Device.Credentials.Username;
                options.Password = Device.Credentials.Password;
                options.Impersonation = System.Management.ImpersonationLevel.Impersonate;
                // The NTLM authority is set only when a domain is given and the NTLM flag is true.
                // Otherwise the default authority applies.
                if (Device.Credentials.Domain != null && Device.Credentials.Domain != string.Empty && Device.Credentials.NTLM == true)
                    options.Authority = "NTLMDOMAIN:" + Device.Credentials.Domain;

                scope = new ManagementScope("\\\\" + ipAddress + "\\root\\cimv2", options);
                scope.Connect();
            }
            else
                scope = new ManagementScope();

            // Joins the field names with commas, so fields Name and Size give "Name,Size".
            string fieldstring = string.Empty;
            foreach (CollectorField field in Collector.Fields)
                fieldstring += field.FieldName + ",";
            fieldstring = fieldstring.TrimEnd(",".ToCharArray());
            List<object[]> collectorData = new List<object[]>();


            List<object> columnData;

            // WMINamespace is used as the class in FROM, giving for example "SELECT Name,Size FROM
            // Win32_LogicalDisk".
            string queryString = "SELECT " + fieldstring + " FROM " + Collector.WMINamespace;
            if (Collector.WhereClause != string.Empty && Collector.WhereClause != null)
                queryString += " WHERE " + Collector.WhereClause;
            ObjectQuery query = new ObjectQuery(queryString);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            ManagementObjectCollection queryCollection = searcher.Get();
            try
            {
                foreach (ManagementObject item in queryCollection)
                {
                    columnData = new List<object>();
                    bool skipRow = false;
                    foreach (CollectorField field in Collector.Fields)
                    {
                        // A row is dropped entirely if any requested field is null.
                        if (item[field.FieldName] == null)
                        {
                            skipRow = true;
                            break;
                        }

                        // String arrays are flattened into the row, so a row can hold more values
                        // than there are fields.
                        if (item[field.FieldName].GetType() == typeof(string[]))
                            columnData.AddRange((object[])item[field.FieldName]);
                        else
                            columnData.Add(item[field.FieldName].ToString());
                    }

                    if (!skipRow)
                        collectorData.Add(columnData.ToArray());
                }
            }
            
            catch (ManagementException mgmtException)
            {
                // Wraps the WMI error together with the collector name and the query text.
                throw new CollectorFactoryException("Could not get information for Windows collector '" + Collector.Name + "." +
                    "\n Reason: " + mgmtException.Message + "." +
                    "\n Query String: " + queryString);
            }
            // The passed-in collector is filled in place and returned.
            Collector.FieldData = collectorData.ToArray();
            return Collector;
        }

        /// <summary>
        /// Executes all the collector type charts for a UNIX device, and gets all the data associated with the specified settings.
        /// </summary>
        /// <param name="Collector">The collector associated with a device.</param>
        /// <param name="Device">The device for the collector.</param>
        /// <returns>
        /// An array of arrays of strings of the returned data specified in the Collector's fields list.
        /// </returns>
        private static Collector GetCollector_UNIX(GarraNor.Data.Contracts.Collector Collector, GarraNor.Data.Contracts.Device Device)
        {
            // UNIX always throws.
            throw new NotSupportedException("UNIX collectors are not supported yet.");
        }

        #endregion
    }
}
