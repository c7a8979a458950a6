/*
 * Tests of CollectorFactory and DeviceFactory against the sample device files, whose folder the
 * constructor sets in WMI_STANDIN_DEVICES before each test. The collector tests check the WHERE
 * filtering and the error for an unknown field. The device tests check that GetDevice fills in the
 * name and addresses with the credential the device accepts, and that it fails when no credential
 * fits or no Windows device answers.
 */
using System;
using System.IO;
using GarraNor.Data.Contracts;
using GarraNor.Service;
using Xunit;

namespace GarraNor.Tests
{
    /// Scans the sample devices that ship with the System.Management stand-in (stubs/System.Management/devices).
    public class FactoryTests
    {
        /// <summary>
        /// Shared by the tests as the domain account with NTLM that the sample devices accept.
        /// </summary>
        public static readonly Credential Standard = new Credential { CredentialID = 1, Username = "administrator", Password = "Admin#2026", Domain = "LAB", NTLM = true, Standard = true };

        public FactoryTests()
        {
            // Process-wide setting, built from SqlServerStandIn.Root and set anew before every
            // test.
            Environment.SetEnvironmentVariable("WMI_STANDIN_DEVICES", Path.Combine(SqlServerStandIn.Root, "stubs", "System.Management", "devices"));
        }

        private static Collector Disks(params string[] Fields)
        {
            return new Collector { Name = "Disks", WMINamespace = "Win32_LogicalDisk", WhereClause = "DriveType = 3",
                Fields = Array.ConvertAll(Fields, name => new CollectorField { FieldName = name, FieldType = "System.String" }) };
        }

        [Fact]
        public void UnixDeviceCollectorIsNotSupported()
        {
            Device device = new Device { IPAddress = new[] { "127.0.0.9" }, Method = Device.ConnectionMethod.UNIX };

            // Only the connection method matters here, so the Collector is left empty.
            Exception ex = Assert.Throws<NotSupportedException>(() => CollectorFactory.GetCollector(new Collector(), device));
            Assert.Equal("UNIX collectors are not supported yet.", ex.Message);
        }

        [Fact]
        public void GetCollectorAppliesTheWhereClause()
        {
            Device device = new Device { IPAddress = new[] { "127.0.0.2" }, Method = Device.ConnectionMethod.Windows, Credentials = Standard };

            // Only the drive matching DriveType = 3 comes back, as the single row C: with "3".
            Collector collected = CollectorFactory.GetCollector(Disks("DeviceID", "DriveType"), device);

            Assert.Equal(new[] { new object[] { "C:", "3" } }, collected.FieldData);
        }

        [Fact]
        public void FieldThatTheClassLacksGivesACollectorFactoryException()
        {
            Device device = new Device { IPAddress = new[] { "127.0.0.2" }, Method = Device.ConnectionMethod.Windows, Credentials = Standard };

            CollectorFactoryException ex = Assert.Throws<CollectorFactoryException>(() => CollectorFactory.GetCollector(Disks("DeviceID", "Colour"), device));
            // The message carries the WQL that was built: the fields joined by commas with no
            // spaces, then FROM the class and WHERE the clause.
            Assert.Contains("SELECT DeviceID,Colour FROM Win32_LogicalDisk WHERE DriveType = 3", ex.Message);
        }

        [Fact]
        public void GetDeviceReadsNameAndAddressesWithTheCredentialThatFits()
        {
            // The same account without its NTLM domain is refused: the device takes it only as a domain account.
            Credential withoutDomain = new Credential { CredentialID = 2, Username = "administrator", Password = "Admin#2026" };
            DeviceFactory factory = new DeviceFactory();
            factory.SetCredentialsList(new[] { withoutDomain, Standard });

            Device device = factory.GetDevice("127.0.0.2", 500);

            Assert.Equal("LAB-WS01", device.Name);
            Assert.Equal(new[] { "127.0.0.2", "127.0.0.12" }, device.IPAddress);
            // Assert.Same, because the device is expected to keep the very Credential object from
            // the list.
            Assert.Same(Standard, device.Credentials);
            Assert.Equal(Device.ConnectionMethod.Windows, device.Method);
        }

        [Fact]
        public void GetDeviceFailsWhereNoCredentialFitsOrNoWindowsDeviceAnswers()
        {
            DeviceFactory factory = new DeviceFactory();
            factory.SetCredentialsList(new[] { Standard });

            Assert.Throws<DeviceCredentialsFailedException>(() => factory.GetDevice("127.0.0.3", 500));
            ApplicationException ex = Assert.Throws<ApplicationException>(() => factory.GetDevice("127.0.0.4", 500));
            Assert.Contains("127.0.0.4 is probably not a Windows device", ex.Message);
        }
    }
}
