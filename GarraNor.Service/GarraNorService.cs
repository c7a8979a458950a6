/*
 * Runs as a Windows service that hosts a WCF web service and periodically scans configured IP
 * ranges without agents. OnStart wires the two timers, caches the collector definitions from the
 * database, opens the host, loads credentials, opens the text log and optionally starts a scan at
 * once. RunScan starts one thread per scan range; each thread walks its addresses, identifies each
 * device through DeviceFactory, runs every cached collector against it and stores the results
 * through its own DatabaseManager. The threads share the credential snapshot, the collector cache
 * (refreshed on a timer) and the text log writer, which is guarded by StdOutLogLock. OpenStdOut
 * must run before any WriteStdLogEntry call, because the writer starts out null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Timers;
using System.Threading;
using System.IO;
using System.ServiceModel;

using System.Xml;
using GarraNor.Data;

using GarraNor.Data.Contracts;

using System.Configuration;
using System.Reflection;

namespace GarraNor.Service
{
    public class GarraNorService : ServiceBase
    {
        /// <summary>
        /// Interval settings are given in minutes; for example a setting of 30 becomes 30 * 60000 =
        /// 1,800,000 ms for the timer.
        /// </summary>
        private const double MINUTES_TO_MILLISECONDS = 60000;

        #region private members
        /// <summary>
        /// Holds designer components; it is disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private GarraNor.Data.DatabaseManager _Database;
        /// <summary>
        /// Repeats RunScan every IntervalTime ms. System.Timers.Timer raises Elapsed on a
        /// thread-pool thread and auto-resets, so a new scan can start while threads from the
        /// previous one are still running.
        /// </summary>
        private System.Timers.Timer ElapsedTimer = new System.Timers.Timer();
        /// <summary>
        /// Restarted on every successful CacheCollectorList, so expiry is counted from the last
        /// good refresh.
        /// </summary>
        private System.Timers.Timer CollectorCacheExpireTimer = new System.Timers.Timer();
        /// <summary>
        /// WCF host for WebService.WebService, created with an empty base-address array and opened
        /// only in OnStart.
        /// </summary>
        private ServiceHost Service;
        /// <summary>
        /// Replaced as a whole by CacheCollectorList rather than changed in place, so a reader
        /// holding an earlier ToArray copy is not affected by a refresh.
        /// </summary>
        private List<Collector> _CollectorList = null;
        /// <summary>
        /// Filled once in OnStart; each scan thread takes its own array copy of it.
        /// </summary>
        private List<Credential> _CredentialsList = null;
        private string _LogFilePath = null;
        private string _LogFileName = null;
        /// <summary>
        /// Zero means the setting has not been read yet, so a configured 0 causes a re-read on
        /// every access.
        /// </summary>
        private int _MaxLogFileSize = 0;
        /// <summary>
        /// Same zero-means-unread rule as _MaxLogFileSize; the value is in milliseconds.
        /// </summary>
        private int _PingTimeout = 0;
        /// <summary>
        /// Null until OpenStdOut; CheckLogSizeAndRollIfNeeded replaces it with a new writer when
        /// the log rolls.
        /// </summary>
        private StreamWriter StdOutLog = null;
        /// <summary>
        /// Serialises all writes to StdOutLog and the log roll across the scan threads.
        /// </summary>
        private readonly object StdOutLogLock = new object();
        #endregion

        #region private properties
        private Collector[] CollectorList
        {
            get
            {
                // An empty list also triggers a reload, so after a failed load each later access
                // tries again, which in a scan happens once per device.
                if ((_CollectorList == null) || (_CollectorList.Count == 0))
                {
                    CacheCollectorList();
                }
                // Returns a copy, so callers can iterate it while another thread swaps in a
                // refreshed list.
                return _CollectorList.ToArray();
            }
            set
            {
                // Copies the given array into a new list.
                _CollectorList = new List<Collector>(value);
            }
        }

        private string LogFilePath
        {
            get
            {
                if (_LogFilePath == null)
                {
                    try
                    {
                        // A missing key makes the indexer return null, so ToString throws
                        // NullReferenceException and the catch below supplies the default.
                        _LogFilePath = ConfigurationManager.AppSettings["LogFilePath"].ToString();
                        // An empty setting also falls back to a logs folder beside the executable.
                        if (_LogFilePath == string.Empty)
                        {
                            _LogFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\logs\\";
                        }
                        else if (!_LogFilePath.EndsWith("\\"))
                        {
                            // Ensures the file name can be appended directly; for example
                            // C:\Data\Logs becomes C:\Data\Logs\.
                            _LogFilePath += "\\";
                        }
                    }
                    catch (NullReferenceException)
                    {
                        _LogFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\logs\\";
                    }
                }
                return _LogFilePath;
            }
        }

        private string LogFileName
        {
            get
            {
                if (_LogFileName == null)
                {
                    try
                    {
                        // A missing key falls back to StdOut.txt; an empty value is kept as it is.
                        _LogFileName = ConfigurationManager.AppSettings["LogFileName"].ToString();
                    }
                    catch (NullReferenceException)
                    {
                        _LogFileName = "StdOut.txt";
                    }
                }
                return _LogFileName;
            }
        }

        private string LogFileFullPath
        {
            get
            {
                return this.LogFilePath + this.LogFileName;
            }
        }

        private int MaxLogFileSize
        {
            get
            {
                if (_MaxLogFileSize == 0)
                {
                    try
                    {
                        int result;
                        // The value is compared in bytes with FileInfo.Length when deciding
                        // whether to roll the log.
                        bool parsed = int.TryParse(ConfigurationManager.AppSettings["MaxLogFileSize"].ToString(), out result);
                        if (!parsed)
                        {
                            EventLog.WriteEntry("Could not parse max file size from configuration XML. Check format. Defautling to 4096 kilobytes.", EventLogEntryType.Warning);
                            // The fallback is 1024 * 1024 = 1,048,576 bytes.
                            _MaxLogFileSize = 1024 * 1024;
                        }
                        else
                        {
                            _MaxLogFileSize = result;
                        }
                    }
                    catch (NullReferenceException)
                    {
                        _MaxLogFileSize = 1024 * 1024;
                    }
                }
                return _MaxLogFileSize;
            }
        }

        private int PingTimeout
        {
            get
            {
                if (_PingTimeout == 0)
                {
                    try
                    {
                        int result;
                        // Passed to Ping.Send for each of its two attempts, so an address that
                        // does not answer can cost about twice this value.
                        bool parsed = int.TryParse(ConfigurationManager.AppSettings["PingTimeout"].ToString(), out result);
                        if (!parsed)
                        {
                            EventLog.WriteEntry("Could not parse ping timeout value from configuration xml. Check the syntax. Defaulting to 500ms", EventLogEntryType.Warning);
                            _PingTimeout = 500;
                        }
                        else
                        {
                            _PingTimeout = result;
                        }
                    }
                    catch (NullReferenceException)
                    {
                        _PingTimeout = 500;
                    }
                }
                return _PingTimeout;
            }
        }

        private double IntervalTime
        {
            get
            {
                try
                {
                    // Re-read on every access, not cached. A missing, non-numeric or out-of-range
                    // value lands in the catch.
                    int time = int.Parse(ConfigurationManager.AppSettings["IntervalTime"].ToString());
                    return time * MINUTES_TO_MILLISECONDS;
                }
                catch
                {
                    // Default of 12 hours, which is 12 * 60 * 60000 = 43,200,000 ms.
                    return (12 * 60 * MINUTES_TO_MILLISECONDS);
                }
            }
        }

        private double CollectorCacheExpireInterval
        {
            get
            {
                try
                {
                    // Uses the same parsing and the same 12-hour fallback as IntervalTime.
                    int time = int.Parse(ConfigurationManager.AppSettings["CollectorCacheExpireInterval"].ToString());
                    return time * MINUTES_TO_MILLISECONDS;
                }
                catch
                {
                    return (12 * 60 * MINUTES_TO_MILLISECONDS);
                }
            }
        }

        private bool RunInitialScan
        {
            get
            {
                bool result = true;

                try
                {
                    // bool.Parse accepts true or false in any letter case; anything else, or a
                    // missing key, gives true.
                    result = bool.Parse(ConfigurationManager.AppSettings["RunInitialScan"].ToString());
                }
                catch
                {
                    result = true;
                }

                return result;
            }
        }

        private DatabaseManager Database
        {
            get
            {
                return this._Database;
            }
        }
        #endregion

        public GarraNorService()
        {
            EventLog.Log = "Application";
            ServiceName = "GarraNor Service";
            EventLog.Source = "GarraNor Service";
            // Runs after the EventLog source is set; it also assigns ServiceName, and that later
            // assignment is the one that stays.
            InitializeComponent();

            Service = new ServiceHost(typeof(WebService.WebService), new Uri[0]);
            // Used only on the service's own code paths; scan threads create their own
            // DatabaseManager.
            _Database = new DatabaseManager();
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #region private methods
        private void WriteStdLogEntry(string Message)
        {
            // The timestamp is taken before waiting for the lock, so lines written by different
            // threads can appear slightly out of time order.
            string date = DateTime.Now.ToString();

            lock(StdOutLogLock)
            {
                StdOutLog.WriteLine("[" + date + "] :: " + Message);
                // Flushing before the size check makes FileInfo.Length include this entry.
                StdOutLog.Flush();
                // Called while the lock is held; Monitor locks can be re-entered by the same
                // thread, so the nested lock inside does not deadlock.
                CheckLogSizeAndRollIfNeeded();
            }
        }

        private void CheckLogSizeAndRollIfNeeded()
        {
            FileInfo curLogFileInfo = new FileInfo(LogFileFullPath);
            // The roll happens only once the file is strictly larger than MaxLogFileSize.
            if (curLogFileInfo.Length > this.MaxLogFileSize)
            {
                lock (StdOutLogLock)
                {
                    // Close the Std log.
                    string date = DateTime.Now.ToString();
                    StdOutLog.WriteLine("[" + date + "] :: Rolling log to new file. Size exceeded configured maximum.");
                    StdOutLog.Flush();
                    // The writer must be closed first to release its handle on the file, or the
                    // move that follows would fail.
                    StdOutLog.Close();
                    
                    // Rename it with a tick count
                    string newLogName = LogFileFullPath + "." + DateTime.Now.Ticks;
                    // The old file is kept as the current name plus a tick suffix, for example
                    // StdOut.txt.<ticks>.
                    File.Move(LogFileFullPath, newLogName);

                    // Open a new one
                    StdOutLog = File.CreateText(LogFileFullPath);

                    // Write ending notification.
                    StdOutLog.WriteLine("[" + date + "] :: Log roll successful. Old log file: " + newLogName + ". Continuing execution.");
                    StdOutLog.Flush();
                }
            }
        }

        /// <summary>
        /// Does not check the log size; a roll waits for the next WriteStdLogEntry.
        /// </summary>
        private void WriteStdLogException(Exception Ex)
        {
            string date = DateTime.Now.ToString();

            lock(StdOutLogLock)
            {
                StdOutLog.WriteLine("[" + date + "] :: " + Ex.Message);
                StdOutLog.WriteLine(Ex.StackTrace);
                StdOutLog.Flush();
            }
        }

        private void CacheCollectorList()
        {
            List<Collector> collectorList = new List<Collector>();
            
            try
            {
                XmlDocument Doc = Database.GetAllCollectorsXml();
                // Each collector element needs Name and WMITable attributes and may have a
                // WhereClause; each of its field descendants needs Name and Type.
                XmlNodeList nl = Doc.DocumentElement.GetElementsByTagName("collector");

                foreach (XmlNode node in nl)
                {
                    List<CollectorField> fields = new List<CollectorField>();
                    XmlNodeList fieldlist = ((XmlElement)node).GetElementsByTagName("field");
                    foreach (XmlNode childNode in fieldlist)
                    {
                        CollectorField field = new CollectorField();
                        // A missing attribute makes the indexer return null, so reading Value
                        // throws and the whole load fails into the outer catch.
                        field.FieldName = childNode.Attributes["Name"].Value;
                        field.FieldType = childNode.Attributes["Type"].Value;

                        fields.Add(field);
                    }

                    string whereClause = string.Empty;
                    try
                    {
                        // WhereClause is optional; when it is absent, the catch leaves the value
                        // empty.
                        whereClause = node.Attributes["WhereClause"].Value;
                    }
                    catch
                    {

                    }

                    Collector col = new Collector();
                    col.Name = node.Attributes["Name"].Value;
                    col.WMINamespace = node.Attributes["WMITable"].Value;
                    col.WhereClause = whereClause;
                    col.Fields = fields.ToArray();

                    collectorList.Add(col);
                }
                // The shared list is swapped in only after every element has parsed, so other
                // threads never see a partial list.
                _CollectorList = collectorList;

                CollectorCacheExpireTimer.Stop();
                CollectorCacheExpireTimer.Interval = CollectorCacheExpireInterval;
                CollectorCacheExpireTimer.Start();
            }
            catch (Exception ex)
            {
                // Set to an empty list rather than null, so CollectorList can call ToArray and
                // will retry the load on its next access. The expiry timer is not restarted on
                // this path.
                _CollectorList = new List<Collector>(0);
                EventLog.WriteEntry("Could not load collector list. Reason: " + ex.Message + ".\nStack Trace: " + ex.StackTrace, EventLogEntryType.Error);
            }
        }
        #endregion

        #region protected methods
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnStart(string[] args)
        {
            // The handler is attached before CacheCollectorList starts the expiry timer.
            this.CollectorCacheExpireTimer.Elapsed += new ElapsedEventHandler(OnCacheCollectorExpire);
            this.CacheCollectorList();
            this.ElapsedTimer.Elapsed += new ElapsedEventHandler(this.OnElapsedTime);
            this.ElapsedTimer.Interval = this.IntervalTime;
            this.ElapsedTimer.Start();

            try
            {
                EventLog.WriteEntry("Starting web service.", EventLogEntryType.Information);
                // A failure here is logged, and startup continues so scanning still runs.
                this.Service.Open();
                EventLog.WriteEntry("Web Service Started.", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Could not start the web service: " + ex.Message, EventLogEntryType.Error);
            }

            // Setup credentials
            this._CredentialsList = new List<Credential>();
            XmlDocument credsDoc;
            try
            {
                credsDoc = Database.GetAgentlessCredentialsXml();
            }
            catch (Exception ex)
            {
                // If this fails, both timers are stopped and startup ends before the log is
                // opened; the web host stays open.
                EventLog.WriteEntry("Could not load credentials XML. Not continuing with agentless scan. Reason: " + ex.Message);
                this.ElapsedTimer.Stop();
                this.CollectorCacheExpireTimer.Stop();
                return;
            }

            foreach (XmlElement credItem in credsDoc.DocumentElement.GetElementsByTagName("credential"))
            {
                Credential cred = new Credential();
                try
                {
                    // CredentialID, Username, Password, Standard, NTLM and SSH are all required; a
                    // missing or unparsable value skips only that credential.
                    cred.CredentialID = int.Parse(credItem.Attributes["CredentialID"].Value);
                    cred.Username = credItem.Attributes["Username"].Value;
                    cred.Password = credItem.Attributes["Password"].Value;
                    cred.Standard = bool.Parse(credItem.Attributes["Standard"].Value);
                    cred.NTLM = bool.Parse(credItem.Attributes["NTLM"].Value);
                    cred.SSH = bool.Parse(credItem.Attributes["SSH"].Value);
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("Failed to load a set of credentials. Reason: " + ex.Message + ". Skipping.", EventLogEntryType.Warning);
                    continue;
                }

                try
                {
                    // Domain is optional; WindowsScan uses it only when NTLM is set and the domain
                    // is not empty.
                    cred.Domain = credItem.Attributes["Domain"].Value;
                }
                catch {}

                this._CredentialsList.Add(cred);
            }

            // false sorts before true, so the sort puts non-standard credentials first and the
            // Reverse moves standard ones to the front; WindowsScan then tries standard
            // credentials first. The sort is unstable, so the XML order within each group is not
            // kept.
            this._CredentialsList.Sort((Credential c1, Credential c2) => { return c1.Standard.CompareTo(c2.Standard); });
            this._CredentialsList.Reverse();

            // Must come before the first WriteStdLogEntry below, because StdOutLog is null until
            // now.
            OpenStdOut();
            EventLog.WriteEntry("Opened output log for writing.", EventLogEntryType.Information);

            StringBuilder logMessage = new StringBuilder();
            logMessage.Append("GarraNor Startup completed. Read the following data from application config XML:").AppendLine();
            logMessage.AppendFormat("IntervalTime (seconds): {0}", IntervalTime).AppendLine();
            logMessage.AppendFormat("PingTimeout (ms): {0}", PingTimeout).AppendLine();
            logMessage.AppendFormat("LogFilePath: {0}", LogFilePath).AppendLine();
            logMessage.AppendFormat("LogFileName: {0}", LogFileName).AppendLine();
            logMessage.AppendFormat("MaxLogFileSize (bytes): {0}", MaxLogFileSize).AppendLine();
            logMessage.AppendFormat("CollectorCacheExpireInterval (seconds): {0}", CollectorCacheExpireInterval).AppendLine();
            logMessage.AppendFormat("RunInitialScan: {0}", RunInitialScan).AppendLine();
            WriteStdLogEntry(logMessage.ToString());

            if (this.RunInitialScan)
            {
                // RunScan only reads the ranges and starts threads, so OnStart returns without
                // waiting for the scan itself.
                RunScan();
            }
            else
            {
                WriteStdLogEntry("Delaying agentless scan until IntervalTime expires, per application configuration settings.");
            }
        }

        private void OpenStdOut()
        {
            if (!Directory.Exists(this.LogFilePath))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(this.LogFilePath);
            }

            if (!File.Exists(this.LogFileFullPath))
            {
                this.StdOutLog = File.CreateText(this.LogFileFullPath);
            }
            else
            {
                // An existing log is appended to rather than overwritten on restart.
                this.StdOutLog = File.AppendText(this.LogFileFullPath);
            }
        }

        protected override void OnStop()
        {
            EventLog.WriteEntry("Shutting down GarraNor web service.", EventLogEntryType.Information);
            try
            {
                // Failure is logged instead of thrown.
                Service.Close();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Unable to gracefully stop web service. Reason: " + ex.Message);
            }
        }

        private void OnElapsedTime(object Sender, ElapsedEventArgs e)
        {
            // Called on a thread-pool thread each time the interval elapses.
            RunScan();
        }

        private void OnCacheCollectorExpire(object Sender, ElapsedEventArgs e)
        {
            WriteStdLogEntry("Collector list cache expired. Refreshing...");
            CacheCollectorList();
        }

        private void RunScan()
        {
            EventLog.WriteEntry("Agentless scan started.", EventLogEntryType.Information);

            List<ScanRange> ranges;
            try
            {
                // A failure here skips this scan; the timer still fires the next one.
                ranges = this.Database.GetScanRanges();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Could not load scan range list. Reason: " + ex.Message, EventLogEntryType.Error);
                WriteStdLogException(ex);
                return;
            }

            foreach (ScanRange range in ranges)
            {
                // One thread per range, and the ranges run in parallel. These are foreground
                // threads, since IsBackground is not set.
                Thread ScanThread = new Thread(this.RunScanForRange);
                ScanThread.Start(range);
                // Logged after Start, so the new thread may already have written entries before
                // this line.
                WriteStdLogEntry("Starting scan thread # " + ScanThread.ManagedThreadId + ". Scanning range " + range.StartIP + " - " + range.EndIP);
            }
        }

        private void RunScanForRange(object Range)
        {
            // We get called by a ThreadPool thread, or whatever thread we started ourselves with. We will
            // need our own handles for thread safety to DB and Netowork objects.
            DatabaseManager db = new DatabaseManager();
            // Each thread gets its own DatabaseManager and DeviceFactory, so none of these objects
            // are shared between threads.
            DeviceFactory Factory = new DeviceFactory();
            // Copies the credential list at thread start; credentials reloaded later do not reach
            // a thread that is already running.
            Factory.SetCredentialsList(this._CredentialsList.ToArray());

            ScanRange range = (ScanRange)Range;
            // Get the start ip range.
            string[] split = range.StartIP.Split(".".ToCharArray(), 4);

            // Get the ending ip range
            string[] endSplit = range.EndIP.Split(".".ToCharArray(), 4);

            int[] end = new int[4];
            int[] start = new int[4];

            // Parse each byte into a single int for the start and end ranges.
            for (int n = 0; n < 4; n++)
            {
                // Each address must have four dot-separated integer parts, or the parse throws
                // before any device is scanned.
                start[n] = int.Parse(split[n]);
                end[n] = int.Parse(endSplit[n]);
            }

            // Loop through each byte in the IP range. Att to the end, we will be scanning the range start_ip -> end_ip
            for (int a = start[0]; a <= end[0]; a++)
            {
                // Each octet starts from the start address's value only while all higher octets
                // still equal the start address, and otherwise from 0. It ends at the end
                // address's value under the same rule, and otherwise at 255.
                for (int b = (a == start[0] ? start[1] : 0); b <= (a == end[0] ? end[1] : 255); b++)
                {
                    for (int c = (a == start[0] && b == start[1] ? start[2] : 0); c <= (a == end[0] && b == end[1] ? end[2] : 255); c++)
                    {
                        for (int d = (a == start[0] && b == start[1] && c == start[2] ? start[3] : 0); d <= (a == end[0] && b == end[1] && c == end[2] ? end[3] : 255); d++)
                        {
                            StringBuilder ip = new StringBuilder();
                            ip.AppendFormat("{0}.{1}.{2}.{3}", a, b, c, d);

                            Device device;
                            // Get the device. This will detect the device's type and return us a device structure
                            // of data populated with basic data such as Ip and type.
                            try
                            {
                                // GetDevice pings the address, probes TCP port 22 and, when that
                                // fails, logs in over WMI and replaces the device's address list
                                // with the host's own non-loopback addresses.
                                device = Factory.GetDevice(ip.ToString(), PingTimeout);
                                device.DeviceID = db.GetDeviceIdByIP(ip.ToString());
                                // The range's ID is stored as the device's SiteID.
                                device.SiteID = range.ID;
                            }
                            catch (DevicePingTimeoutException)
                            {
                                // Device is either off the network, down, or firewalled. Don't bother with it.
                                continue;
                            }
                            catch (DeviceConnectFailedException ex)
                            {
                                WriteStdLogEntry(ex.Message);
                                continue;
                            }
                            catch (DeviceCredentialsFailedException ex)
                            {
                                WriteStdLogEntry(ex.Message);
                                continue;
                            }
                            catch (ApplicationException ex)
                            {
                                // WindowsScan wraps COM failures in ApplicationException, so that
                                // case arrives here.
                                WriteStdLogEntry("Failed to scan " + ip + ". Reason: " + ex.Message);
                                continue;
                            }
                            catch (ScanTypeNotSupportedException)
                            {
                                // ScanTypeNotSupportedException derives directly from Exception,
                                // not ApplicationException, so it reaches this handler rather than
                                // the one above.
                                WriteStdLogEntry("Failed to scan " + ip + ". The scan type is not supported.");
                                continue;
                            }
                            catch (Exception ex)
                            {
                                EventLog.WriteEntry("Caught unknown exception when scanning " + ip + ": " + ex.Message, EventLogEntryType.Error);
                                WriteStdLogEntry("Failed to scan " + ip + ". Reason: " + ex.Message);
                                WriteStdLogException(ex);
                                continue;
                            }

                            // Credentials is set by WindowsScan to the credential that connected.
                            if (!device.Credentials.Standard)
                            {
                                WriteStdLogEntry("WARNING: Device " + device.Name + " at " + ip + " is using a non-standard credential. Consider standardizing.");
                            }

                            // Each collector is fetched and stored on its own, so one failure does
                            // not stop the rest.
                            foreach (Collector collector in this.CollectorList)
                            {
                                try
                                {
                                    Collector collected = CollectorFactory.GetCollector(collector, device);
                                    db.AddOrUpdateDevice(device, collected);
                                }
                                catch (CollectorFactoryException ex)
                                {
                                    EventLog.WriteEntry(ex.Message);
                                    WriteStdLogEntry("Failed to get collector information for " + collector.Name + " when scanning " + ip);
                                    WriteStdLogException(ex);
                            }
                                catch (Exception ex)
                                {
                                    EventLog.WriteEntry("Unknown exception when scanning " + ip + ": " + ex.Message, EventLogEntryType.Error);
                                    WriteStdLogEntry("Failed to get collector information for " + collector.Name + " when scanning " + ip);
                                    WriteStdLogException(ex);
                                }
                                
                            }

                            try
                            {
                                // Runs even if every collector failed for this device.
                                db.UpdateDeviceTimestamp(device.DeviceID);
                            }
                            catch (Exception ex)
                            {
                                EventLog.WriteEntry("Caught exception when updating device timestamp for " + ip + ": " + ex.Message);
                                WriteStdLogEntry("Failed to update scan timestamp for " + ip + ". Reason: " + ex.Message);
                                WriteStdLogException(ex);
                            }

                            try
                            {
                                // Records which credential worked, using the ID read from the
                                // credentials XML.
                                db.UpdateDeviceCredentials(device.DeviceID, device.Credentials.CredentialID);
                            }
                            catch (Exception ex)
                            {
                                EventLog.WriteEntry("Caught exception when updating device credential set for " + ip + ": " + ex.Message);
                                WriteStdLogEntry("Failed to update device credential set for " + ip + ". Reason: " + ex.Message);
                                WriteStdLogException(ex);
                            }

                            WriteStdLogEntry("Finished scanning/updating " + ip);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
