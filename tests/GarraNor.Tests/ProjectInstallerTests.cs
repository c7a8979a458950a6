/*
 * Runs ProjectInstaller.Install on a copy of the built service executable and its config in a
 * fresh temp folder, feeding it the name/value parameters the setup would pass. The config is then
 * read back to check the appSettings and the KnowITSQL connection string. A second install with an
 * empty RunInitialScan checks that the flag is written as false.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GarraNor.Service;
using Xunit;

namespace GarraNor.Tests
{
    public class ProjectInstallerTests
    {
        [Fact]
        public void InstallWritesTheGivenSettingsAndConnectionStringIntoTheServiceConfig()
        {
            // Ends with a directory separator because the test joins this folder and the file
            // names by plain concatenation.
            string dir = Path.Combine(Path.GetTempPath(), "garranor-install-" + Guid.NewGuid()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            string built = Path.GetDirectoryName(typeof(GarraNorService).Assembly.Location);
            foreach (string file in new[] { "GarraNor.Service.exe", "GarraNor.Service.exe.config" })
                File.Copy(Path.Combine(built, file), dir + file);

            // What Windows' installutil hands over from the setup's /name=value arguments.
            ProjectInstaller installer = new ProjectInstaller { Context = new InstallContext() };
            string[] parameters = { "targetdir=" + dir, "LogFilePath=D:\\GarraNor\\logs", "LogFileName=garranor.log", "MaxLogFileSize=2048",
                "PingTimeout=250", "IntervalTime=30", "CollectorCacheExpireInterval=15", "RunInitialScan=1",
                "DatabaseServer=db01", "DatabaseName=Inventory", "DatabaseUser=garranor", "DatabasePassword=s3cret" };
            foreach (string parameter in parameters)
                installer.Context.Parameters[parameter.Split('=')[0]] = parameter.Split('=')[1];

            installer.Install(new Hashtable());

            XDocument config = XDocument.Load(dir + "GarraNor.Service.exe.config");
            // The order must match the appSettings order; DBType=MSSQL is not among the
            // parameters, and RunInitialScan=1 is written as true.
            Assert.Equal(new[] { "DBType=MSSQL", "LogFilePath=D:\\GarraNor\\logs", "LogFileName=garranor.log", "MaxLogFileSize=2048", "PingTimeout=250",
                "IntervalTime=30", "CollectorCacheExpireInterval=15", "RunInitialScan=true" },
                config.Descendants("appSettings").Elements("add").Select(e => e.Attribute("key").Value + "=" + e.Attribute("value").Value));
            // The four database parameters are combined into Server, Database, Uid and Pwd.
            Assert.Equal("Server=db01;Database=Inventory;Uid=garranor;Pwd=s3cret",
                config.Descendants("connectionStrings").Elements("add").Single(e => e.Attribute("name").Value == "KnowITSQL").Attribute("connectionString").Value);

            // The setup's checkbox for the initial scan gives an empty value when it is cleared.
            installer.Context.Parameters["RunInitialScan"] = "";
            installer.Install(new Hashtable());
            Assert.Equal("false", XDocument.Load(dir + "GarraNor.Service.exe.config").Descendants("add").Single(e => (string)e.Attribute("key") == "RunInitialScan").Attribute("value").Value);
        }
    }
}
