/*
 * Integration tests that drive DatabaseManager against the database given by the SqlServerStandIn
 * class fixture, and read tables back through SqlServerStandIn.Rows, which the asserts show
 * returns each row's columns joined by '|'. xUnit shares one fixture among all tests of a class,
 * so each test uses its own device and collector names to keep its rows apart from the others.
 * DatabaseManagerListTests seeds scan ranges, credentials and a collector in its constructor, then
 * checks the list and XML readers against them.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using GarraNor.Data;
using GarraNor.Data.Contracts;
using Xunit;

namespace GarraNor.Tests
{
    public class DatabaseManagerTests : IClassFixture<SqlServerStandIn>
    {
        private readonly DatabaseManager Manager;

        public DatabaseManagerTests(SqlServerStandIn Server)
        {
            // xUnit builds a new test class instance for each test, so every test gets a fresh
            // manager over the shared connection string.
            Manager = new DatabaseManager(Server.ConnectionString, DatabaseManager.DatabaseType.MSSql);
        }

        /// <summary>
        /// Every field is typed System.String, in the order given, so each FieldData row must list
        /// its values in that same order.
        /// </summary>
        private static CollectorField[] Fields(params string[] Names)
        {
            return Names.Select(name => new CollectorField { FieldName = name, FieldType = "System.String" }).ToArray();
        }

        /// <summary>
        /// Returns one string per row, its columns joined by '|', for example "3|7|1".
        /// </summary>
        private List<string> Rows(string Sql)
        {
            return SqlServerStandIn.Rows(Manager, Sql);
        }

        [Fact]
        public void AddOrUpdateDeviceStoresTheDeviceAndOneSetOfValuesPerRowThenReplacesThem()
        {
            // Two addresses let both lookups by IP be checked, and CredentialID 7 is expected to
            // land in Devices.CredentialSet.
            Device device = new Device { Name = "HOST-A", SiteID = 3, IPAddress = new[] { "127.0.0.2", "127.0.0.12" }, Credentials = new Credential { CredentialID = 7 } };
            Collector collector = new Collector { Name = "Disks", WMINamespace = "Win32_LogicalDisk", WhereClause = "DriveType = 3", Fields = Fields("DeviceID", "Size") };
            // The single quote in "it's 200" checks that such a value is stored unchanged.
            collector.FieldData = new[] { new object[] { "C:", "100" }, new object[] { "D:", "it's 200" } };

            Manager.AddOrUpdateDevice(device, collector);

            long deviceId = Manager.GetDeviceIdByName("HOST-A");
            Assert.NotEqual(0, deviceId);
            Assert.Equal(deviceId, Manager.GetDeviceIdByIP("127.0.0.12"));
            // The CASE turns a set UpdateTimestamp into 1, so the row reads
            // SiteID|CredentialSet|timestamp-set, here 3|7|1.
            Assert.Equal(new[] { "3|7|1" }, Rows("SELECT SiteID, CredentialSet, CASE WHEN UpdateTimestamp IS NULL THEN 0 ELSE 1 END FROM Devices WHERE DeviceID = " + deviceId));
            Assert.Equal(new[] { "127.0.0.12", "127.0.0.2" }, Rows("SELECT IPAddress FROM IPAddresses WHERE DeviceID = " + deviceId + " ORDER BY IPAddress"));
            Assert.Equal(new[] { "Disks|Win32_LogicalDisk|DriveType = 3" }, Rows("SELECT Name, WMITable, WhereClause FROM Collectors WHERE Name = 'Disks'"));
            Assert.Equal(new[] { "DeviceID", "Size" }, Manager.GetAllFieldIdsForCollector(Manager.GetCollectorId("Disks")).Keys);
            string values = "SELECT f.Name, v.Value FROM FieldValues v JOIN CollectorFields f ON f.FieldID = v.FieldID WHERE v.DeviceID = " + deviceId + " ORDER BY v.ManagedDeviceID, f.Name";
            List<string> rows = Rows(values);
            // Sorted in memory so the expectation does not depend on which collected row received
            // the lower ManagedDeviceID.
            rows.Sort();
            Assert.Equal(new[] { "DeviceID|C:", "DeviceID|D:", "Size|100", "Size|it's 200" }, rows);
            // Each FieldData row gets one ManagedDeviceID shared by all of its values: two rows
            // give two distinct IDs.
            Assert.Equal(2, Rows("SELECT DISTINCT ManagedDeviceID FROM FieldValues WHERE DeviceID = " + deviceId).Count);

            collector.FieldData = new[] { new object[] { "C:", "150" } };
            // A second update with one row must replace the earlier values rather than add to
            // them, so four stored values become two.
            Manager.AddOrUpdateDevice(device, collector);

            // With one managed row left, the query's ordering by field name fixes the output, so
            // no sort is needed here.
            Assert.Equal(new[] { "DeviceID|C:", "Size|150" }, Rows(values));
        }

        [Fact]
        public void RowThatCannotBeStoredFailsTheUpdateAndLeavesNoneOfItsValues()
        {
            Collector collector = new Collector { Name = "Shares", WMINamespace = "Win32_Share", WhereClause = "", Fields = Fields("ShareName", "Path") };
            // The null in the Path column is the value that cannot be stored, and the call is
            // expected to throw.
            collector.FieldData = new[] { new object[] { "C$", null } };

            Assert.ThrowsAny<System.Exception>(() => Manager.AddOrUpdateDevice(new Device { Name = "HOST-C", SiteID = 1, IPAddress = new[] { "127.0.0.6" } }, collector));

            // Only FieldValues for the device's ID are checked, so this holds whether or not the
            // device row itself was kept.
            Assert.Empty(Rows("SELECT Value FROM FieldValues WHERE DeviceID = " + Manager.GetDeviceIdByName("HOST-C")));
        }

        [Fact]
        public void UpdateDeviceTimestampAndCredentialsChangeTheStoredDevice()
        {
            long deviceId = Manager.CreateDevice(new Device { Name = "HOST-B", SiteID = 1, IPAddress = new[] { "127.0.0.5" } });
            // The timestamp is first forced far into the past, so the later check proves that
            // UpdateDeviceTimestamp moved it.
            Manager.Database.ExecuteNonQuery(Manager.Database.GetSqlStringCommand("UPDATE Devices SET UpdateTimestamp = '2001-01-01 00:00:00' WHERE DeviceID = " + deviceId));

            Manager.UpdateDeviceTimestamp(deviceId);
            Manager.UpdateDeviceCredentials(deviceId, 9);

            // 9 is the new credential set, and the CASE gives 1 only if the timestamp now lies
            // past the fixed cutoff.
            Assert.Equal(new[] { "9|1" }, Rows("SELECT CredentialSet, CASE WHEN UpdateTimestamp > '2020-01-01' THEN 1 ELSE 0 END FROM Devices WHERE DeviceID = " + deviceId));
        }

        [Fact]
        public void FailingStatementInATransactionReachesTheCallerAndLeavesNothingBehind()
        {
            // Two fields of one name break the collector's field names' uniqueness on the second insert.
            Collector collector = new Collector { Name = "Broken", WMINamespace = "Win32_Service", WhereClause = "", Fields = Fields("Name", "Name") };

            // A failing statement inside CreateCollector's transaction is expected to surface as
            // the raw SqlException, unlike the unreachable-server case below.
            Assert.Throws<SqlException>(() => Manager.CreateCollector(collector));

            // GetCollectorId gives 0 for a name it cannot find, so the collector row must have
            // gone along with the failed field insert.
            Assert.Equal(0, Manager.GetCollectorId("Broken"));
            // Checks that the first field's insert, which succeeded, was undone as well.
            Assert.Empty(Rows("SELECT FieldID FROM CollectorFields WHERE Name = 'Name'"));
        }

        [Fact]
        public void ServerThatDoesNotAnswerGivesADatabaseException()
        {
            // Connect Timeout=2 keeps the failed connection attempt to the port from FreePort
            // short.
            DatabaseManager manager = new DatabaseManager("Server=127.0.0.1," + SqlServerStandIn.FreePort() + ";User ID=garranor;Password=garranor;Connect Timeout=2", DatabaseManager.DatabaseType.MSSql);

            GarraNorDatabaseException ex = Assert.Throws<GarraNorDatabaseException>(() => manager.GetDeviceIdByName("HOST-A"));
            // The database exception keeps the underlying SqlException as its inner exception.
            Assert.IsType<SqlException>(ex.InnerException);
        }
    }

    public class DatabaseManagerListTests : IClassFixture<SqlServerStandIn>
    {
        private readonly DatabaseManager Manager;

        public DatabaseManagerListTests(SqlServerStandIn Server)
        {
            Manager = new DatabaseManager(Server.ConnectionString, DatabaseManager.DatabaseType.MSSql);
            // From the expected XML, credential columns run ID, user, password, NTLM, domain,
            // Standard, SSH; range 5 is disabled and credential 2 has NTLM off but a domain set.
            foreach (string sql in new[] {
                "INSERT INTO IPScanRanges VALUES (4, 'Lab', '127.0.0.1', '127.0.0.9', 1)",
                "INSERT INTO IPScanRanges VALUES (5, 'Old lab', '127.0.1.1', '127.0.1.9', 0)",
                "INSERT INTO AgentlessCredentials VALUES (1, 'admin', 'secret', 1, 'LAB', 1, 0)",
                "INSERT INTO AgentlessCredentials VALUES (2, 'local', 'pw', 0, 'IGNORED', 0, 1)" })
                Manager.Database.ExecuteNonQuery(Manager.Database.GetSqlStringCommand(sql));
            Manager.CreateCollector(new Collector { Name = "OS", WMINamespace = "Win32_OperatingSystem", WhereClause = "", Fields = new[] { new CollectorField { FieldName = "Caption", FieldType = "System.String" } } });
        }

        [Fact]
        public void ListsReadBackWhatTheTablesHold()
        {
            // Single, because the disabled range 5 is left out of GetScanRanges.
            ScanRange range = Assert.Single(Manager.GetScanRanges());
            Assert.Equal(new object[] { 4, "Lab", "127.0.0.1", "127.0.0.9", true }, new object[] { range.ID, range.SiteName, range.StartIP, range.EndIP, range.Enabled });
            // The XML names differ from the object's: ID becomes SiteID, StartIP becomes
            // StartAddress, EndIP becomes EndAddress.
            Assert.Equal("<scanRanges><range StartAddress=\"127.0.0.1\" EndAddress=\"127.0.0.9\" SiteName=\"Lab\" SiteID=\"4\" Enabled=\"True\" /></scanRanges>",
                Manager.GetScanRangesXml().OuterXml);

            // Non-standard credentials come first; a domain is given only with NTLM.
            Assert.Equal("<credentialsList>"
                + "<credential Username=\"local\" Password=\"pw\" CredentialID=\"2\" NTLM=\"False\" Domain=\"\" SSH=\"True\" Standard=\"False\" />"
                + "<credential Username=\"admin\" Password=\"secret\" CredentialID=\"1\" NTLM=\"True\" Domain=\"LAB\" SSH=\"False\" Standard=\"True\" />"
                + "</credentialsList>", Manager.GetAgentlessCredentialsXml().OuterXml);

            // The collector's ID is read back so that the expected XML can include it; each field
            // carries an empty LinuxCommand element.
            long id = Manager.GetCollectorId("OS");
            Assert.Equal("<collectorList><collector Name=\"OS\" WMITable=\"Win32_OperatingSystem\" WhereClause=\"\" CollectorID=\"" + id + "\">"
                + "<fields><field Name=\"Caption\" Type=\"System.String\"><LinuxCommand></LinuxCommand></field></fields></collector></collectorList>",
                Manager.GetAllCollectorsXml().OuterXml);

            // Read straight from the table to show the disabled range is still stored, with its
            // Enabled bit read back as false.
            DataSet set = Manager.Database.ExecuteDataSet(Manager.Database.GetSqlStringCommand("SELECT SiteName, Enabled FROM IPScanRanges ORDER BY ID"));
            Assert.Equal(new object[] { "Old lab", false }, set.Tables[0].Rows[1].ItemArray);
        }
    }
}
