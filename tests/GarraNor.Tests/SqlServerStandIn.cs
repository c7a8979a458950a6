/*
 * Starts a python3 server process on loopback with a fresh temporary database file and optional
 * load scripts, then reads the port it reports and builds a connection string to it. Dispose kills
 * that process. Static helpers read query rows through DatabaseManager, pick a free loopback port,
 * and locate the solution root.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using GarraNor.Data;

namespace GarraNor.Tests
{
    /// Runs the SQL Server stand-in (stubs/SqlServer) on a free loopback port, with a new database
    /// made from the shipped schema and the given scripts.
    public class SqlServerStandIn : IDisposable
    {
        /// <summary>
        /// Script paths passed to the constructor are resolved relative to this directory.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        private readonly Process _Server;

        public string ConnectionString { get; private set; }

        public SqlServerStandIn() : this(new string[0]) { }

        protected SqlServerStandIn(params string[] Scripts)
        {
            // Port 0 leaves the choice of port to the server, and the GUID gives each instance its
            // own database file.
            string arguments = "\"" + Path.Combine(Root, "stubs", "SqlServer", "tds_server.py") + "\" --port 0 --database \""
                + Path.Combine(Path.GetTempPath(), "garranor-test-" + Guid.NewGuid() + ".db") + "\"";
            foreach (string script in Scripts)
                arguments += " --load \"" + Path.Combine(Root, script) + "\"";
            _Server = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string port = Regex.Match(_Server.StandardOutput.ReadLine() ?? "", @"127\.0\.0\.1,(\d+)").Groups[1].Value;
            ConnectionString = "Server=127.0.0.1," + port + ";Database=GarraNor;User ID=garranor;Password=garranor";
        }

        public virtual void Dispose()
        {
            _Server.Kill();
        }

        /// The rows that a query reads through the data layer, each as its values joined by |.
        public static List<string> Rows(DatabaseManager Manager, string Sql)
        {
            List<string> rows = new List<string>();
            using (DbDataReader reader = Manager.Database.ExecuteReader(Manager.Database.GetSqlStringCommand(Sql)))
                while (reader.Read())
                    rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i].ToString())));
            return rows;
        }

        /// A loopback port that nothing listens on.
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The port is released again here, so it is only known to be free at the moment of the
            // check.
            listener.Stop();
            return port;
        }

        private static string FindRoot(string Dir)
        {
            // Trimming the trailing separator makes GetDirectoryName return the parent, so
            // "/a/bin/" moves to "/a".
            return File.Exists(Path.Combine(Dir, "GarraNor.sln")) ? Dir : FindRoot(Path.GetDirectoryName(Dir.TrimEnd(Path.DirectorySeparatorChar)));
        }
    }
}
