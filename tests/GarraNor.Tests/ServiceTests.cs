/*
 * End-to-end tests. The RunningService fixture copies the built service and its libraries into a
 * temp folder, and rewrites the config for a log folder, the fixture's database and a web endpoint
 * on a free port. It then adds scan ranges and starts the service under mono-service. ServiceTests
 * poll the database, the log files and the SOAP endpoint through WaitUntil, since the service
 * works in the background and gives no signal when a scan ends. Dispose kills the process before
 * releasing the base fixture.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using GarraNor.Data;
using GarraNor.Service;
using Xunit;

namespace GarraNor.Tests
{
    /// The built GarraNor.Service.exe under mono-service, with the shipped config pointed at the SQL Server
    /// stand-in (holding the sample data, a scan range across an octet boundary and seven more ranges, each scanned
    /// by a thread of its own), the sample devices, a free port for the web service and a log that rolls over
    /// after each entry.
    public sealed class RunningService : SqlServerStandIn
    {
        private readonly Process _Service;

        public string Endpoint { get; private set; }

        /// <summary>
        /// Temp folder the service runs in; the log files are searched for under it.
        /// </summary>
        public string Folder { get; private set; }

        public RunningService() : base("stubs/SqlServer/sample-data.sql")
        {
            string dir = Folder = Path.Combine(Path.GetTempPath(), "garranor-service-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            string built = Path.GetDirectoryName(typeof(GarraNorService).Assembly.Location);
            foreach (string file in new[] { "GarraNor.Service.exe", "GarraNor.Service.exe.config", "GarraNor.Data.dll", "GarraNor.WebService.dll", "System.Management.dll" })
                File.Copy(Path.Combine(built, file), Path.Combine(dir, file));

            Endpoint = "http://127.0.0.1:" + FreePort() + "/GarraNor/WebService";

            string configFile = Path.Combine(dir, "GarraNor.Service.exe.config");
            XDocument config = XDocument.Load(configFile);
            config.Descendants("add").Single(e => (string)e.Attribute("key") == "LogFilePath").SetAttributeValue("value", Path.Combine(dir, "logs"));
            // With the size limit at 1, entries spread over several files, which the log search
            // below matches with a wildcard.
            config.Descendants("add").Single(e => (string)e.Attribute("key") == "MaxLogFileSize").SetAttributeValue("value", "1");
            config.Descendants("add").Single(e => (string)e.Attribute("name") == "KnowITSQL").SetAttributeValue("connectionString", ConnectionString);
            // Single() requires the config to hold exactly one endpoint, whose address moves to
            // the free port.
            config.Descendants("endpoint").Single().SetAttributeValue("address", Endpoint);
            config.Save(configFile);

            DatabaseManager manager = new DatabaseManager(ConnectionString, DatabaseManager.DatabaseType.MSSql);
            manager.Database.ExecuteNonQuery(manager.Database.GetSqlStringCommand("INSERT INTO IPScanRanges VALUES (2, 'Lab edge', '127.0.0.255', '127.0.1.1', 1)"));
            // Ranges 3 to 9 each cover 127.0.N.1 to 127.0.N.10, seventy addresses in all.
            for (int range = 3; range <= 9; range++)
                manager.Database.ExecuteNonQuery(manager.Database.GetSqlStringCommand("INSERT INTO IPScanRanges VALUES ({0}, {1}, {2}, {3}, 1)", range, "Lab " + range, "127.0." + range + ".1", "127.0." + range + ".10"));

            // -l:service.lock names mono-service's lock file in the working folder.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--debug -l:service.lock GarraNor.Service.exe") { UseShellExecute = false, WorkingDirectory = dir };
            // Event log writes go to a folder under the temp directory.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "eventlog");
            // The child process gets the device folder through its own environment.
            start.EnvironmentVariables["WMI_STANDIN_DEVICES"] = Path.Combine(Root, "stubs", "System.Management", "devices");
            _Service = Process.Start(start);
        }

        public override void Dispose()
        {
            _Service.Kill();
            base.Dispose();
        }
    }

    public class ServiceTests : IClassFixture<RunningService>
    {
        private readonly RunningService Service;
        private readonly DatabaseManager Manager;

        public ServiceTests(RunningService Service)
        {
            this.Service = Service;
            Manager = new DatabaseManager(Service.ConnectionString, DatabaseManager.DatabaseType.MSSql);
        }

        private static void WaitUntil(Func<bool> Condition)
        {
            // Polls every 500 ms and fails after 120 tries, about a minute.
            for (int tries = 0; !Condition(); tries++)
            {
                Assert.True(tries < 120, "The service did not get there within a minute.");
                Thread.Sleep(500);
            }
        }

        private string Rows(string Sql)
        {
            // Each row is followed by ';', so a whole result set compares as one string, for
            // example "a|1;b|2;".
            return string.Concat(SqlServerStandIn.Rows(Manager, Sql).Select(row => row + ";"));
        }

        [Fact]
        public void InitialScanStoresTheSampleDevicesWithTheirCollectorsValues()
        {
            string values = "SELECT f.Name, v.Value FROM FieldValues v JOIN CollectorFields f ON f.FieldID = v.FieldID JOIN Devices d ON d.DeviceID = v.DeviceID"
                + " WHERE d.Name = 'LAB-WS01' ORDER BY f.Name";
            // Waits until a Size value is stored before comparing the full list.
            WaitUntil(() => Rows(values).Contains("Size|"));

            Assert.Equal("Caption|Microsoft Windows 10 Pro;DeviceID|C:;FreeSpace|120457871360;Size|255465615360;Version|10.0.19045;", Rows(values));
            Assert.Equal("127.0.0.12;127.0.0.2;", Rows("SELECT IPAddress FROM IPAddresses i JOIN Devices d ON d.DeviceID = i.DeviceID WHERE d.Name = 'LAB-WS01' ORDER BY IPAddress"));
            // The device that takes only the non-standard credential is stored with that credential set.
            WaitUntil(() => Rows("SELECT Name FROM Devices").Contains("LAB-SRV02"));
            // Only devices with a set UpdateTimestamp are counted; both are in site 1, LAB-SRV02
            // with credential set 2 and LAB-WS01 with set 1.
            Assert.Equal("LAB-SRV02|1|2;LAB-WS01|1|1;", Rows("SELECT Name, SiteID, CredentialSet FROM Devices WHERE Name LIKE 'LAB-%' AND UpdateTimestamp IS NOT NULL ORDER BY Name"));
            // The range across the octet boundary is scanned up to its end address, where no device answers, and every
            // address of the other ranges is logged, while their threads log at once and the log rolls over.
            string[] addresses = Enumerable.Range(3, 7).SelectMany(range => Enumerable.Range(1, 10).Select(host => "127.0." + range + "." + host)).Concat(new[] { "127.0.1.1" }).ToArray();
            WaitUntil(() =>
            {
                // Opened with FileShare.ReadWrite because the running service may still hold a log
                // file open for writing.
                string log = string.Concat(Directory.GetFiles(Service.Folder, "*StdOut.txt*", SearchOption.AllDirectories).Select(file =>
                {
                    using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        return reader.ReadToEnd();
                }));
                return addresses.All(address => log.Contains("Failed to scan " + address + "."));
            });
        }

        [Fact]
        public void AgentsDeviceIsStoredOnlyInsideAnEnabledScanRange()
        {
            // An IPv6 address is passed over; the range 'Lab edge' crosses an octet boundary.
            foreach (string device in new[] { "AGENT-IN|127.0.0.4", "AGENT-OUT|127.0.1.5", "AGENT-V6|fe80::1|127.0.0.4", "AGENT-EDGE|127.0.1.1" })
            {
                // Hand-built SOAP body for AddOrUpdateDevice with one collector row, Version =
                // 2.1, typed as xs:string.
                string request = "<s:Envelope xmlns:s='http://schemas.xmlsoap.org/soap/envelope/' xmlns:a='http://schemas.microsoft.com/2003/10/Serialization/Arrays'"
                    + " xmlns:d='http://schemas.datacontract.org/2004/07/GarraNor.Data.Contracts'><s:Body><AddOrUpdateDevice xmlns='http://tempuri.org/'>"
                    + "<Device><d:IPAddress>" + string.Concat(device.Split('|').Skip(1).Select(ip => "<a:string>" + ip + "</a:string>")) + "</d:IPAddress><d:Name>" + device.Split('|')[0] + "</d:Name></Device>"
                    + "<Coll><d:FieldData><a:ArrayOfanyType><a:anyType xmlns:i='http://www.w3.org/2001/XMLSchema-instance' xmlns:x='http://www.w3.org/2001/XMLSchema' i:type='x:string'>2.1</a:anyType></a:ArrayOfanyType></d:FieldData>"
                    + "<d:Fields><d:CollectorField><d:FieldName>Version</d:FieldName><d:FieldType>System.String</d:FieldType></d:CollectorField></d:Fields>"
                    + "<d:Name>Agent</d:Name><d:WMINamespace>Win32_Agent</d:WMINamespace><d:WhereClause></d:WhereClause></Coll>"
                    + "</AddOrUpdateDevice></s:Body></s:Envelope>";
                // Retries only while the connection is refused, since the service may not be
                // listening yet; any other failure ends the test.
                WaitUntil(() =>
                {
                    try
                    {
                        using (WebClient client = new WebClient())
                        {
                            client.Headers["Content-Type"] = "text/xml; charset=utf-8";
                            // SOAPAction names the IWebService operation that the request is sent
                            // to.
                            client.Headers["SOAPAction"] = "\"http://tempuri.org/IWebService/AddOrUpdateDevice\"";
                            client.UploadString(Service.Endpoint, request);
                        }
                        return true;
                    }
                    catch (WebException ex) when (ex.Status == WebExceptionStatus.ConnectFailure)
                    {
                        return false;
                    }
                });
            }

            Assert.Equal("AGENT-EDGE|2|Version|2.1;AGENT-IN|1|Version|2.1;AGENT-V6|1|Version|2.1;", Rows("SELECT d.Name, d.SiteID, f.Name, v.Value FROM Devices d"
                + " JOIN FieldValues v ON v.DeviceID = d.DeviceID JOIN CollectorFields f ON f.FieldID = v.FieldID WHERE d.Name LIKE 'AGENT%' ORDER BY d.Name"));
        }
    }
}
