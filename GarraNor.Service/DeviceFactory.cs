using System;
using System.Collections.Generic;
using System.Text;

using System.Net;
using System.Management;

using GarraNor.Data;
using GarraNor.Data.Contracts;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace GarraNor.Service
{
    /// <summary>
    /// Probes one address and builds a Device from it. SetCredentialsList must be called before
    /// GetDevice reaches a Windows scan.
    /// </summary>
    public class DeviceFactory
    {
        private Credential[] CredentialList;

        public void SetCredentialsList(Credential[] CredentialList)
        {
            this.CredentialList = CredentialList;
        }

        /// <summary>
        /// Tries each credential in list order until one connects over WMI. It then replaces the
        /// device's single scanned address with every address the host reports. It always throws
        /// when no credential connects, including when the list is empty.
        /// </summary>
        private Device WindowsScan(Device Device)
        {
            string name = string.Empty;
            ManagementScope scope = null;

            // Attempt to connect to the scan target with the various credentials
            // collected. If we run out of credentials and get zero success, we
            // give up and consider the connected device non-windows.

            ConnectionOptions options;
            bool success = false;
            foreach (Credential Cred in this.CredentialList)
            {
                // Assemble a set of connection options
                options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;

                // Populate with a username/password combo
                options.Username = Cred.Username;
                options.Password = Cred.Password;

                // Also populate the windows NTLMDOMAIN if ntlm says to.
                if (Cred.NTLM && Cred.Domain != string.Empty && Cred.Domain != null)
                {
                    options.Authority = "NTLMDOMAIN:" + Cred.Domain;
                }

                // Assemble a new management scope. The device's first IP address
                // is the agentless scan target. /root/cimv2 is the default WMI
                // namespace.
                scope = new ManagementScope("\\\\" + Device.IPAddress[0] + "\\root\\cimv2", options);

                // Attempt to connect
                try
                {
                    // Only an access-denied failure moves on to the next credential. Any other
                    // failure aborts the scan of this device. The COMException handler has to stay
                    // ahead of the general one, because C# rejects a catch of a derived type
                    // placed after its base.
                    scope.Connect();
                    success = true;
                    // The service later reads Credentials.Standard and Credentials.CredentialID
                    // from the device, so the credential that worked is recorded here.
                    Device.Credentials = Cred;
                }
                catch (System.UnauthorizedAccessException)
                {
                    // Keep looping through our credentials.
                    continue;
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    // Un-windows related COM exception.
                    throw new ApplicationException("A COM exception has occured, " + Device.IPAddress[0] + " is probably not a Windows device. Exception Message: " + ex.Message, ex);
                }
                catch (Exception ex)
                {
                    // The device didn't respond to the port 135/ MS RPC scanners
                    throw new DeviceConnectFailedException("Could not connect to destination WMI tables on device " + Device.IPAddress[0] + ". It either did not respond or the RPC service was unavilable. Consider installing an agent on this device.", ex);
                }
                // Reached only after a successful connect, so the first working credential wins
                // and the rest are never tried.
                break;
            }

            if (!success)
            {
                throw new DeviceCredentialsFailedException("Tried all known credentials and failed. This device (" + Device.IPAddress[0] + ") is probably not using any of the supplied credentials or no credentials were supplied.");
            }

            // Assemble a object query that allows us to request data from the Win32_ComputerSystem object.
            // A ObjectQuery is the equiv of a SQL statement for WMI.
            ObjectQuery query = new ObjectQuery("SELECT Name FROM Win32_ComputerSystem");

            // Assemble a searcher. This allows us to search
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

            // Execute
            ManagementObjectCollection collection = searcher.Get();

            // For each item in the name data, get the computer name.
            foreach (ManagementObject item in collection)
            {
                // If several rows come back, the last one wins. With no rows the name stays empty.
                name = item["Name"].ToString();
            }

            // Now FInd out what the IP addresses of this device are, because we only contacted
            // it by ONE, and the host might have more.

            // Construct a collector item for this
            List<CollectorField> fields = new List<CollectorField>();

            CollectorField field = new CollectorField();
            field.FieldName = "IPAddress";
            field.FieldType = typeof(string).FullName;
            fields.Add(field);

            // This query runs against the device while IPAddress still holds only the scanned
            // address. IPAddress is overwritten only after the query completes.
            Collector localCollector = new Collector();
            localCollector.Fields = fields.ToArray();
            localCollector.Name = "NetworkAddress";
            localCollector.WMINamespace = "Win32_NetworkAdapterConfiguration";

            // "RUN IT!"
            Collector CollectedData = CollectorFactory.GetCollector(localCollector, Device);

            // Iterate over each row of field data.
            List<string> values = new List<string>();

            foreach (object[] row in CollectedData.FieldData)
            {
                // Run the row of data through a function that will split IP
                // addresses on , and ;
                foreach (Object data in row)
                {
                    string s = data.ToString();
                    values.AddRange(s.Split(",;".ToCharArray()));
                }
            }

            // Remove undesirables from the list.
            values.RemoveAll(new Predicate<string>(BogusIP));

            // Populate Device fields.
            Device.IPAddress = values.ToArray();
            Device.Name = name;

            // Done.
            return Device;
        }

        private Device UNIXScan(Device Device)
        {
            // UNIX hosts always end here, so RunScanForRange logs them as unsupported and moves
            // on.
            throw new ScanTypeNotSupportedException("UNIX scanning is not supported yet.");
        }

        /// <summary>
        /// Throws DevicePingTimeoutException when the address does not answer either ping.
        /// </summary>
        public Device GetDevice(string IPAddress, int Timeout)
        {
            // Get Started. Ping the device.
            if (!this.PingDevice(IPAddress, Timeout))
            {
                throw new DevicePingTimeoutException("Device at (" + IPAddress + ") did not respond to a ping within the timeout period of " + Timeout + " ms.");
            }

            // Ping was sucessful at this point... Create a lightweight device object from the ip.
            Device d = new Device();
            d.IPAddress = new string[] { IPAddress };

            // Now identify whether it is windows or unix. Windows by default responds to TCP port 135 (MS RPC), 

            try 
            {
                // An open port 22 classifies the host as UNIX. Any SocketException, whether
                // refused or timed out, falls through to the Windows scan. This blocking connect
                // waits on the system's own connect timeout, not on Timeout.
                using (TcpClient tcp = new TcpClient())
                {
                    tcp.Connect(IPAddress, 22);
                    tcp.Close();
                }
                
                // If we did NOT throw an exception, the connection to port 22 (SSH) WAS successful, but we
                // can't do anything besides run agentless.
                d.Method = Device.ConnectionMethod.UNIX;

                // Finish...
                return UNIXScan(d);
            }
            catch(SocketException)
            {
                // Windows
                d.Method = Device.ConnectionMethod.Windows;

                // Finish...
                return WindowsScan(d);
            }
        }

        /// <summary>
        /// Makes two attempts, each waiting up to Timeout ms. A silent address therefore costs up
        /// to about twice the timeout, e.g. 1000 ms with the 500 ms default.
        /// </summary>
        private bool PingDevice(string IPAddress, int Timeout)
        {
            Ping p = new Ping();
            PingOptions opts = new PingOptions();
            opts.DontFragment = true;

            string data = "The quick brown fox jumped over the lazy dog.";
            for (int n = 0; n < 2; n++)
            {
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                PingReply reply = p.Send(IPAddress, Timeout, buffer, opts);
                if (reply.Status == IPStatus.Success)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Filters only these two literal values. Other loopback or link-local addresses, and empty
        /// strings, are kept.
        /// </summary>
        private bool BogusIP(string s)
        {
            if (s == "0.0.0.0" || s == "127.0.0.1")
                return true;
            return false;
        }
    }
}
