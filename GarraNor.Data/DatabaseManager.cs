/*
 * Wraps a configured database behind a manager that fills SQL templates with arguments and runs
 * them. It records collectors, devices and their collected field values, and exports collectors,
 * scan ranges and credentials as XML or objects. AddOrUpdateDevice drives the write path: it
 * ensures the collector and its fields exist, then ensures the device and its IP addresses exist,
 * then reads back the collector's field-name-to-ID map and replaces the device's values for those
 * fields. Each create step first looks up an existing row by name and returns its ID when the
 * result is not 0. When the database supports transactions, multi-row writes run inside one;
 * otherwise the code issues compensating deletes and throws GarraNorDatabaseException.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Data.Common;
using System.Xml;
using GarraNor.Data.Contracts;

namespace GarraNor.Data
{
    public class DatabaseManager
    {
        /// <summary>
        /// Selects the backend for the explicit constructor; MSSql is its only member and maps to
        /// KnowITMSSQLDatabase.
        /// </summary>
        public enum DatabaseType
        {
            MSSql,
        };

        // Database SQL Commands Format.
        const string SQL_UPDATE_TIMESTAMP_DEVICE_BY_ID = "UPDATE Devices SET UpdateTimestamp = GETDATE() WHERE DeviceID = {0}";
        /// <summary>
        /// Placeholders are numbered in the order the caller passes arguments, so the credential ID
        /// comes before the device ID here, matching the argument order in UpdateDeviceCredentials.
        /// </summary>
        const string SQL_UPDATE_CREDENTIAL_BY_DEVICE_ID = "UPDATE Devices SET CredentialSet = {0} WHERE DeviceID = {1}";
        /// <summary>
        /// UpdateTimestamp is stamped by the server's GETDATE() rather than passed in; CreateDevice
        /// supplies 0 for the credential set when the device has no credentials.
        /// </summary>
        const string SQL_INSERT_DEVICE_BY_NAME = "INSERT INTO Devices (Name, SiteID, UpdateTimestamp, CredentialSet) VALUES({0}, {1}, GETDATE(), {2})";
        const string SQL_SELECT_DEVICEID_BY_NAME = "SELECT DeviceID FROM Devices WHERE Name = {0}";
        const string SQL_INSERT_IP_BY_DEVICEID = "INSERT INTO IPAddresses (DeviceID, IPAddress) VALUES({0},{1})";

        const string SQL_DELETE_DEVICE_BY_ID = "DELETE FROM Devices WHERE DeviceID = {0}";

        const string SQL_INSERT_COLLECTOR = "INSERT INTO Collectors (Name, WMITable, WhereClause) VALUES( {0}, {1}, {2} )";
        const string SQL_DELETE_COLLECTOR_BY_ID = "DELETE FROM Collectors WHERE CollectorID = {0}";
        const string SQL_INSERT_COLLECTOR_FIELD = "INSERT INTO CollectorFields ( CollectorID, Name, Type ) VALUES( {0}, {1}, {2} )";
        const string SQL_DELETE_COLLECTOR_FIELDS_BY_COLLECTOR_ID = "DELETE FROM CollectorFields WHERE CollectorID = {0}";
        const string SQL_SELECT_COLLECTOR_FIELD_BY_COLLECTOR_ID = "SELECT FieldID, Name, Type, LinuxCommand FROM CollectorFields WHERE CollectorId = {0}";

        const string SQL_SELECT_FIELD_ID_BY_NAME_AND_COLLECTOR = "SELECT FieldID FROM Fields WHERE Name = {0} AND CollectorId = {1}";

        const string SQL_SELECT_DEVICEID_BY_IP = "SELECT DeviceID FROM IPAddresses WHERE IPAddress = {0}";

        const string SQL_SELECT_COLLECTORID_BY_NAME = "SELECT CollectorID FROM Collectors WHERE Name = {0}";
        const string SQL_DELETE_IPADDRESS_BY_DEVICEID = "DELETE FROM IPAddresses WHERE DeviceID = {0}";

        /// <summary>
        /// The {1} slot is not bound directly: UpdateFields replaces it textually with a
        /// comma-separated run of numbered placeholders, one per field ID, before the command is
        /// built.
        /// </summary>
        const string SQL_CLEAR_FIELDVALUES_FOR_DEVICEID_AND_FIELDID = "DELETE FROM FieldValues WHERE DeviceID = {0} AND FieldID IN ( {1} )";
        /// <summary>
        /// ManagedDeviceID receives a fresh Guid string per collected row, which ties together the
        /// values written for that row and lets the non-transactional path delete them again on
        /// failure.
        /// </summary>
        const string SQL_INSERT_FIELDVALUE_ROW = "INSERT INTO FieldValues ( ManagedDeviceID, FieldID, DeviceID, Value ) VALUES( {0}, {1}, {2}, {3} )";
        const string SQL_CLEAR_FIELDVALUES_FOR_MANAGEDDEVICE_AND_DEVICEID = "DELETE FROM FieldValues WHERE ManagedDeviceID = {0} AND DeviceID = {1}";
        
        const string SQL_SELECT_ALL_COLLECTORS = "SELECT CollectorID, Name, WMITable, WhereClause FROM Collectors";

        /// <summary>
        /// The WHERE filter means both scan-range readers only ever see ranges with Enabled set to
        /// 1.
        /// </summary>
        const string SQL_SELECT_ALL_SCAN_RANGES = "SELECT ID, SiteName, IPStart, IPEnd, Enabled FROM IPScanRanges WHERE Enabled=1";

        /// <summary>
        /// Rows come back ordered by the Standard column, so the credentials XML lists credentials
        /// in that order.
        /// </summary>
        const string SQL_SELECT_ALL_AGENTLESS_CREDENTIALS = "SELECT CredentialID, Username, Password, NTLM, Domain, Standard, SSH FROM AgentlessCredentials ORDER BY Standard";

        /// <summary>
        /// Assigned once by a constructor and never replaced; every query in the class goes through
        /// the Database property that exposes it.
        /// </summary>
        private GarraNorDatabase _Database;
        public GarraNorDatabase Database
        {
            get
            {
                return _Database;
            }
        }

        /// <summary>
        /// Reads the backend name from the DBType app setting and the connection string named
        /// KnowITSQL. The name is upper-cased, so any casing of mssql matches, and any other value
        /// throws NotSupportedException. A missing setting makes the ToString call throw
        /// NullReferenceException instead.
        /// </summary>
        public DatabaseManager()
        {
            string DatabaseName = ConfigurationManager.AppSettings["DBType"].ToString();
            string ConnectionString = ConfigurationManager.ConnectionStrings["KnowITSQL"].ToString();

            switch (DatabaseName.ToUpper())
            {
                case "MSSQL":
                    _Database = new KnowITMSSQLDatabase(ConnectionString);
                    break;
                default:
                    throw new NotSupportedException("The configured database type is not supported.");
            }
                
        }

        /// <summary>
        /// Uses the given connection string directly. An unsupported enum value, reachable only by
        /// casting an integer, throws GarraNorDatabaseException rather than the
        /// NotSupportedException thrown by the parameterless constructor.
        /// </summary>
        public DatabaseManager(string ConnectionString, DatabaseType DatabaseType)
        {
            switch (DatabaseType)
            {
                case DatabaseType.MSSql:
                    _Database = new KnowITMSSQLDatabase(ConnectionString);
                    break;
                default:
                    throw new GarraNorDatabaseException("The supplied database type is not supported.");
            }
        }

        /// <summary>
        /// Looks up a collector's ID by exact name, passing 0 as the fallback value;
        /// CreateCollector treats a 0 result as meaning no such collector and goes on to insert
        /// one.
        /// </summary>
        public long GetCollectorId( string CollectorName )
        {
            long result = 0;
                using( DbCommand cmd = Database.GetSqlStringCommand( SQL_SELECT_COLLECTORID_BY_NAME, CollectorName ) ) {
                    result = Database.ExecuteScalar<long>( cmd, 0 );
                }
            return result;
        }

        // Given an IP address returns the deviceId of the device
        // that owns the IP address. Returns 0 if the IP address
        // is not associated with any device.
        public long GetDeviceIdByIP( string IPAddress )
        {
            long result = 0;
            using( DbCommand cmd = Database.GetSqlStringCommand( SQL_SELECT_DEVICEID_BY_IP, IPAddress ) ) {
                result = Database.ExecuteScalar<long>( cmd, 0 );
            }
            return result;
        }

        /// <summary>
        /// Same lookup keyed by device name. CreateDevice uses a non-zero result to skip insertion,
        /// and its non-transactional path uses this method to read back the ID it just inserted.
        /// </summary>
        public long GetDeviceIdByName( string DeviceName )
        {
            long result = 0;
            using( DbCommand cmd = Database.GetSqlStringCommand( SQL_SELECT_DEVICEID_BY_NAME, DeviceName ) ) {
                result = Database.ExecuteScalar<long>( cmd, 0 );
            }
            return result;
        }

        /// <summary>
        /// Resolves a single field ID by field name and collector ID, with 0 passed as the fallback
        /// value.
        /// </summary>
        private long GetFieldId( string FieldName, long CollectorId )
        {
            long result = 0;
            using( DbCommand cmd = Database.GetSqlStringCommand(
                SQL_SELECT_FIELD_ID_BY_NAME_AND_COLLECTOR, FieldName, CollectorId ) ) {
                    result = Database.ExecuteScalar<long>( cmd, 0 );
                }
            return result;
        }

        /// <summary>
        /// Builds a map from field name to FieldID for the collector, sorted by name;
        /// GenerateUpdateList uses it to turn each column name into the ID stored with a value. A
        /// duplicate field name makes SortedList.Add throw, and a non-numeric FieldID makes
        /// long.Parse throw.
        /// </summary>
        public SortedList<string,long> GetAllFieldIdsForCollector( long CollectorId )
        {
            SortedList<string,long> FieldIdList = new SortedList<string,long>();
            using( DbCommand cmd = Database.GetSqlStringCommand(
                SQL_SELECT_COLLECTOR_FIELD_BY_COLLECTOR_ID, CollectorId ) )
            using( DbDataReader dr = cmd.ExecuteReader() )
                while( dr.Read() )
                    FieldIdList.Add( dr["Name"].ToString(), long.Parse( dr["FieldID"].ToString() ) );
            return FieldIdList;
        }
            
        
        // Adds a collector and returns the new CollectorID. If the collector
        // already exists the existing CollectorID is returned.
        public long CreateCollector( Collector Collector )
        {
            // Check for a pre-existing collector
            long CollectorID = GetCollectorId( Collector.Name );
            // A non-zero ID means a collector with this name already exists. It is returned as is,
            // so its stored fields are neither compared with nor updated from Collector.Fields.
            if( CollectorID != 0 )
                return CollectorID;
            
            // Initialize counters to keep track of transaction progress
            int TableInsertCount = 0, FieldInsertCount = 0;

            // If the database supports transactions perform all actions inside
            // a transaction for rollback on error.
            if( Database.SupportsTransactions() ) {
                // The collector row, its ID lookup and all field rows share one transaction, so a
                // rollback on any failure below leaves no partial collector behind.
                using( DbTransaction trans = Database.BeginTransaction() ) {
                    using( DbCommand cmd = Database.GetSqlStringCommand( SQL_INSERT_COLLECTOR,
                        Collector.Name, Collector.WMINamespace, Collector.WhereClause ) )
                        TableInsertCount = Database.ExecuteNonQuery( cmd, trans );
                    // ExecuteNonQuery reports the affected row count; 0 or less means the insert
                    // did nothing, so the transaction is undone before throwing.
                    if( TableInsertCount <= 0 ) {
                        trans.Rollback();
                        throw new GarraNorDatabaseException( "Could not insert new collector." );
                    }
                    using( DbCommand cmd = Database.GetSqlStringCommand( SQL_SELECT_COLLECTORID_BY_NAME,
                        Collector.Name ) ) {
                        // Attaching the transaction makes the lookup run inside it, so it can see
                        // the collector row inserted just above, which is not yet committed.
                        cmd.Transaction = trans;
                        CollectorID = Database.ExecuteScalar<long>( cmd, 0 );
                    }
                    // The new CollectorID fills the first placeholder of every field insert,
                    // linking each field row to the collector.
                    foreach( CollectorField Field in Collector.Fields ) {
                        using( DbCommand cmd = Database.GetSqlStringCommand(
                            SQL_INSERT_COLLECTOR_FIELD, CollectorID, Field.FieldName, Field.FieldType ) ) {
                                FieldInsertCount += Database.ExecuteNonQuery( cmd, trans );
                            }
                    }
                    // Each field insert should affect exactly one row, so the running total must
                    // equal the field count. For example, with three fields where one insert
                    // affects 0 rows, the total is 2, which is not 3, so everything is rolled
                    // back.
                    if( FieldInsertCount != Collector.Fields.Length ) {
                        trans.Rollback();
                        throw new GarraNorDatabaseException( "Could not create all fields for the collector, rolling back." );
                    }
                    // Commit happens only after both checks pass; leaving the using block without
                    // committing also discards the work when an exception escapes from a
                    // statement.
                    trans.Commit();
                }
            } else {
                // Without transactions each statement takes effect on its own, so failures here
                // are undone by explicit compensating deletes instead of a rollback.
                using( DbCommand cmd = Database.GetSqlStringCommand( SQL_INSERT_COLLECTOR,
                    Collector.Name, Collector.WMINamespace, Collector.WhereClause ) )
                    TableInsertCount = Database.ExecuteNonQuery( cmd );
                if( TableInsertCount <= 0 )
                    throw new GarraNorDatabaseException( "Could not insert new collector." );
                // The new ID is read back by name because the insert statement does not return it.
                using( DbCommand cmd = Database.GetSqlStringCommand( SQL_SELECT_COLLECTORID_BY_NAME,
                    Collector.Name ) )
                    CollectorID = Database.ExecuteScalar<long>( cmd, 0 );
                foreach( CollectorField Field in Collector.Fields ) {
                    using( DbCommand cmd = Database.GetSqlStringCommand(
                        SQL_INSERT_COLLECTOR_FIELD, CollectorID, Field.FieldName, Field.FieldType ) )
                        FieldInsertCount += Database.ExecuteNonQuery( cmd );
                }
                // Field rows are deleted before the collector row. TableInsertCount is reused to
                // hold the collector delete count, which only chooses between the two messages,
                // since both branches throw.
                if( FieldInsertCount != Collector.Fields.Length ) {
                    using( DbCommand cmd = Database.GetSqlStringCommand( SQL_DELETE_COLLECTOR_FIELDS_BY_COLLECTOR_ID, CollectorID ) )
                        Database.ExecuteNonQuery( cmd );
                    using( DbCommand cmd = Database.GetSqlStringCommand( SQL_DELETE_COLLECTOR_BY_ID, CollectorID ) )
                        TableInsertCount = Database.ExecuteNonQuery( cmd );
                    if( TableInsertCount <= 0 )
                        throw new GarraNorDatabaseException( "Could not add all of the collector fields. Attempted rollback, but rollback failed." );
                    throw new GarraNorDatabaseException( "Could not insert all of the collector fields. Rolling back." );
                }
            }

            // Reached only after every insert on whichever path ran has passed its count check.
            return CollectorID;
        }

        // Adds a device and returns the new DeviceID. If the device already exists
        // the existing DeviceID is returned.
        public long CreateDevice( Device Device )
        {
            // A device is identified by name alone; if one exists, its stored site, credentials
            // and IP addresses are left as they are and the existing ID is returned.
            long DeviceID = GetDeviceIdByName( Device.Name );
            
            if( DeviceID != 0 )
                return DeviceID;
            
            int AddDevResult = 0;
            int AddIpResult = 0;

            // Device row, ID lookup and IP rows run in one transaction, so a failed count check
            // rolls all of them back together.
            if( Database.SupportsTransactions() ) {
                using( DbTransaction trans = Database.BeginTransaction() ) {
                    // Insert a row into the Devices table using the passed in Device name.
                    using( DbCommand cmd = Database.GetSqlStringCommand( SQL_INSERT_DEVICE_BY_NAME,
                        Device.Name, Device.SiteID, Device.Credentials == null ? 0 : Device.Credentials.CredentialID ) )
                        AddDevResult = Database.ExecuteNonQuery( cmd, trans );
                    
                    if( AddDevResult <= 0 ) {
                        trans.Rollback();
                        throw new GarraNorDatabaseException( "Could not insert new device name into devices table." );
                    }
                    
                    // Obtain the new DeviceID for the device that was added.
                    // Probably the worst way to get the new inserted id ever.
                    using( DbCommand cmd = Database.GetSqlStringCommand( SQL_SELECT_DEVICEID_BY_NAME, Device.Name ) ) {
                        // The lookup must join the open transaction to see the uncommitted device
                        // row.
                        cmd.Transaction = trans;
                        DeviceID = Database.ExecuteScalar<long>( cmd, 0 );
                    }

                    // For each IP address that needs to be added create an SQL command
                    // and perform the ExecuteNonQuery function.
                    foreach( string IP in Device.IPAddress ) {
                        // Every address becomes one IPAddresses row keyed by the new DeviceID. An
                        // empty IPAddress array inserts nothing and passes the check below,
                        // because 0 equals 0.
                        using( DbCommand cmd = Database.GetSqlStringCommand( SQL_INSERT_IP_BY_DEVICEID,
                            DeviceID, IP ) )
                            AddIpResult += Database.ExecuteNonQuery( cmd, trans );
                    }
                    
                    // If there was an error adding the ip address then delete the device and rollback.
                    if( AddIpResult != Device.IPAddress.Length ) {
                        trans.Rollback();
                        throw new GarraNorDatabaseException( "Could not insert new device IP Address info into IP Addresses table." );
                    }
                    trans.Commit();
                }
            } else {
                using( DbCommand cmd = Database.GetSqlStringCommand( SQL_INSERT_DEVICE_BY_NAME,
                    Device.Name, Device.SiteID, Device.Credentials == null ? 0 : Device.Credentials.CredentialID ) )
                    AddDevResult = Database.ExecuteNonQuery( cmd );
                if( AddDevResult <= 0 )
                    throw new GarraNorDatabaseException( "Could not insert new device name into device table." );
                // Same by-name read-back as the transactional branch, done through
                // GetDeviceIdByName.
                DeviceID = GetDeviceIdByName( Device.Name );
                foreach( string IP in Device.IPAddress ) {
                    using( DbCommand cmd = Database.GetSqlStringCommand( SQL_INSERT_IP_BY_DEVICEID,
                        DeviceID, IP ) )
                        AddIpResult += Database.ExecuteNonQuery( cmd );
                }
                // Compensating cleanup deletes the device row first and then its IP rows. The two
                // delete counts only choose which exception message is thrown, since both branches
                // throw.
                if( AddIpResult != Device.IPAddress.Length ) {
                    // Clean up the device info since we could not add if the ip address.
                    using( DbCommand cmd = Database.GetSqlStringCommand( SQL_DELETE_DEVICE_BY_ID, DeviceID ) )
                        AddDevResult = Database.ExecuteNonQuery( cmd );

                    int DelIpResult = 0;
                    using( DbCommand cmd = Database.GetSqlStringCommand( SQL_DELETE_IPADDRESS_BY_DEVICEID, DeviceID ) )
                        DelIpResult = Database.ExecuteNonQuery( cmd );

                    if( AddDevResult > 0 && DelIpResult == Device.IPAddress.Length ) {
                        throw new GarraNorDatabaseException( "Could not insert new device IP into IP Addresses table. Rollback successful" );
                    } else {
                        throw new GarraNorDatabaseException( "Could not insert new device IP into IP address table. Rollback not successful." );
                    }
                }
            }
            return DeviceID;
        }

        /// <summary>
        /// Replaces the device's stored values for the collector's fields. It first deletes the
        /// existing FieldValues rows for the device and every ID in FieldIDList, then inserts one
        /// row per field for each collected data row. The delete runs as a single statement before,
        /// and separate from, any transaction used for the inserts.
        /// </summary>
        public void UpdateFields( long DeviceID, long CollectorId, Collector Collectable, SortedList<string, long> FieldIDList )
        {
            // Load an array of sortedlists that match the header of Collectable with new IDs from the database
            // for each FieldValues record that we are adding.
            SortedList<long, object>[] topush = GenerateUpdateList( Collectable, FieldIDList );

            // Map out the all of the fieldId's that will be replaced to build the where clause for the
            // updating code: a placeholder for each of them, bound after the DeviceID.
            List<object> whereArgs = new List<object>() { DeviceID };
            // For example, with FieldIDList values 7 and 9 the loop yields whereArgs [DeviceID, 7,
            // 9] and the clause "{1},{2}", so the template becomes "... AND FieldID IN ( {1},{2}
            // )" with DeviceID bound to {0}.
            string whereclause = string.Empty;
            foreach( long id in FieldIDList.Values ) {
                // whereArgs.Count is read before the Add, so numbering starts at 1 and each
                // placeholder's number matches its ID's position in whereArgs.
                whereclause += "{" + whereArgs.Count + "},";
                whereArgs.Add( id );
            }
            // Drops the trailing comma left by the loop.
            whereclause = whereclause.TrimEnd( ",".ToCharArray() );
            
            using( DbCommand cmd = Database.GetSqlStringCommand(
                SQL_CLEAR_FIELDVALUES_FOR_DEVICEID_AND_FIELDID.Replace( "{1}", whereclause ), whereArgs.ToArray() ) )
                Database.ExecuteNonQuery( cmd );

            if( Database.SupportsTransactions() ) {
                foreach( SortedList<long, object> row in topush ) {
                    // Each collected row gets its own transaction and Guid, so a failure rolls
                    // back only the current row; rows already committed stay in place, and the
                    // exception is rethrown to the caller.
                    using( DbTransaction trans = Database.BeginTransaction() ) {
                        Guid mGuid = Guid.NewGuid();
                        try {
                            // SortedList enumerates in ascending FieldID order, issuing one insert
                            // per field; a null value makes ToString throw, which triggers the
                            // rollback.
                            foreach( KeyValuePair<long, object> val in row ) {
                                // FieldID we will be adding row for.
                                long FieldID = val.Key;
                                // Value for field FieldID.
                                string FieldValue = val.Value.ToString();
                                using( DbCommand cmd = Database.GetSqlStringCommand( SQL_INSERT_FIELDVALUE_ROW,
                                    mGuid.ToString(), FieldID, DeviceID, FieldValue ) )
                                    Database.ExecuteNonQuery( cmd, trans );
                            }
                            trans.Commit();
                        } catch( Exception ) {
                            trans.Rollback();
                            throw;
                        }
                    }
                }
            } else {
                // Without transactions, the row's Guid lets the catch block delete whatever values
                // of this row were already inserted before rethrowing; rows written in earlier
                // iterations remain.
                foreach( SortedList<long, object> row in topush ) {
                    Guid mGuid = Guid.NewGuid();
                    try {
                        foreach( KeyValuePair<long, object> val in row ) {
                            long FieldID = val.Key;
                            string FieldValue = val.Value.ToString();

                            using( DbCommand cmd = Database.GetSqlStringCommand( SQL_INSERT_FIELDVALUE_ROW,
                                mGuid.ToString(), FieldID, DeviceID, FieldValue ) )
                                Database.ExecuteNonQuery( cmd );
                        }
                    } catch( Exception ) {
                        using( DbCommand cmd = Database.GetSqlStringCommand( SQL_CLEAR_FIELDVALUES_FOR_MANAGEDDEVICE_AND_DEVICEID,
                            mGuid.ToString(), DeviceID ) )
                            Database.ExecuteNonQuery( cmd );
                        throw;
                    }
                }
            }
        }
        
        /// <summary>
        /// Converts Collectable.FieldData, one object array per collected row with columns in the
        /// same order as Collectable.Fields, into one FieldID-to-value list per row. For example,
        /// fields Name and Size mapped to IDs 12 and 15, with a row ["C:", 500], give {12: "C:",
        /// 15: 500}.
        /// </summary>
        private SortedList<long,object>[] GenerateUpdateList( Collector Collectable, SortedList<string,long> FieldIDList )
        {
            List<SortedList<long, object>> ret = new List<SortedList<long, object>>();
            foreach( object[] row in Collectable.FieldData ) {
                SortedList<long, object> datapoints = new SortedList<long, object>();
                for( int colnum = 0; colnum < Collectable.Fields.Length; colnum++ ) {
                    // A field name missing from FieldIDList throws KeyNotFoundException, two
                    // fields sharing an ID make Add throw, and a row shorter than Fields throws
                    // IndexOutOfRangeException.
                    long dataFieldId = FieldIDList[Collectable.Fields[colnum].FieldName];
                    datapoints.Add( dataFieldId, row[colnum] );
                }
                ret.Add( datapoints );
            }
            return ret.ToArray(); 
        }

        /// <summary>
        /// Sets the device's UpdateTimestamp to the server's current time; no row changes if the ID
        /// does not exist.
        /// </summary>
        public void UpdateDeviceTimestamp( long DeviceID )
        {
            using( DbCommand cmd = Database.GetSqlStringCommand( SQL_UPDATE_TIMESTAMP_DEVICE_BY_ID, DeviceID ) )
                Database.ExecuteNonQuery( cmd );
        }
        
        public void UpdateDeviceCredentials( long DeviceID, int CredentialID )
        {
            using( DbCommand cmd = Database.GetSqlStringCommand( SQL_UPDATE_CREDENTIAL_BY_DEVICE_ID, CredentialID, DeviceID ) )
                Database.ExecuteNonQuery( cmd );
        }

        /// <summary>
        /// Builds a collectorList document with one collector element per row. Each element carries
        /// Name, WMITable, WhereClause and CollectorID attributes and a nested fields element
        /// listing that collector's fields.
        /// </summary>
        public XmlDocument GetAllCollectorsXml ()
        {
            XmlDocument ret = new XmlDocument();
            //first nodes
            ret.CreateXmlDeclaration ("1.0", "utf-8", string.Empty);
            XmlElement rootnode = ret.CreateElement ("collectorList");

            // Collector elements are buffered, and their fields are fetched in a second pass after
            // this reader is disposed, so only one reader is open at a time.
            List<XmlElement> collectorNodes = new List<XmlElement>();
            using( DbCommand cmd = Database.GetSqlStringCommand( SQL_SELECT_ALL_COLLECTORS ) )
            using( DbDataReader dr = cmd.ExecuteReader() )
                while( dr.Read() ) {
                    XmlElement collector = ret.CreateElement( "collector" );

                    XmlAttribute collNameAttr = ret.CreateAttribute( "Name" );
                    collNameAttr.Value = dr["Name"].ToString();

                    XmlAttribute collTableAttr = ret.CreateAttribute( "WMITable" );
                    collTableAttr.Value = dr["WMITable"].ToString();

                    XmlAttribute collWhereAttr = ret.CreateAttribute( "WhereClause" );
                    collWhereAttr.Value = dr["WhereClause"].ToString();

                    XmlAttribute collIdAttr = ret.CreateAttribute( "CollectorID" );
                    collIdAttr.Value = dr["CollectorID"].ToString();
                    
                    collector.Attributes.Append( collNameAttr );
                    collector.Attributes.Append( collTableAttr );
                    collector.Attributes.Append( collWhereAttr );
                    collector.Attributes.Append( collIdAttr );

                    collectorNodes.Add( collector );
                }
            
            //Map out each field for each collector and add the field as a child node
            for( int row = 0; row < collectorNodes.Count; row++ ) {
                // The ID is recovered from the attribute text written in the first pass, so it
                // needs no extra query.
                long CollectorId = long.Parse( collectorNodes[row].Attributes["CollectorID"].Value );
                collectorNodes[row].AppendChild( GetCollectorFieldsXml( CollectorId, ret ) );
                // Add the collector node back into the root node after it now contains its fields.
                rootnode.AppendChild( collectorNodes[row] );
            }
            ret.AppendChild( rootnode );
            return ret;
        }

        /// <summary>
        /// DocumentContext must be the document the result will be appended to, since XmlDocument
        /// rejects nodes created by another document. LinuxCommand is written as child element text
        /// rather than an attribute, and a NULL column yields empty text because DBNull converts to
        /// an empty string.
        /// </summary>
        public XmlElement GetCollectorFieldsXml( long CollectorID, XmlDocument DocumentContext )
        {
            XmlElement collectorFields = DocumentContext.CreateElement( "fields" );
            using( DbCommand cmd = Database.GetSqlStringCommand( SQL_SELECT_COLLECTOR_FIELD_BY_COLLECTOR_ID, CollectorID ) )
            using( DbDataReader dr = cmd.ExecuteReader() )
                while( dr.Read() ) {
                    XmlElement field = DocumentContext.CreateElement( "field" );

                    XmlAttribute fieldNameAttr = DocumentContext.CreateAttribute( "Name" );
                    fieldNameAttr.Value = dr["Name"].ToString();

                    XmlAttribute fieldTypeAttr = DocumentContext.CreateAttribute( "Type" );
                    fieldTypeAttr.Value = dr["Type"].ToString();

                    XmlElement fieldLinux = DocumentContext.CreateElement( "LinuxCommand" );
                    fieldLinux.InnerText = dr["LinuxCommand"].ToString();
                    
                    field.Attributes.Append( fieldNameAttr );
                    field.Attributes.Append( fieldTypeAttr );
                    field.AppendChild( fieldLinux );
                    
                    collectorFields.AppendChild( field );
                }
            return collectorFields;
        }

        /// <summary>
        /// Returns the enabled ranges as ScanRange objects, mapping the IPStart and IPEnd columns
        /// to StartIP and EndIP. Because DBNull converts to empty text, a NULL ID or Enabled column
        /// makes int.Parse or bool.Parse throw.
        /// </summary>
        public List<ScanRange> GetScanRanges()
        {            
            List<ScanRange> Ranges = new List<ScanRange>();
            using( DbCommand cmd = Database.GetSqlStringCommand( SQL_SELECT_ALL_SCAN_RANGES ) )
            using( DbDataReader dr = cmd.ExecuteReader() )
                while( dr.Read() ) {
                    ScanRange range = new ScanRange();
                    range.ID = int.Parse( dr["ID"].ToString() );
                    range.SiteName = dr["SiteName"].ToString();
                    range.StartIP = dr["IPStart"].ToString();
                    range.EndIP = dr["IPEnd"].ToString();
                    // bool.Parse accepts only "True" or "False" text in any casing, so the column
                    // value must render that way.
                    range.Enabled = bool.Parse( dr["Enabled"].ToString() );
                    Ranges.Add( range );
                }
            return Ranges;
        }

        // This method gets the scan ranges from the database and returns an Xml document object
        // containing all ranges marked as enabled in the database.
        public XmlDocument GetScanRangesXml()
        {
            XmlDocument retval = new XmlDocument();
            retval.CreateXmlDeclaration ("1.0", "utf-8", string.Empty);

            XmlElement rangeList = retval.CreateElement( "scanRanges" );

            using( DbCommand cmd = Database.GetSqlStringCommand( SQL_SELECT_ALL_SCAN_RANGES ) )
            using( DbDataReader dr = cmd.ExecuteReader() )
                while( dr.Read() ) {
                    XmlElement range = retval.CreateElement( "range" );

                    XmlAttribute startAttr = retval.CreateAttribute( "StartAddress" );
                    startAttr.Value = dr["IPstart"].ToString();

                    XmlAttribute endAttr = retval.CreateAttribute( "EndAddress" );
                    endAttr.Value = dr["IPEnd"].ToString();

                    XmlAttribute nameAttr = retval.CreateAttribute( "SiteName" );
                    nameAttr.Value = dr["SiteName"].ToString();

                    XmlAttribute siteIdAttr = retval.CreateAttribute( "SiteID" );
                    // SiteID carries the range's own ID column rather than a separate site key.
                    siteIdAttr.Value = dr["ID"].ToString();

                    XmlAttribute enabledAttr = retval.CreateAttribute( "Enabled" );
                    enabledAttr.Value = dr["Enabled"].ToString();

                    range.Attributes.Append( startAttr );
                    range.Attributes.Append( endAttr );
                    range.Attributes.Append( nameAttr );
                    range.Attributes.Append( siteIdAttr );
                    range.Attributes.Append( enabledAttr );

                    rangeList.AppendChild( range );
                }
            retval.AppendChild( rangeList );
            return retval;
        }
        
        /// <summary>
        /// Emits one credential element per row with CredentialID, Username, Password, NTLM,
        /// Domain, SSH and Standard attributes. The NTLM and SSH columns are cast straight to bool,
        /// so a NULL in either makes the cast throw InvalidCastException.
        /// </summary>
        public XmlDocument GetAgentlessCredentialsXml()
        {
            XmlDocument ret = new XmlDocument();
            ret.CreateXmlDeclaration("1.0", "utf-8", string.Empty);
            XmlElement rootnode = ret.CreateElement("credentialsList");

            using( DbCommand cmd = Database.GetSqlStringCommand( SQL_SELECT_ALL_AGENTLESS_CREDENTIALS ) )
            using( DbDataReader dr = cmd.ExecuteReader() )
                while( dr.Read() ) {
                    XmlElement cred = ret.CreateElement( "credential" );

                    XmlAttribute credIdAttr = ret.CreateAttribute( "CredentialID" );
                    credIdAttr.Value = dr["CredentialID"].ToString();

                    XmlAttribute userNameAttr = ret.CreateAttribute( "Username" );
                    userNameAttr.Value = dr["Username"].ToString();

                    XmlAttribute credPassAttr = ret.CreateAttribute( "Password" );
                    credPassAttr.Value = dr["Password"].ToString();

                    cred.Attributes.Append( userNameAttr );
                    cred.Attributes.Append( credPassAttr );
                    cred.Attributes.Append( credIdAttr );

                    XmlAttribute credNtlmAttr = ret.CreateAttribute("NTLM");
                    XmlAttribute credDomainAttr = ret.CreateAttribute("Domain");
                    // Domain is filled only for NTLM credentials; otherwise its attribute is still
                    // appended with an empty value, so every credential element carries it.
                    if ((bool)dr["NTLM"]) {
                        credNtlmAttr.Value = dr["NTLM"].ToString();
                        credDomainAttr.Value = dr["Domain"].ToString();
                    }
                    else
                    {
                        credNtlmAttr.Value = "False";
                    }
                    cred.Attributes.Append(credNtlmAttr);
                    cred.Attributes.Append(credDomainAttr);

                    XmlAttribute credSshAttr = ret.CreateAttribute("SSH");
                    // A true flag renders through ToString as "True", so either branch writes
                    // "True" or "False" text.
                    if ((bool)dr["SSH"])
                    {
                        credSshAttr.Value = dr["SSH"].ToString();                        
                    }
                    else
                    {
                        credSshAttr.Value = "False";
                    }
                    cred.Attributes.Append(credSshAttr);

                    XmlAttribute credStandardAttr = ret.CreateAttribute("Standard");
                    // Standard is copied as raw text without a cast, so a NULL here becomes an
                    // empty attribute rather than an exception.
                    credStandardAttr.Value = dr["Standard"].ToString();
                    cred.Attributes.Append(credStandardAttr);
                    rootnode.AppendChild( cred );
                }
            ret.AppendChild( rootnode );
            return ret;
        }

        /// <summary>
        /// Order matters: the collector must exist before its field IDs can be read, and the device
        /// before values are written against its ID. A GarraNorDatabaseException from a later step
        /// leaves rows already committed by earlier steps in place.
        /// </summary>
        public void AddOrUpdateDevice( Device Device, Collector Collector )
        {
            long CollectorId = CreateCollector( Collector );
            long DeviceID = CreateDevice( Device );
            // Field IDs are re-read from the database rather than taken from Collector, so the
            // collector's stored fields are what UpdateFields maps column names against.
            SortedList<string,long> FieldIDList = GetAllFieldIdsForCollector( CollectorId );
            UpdateFields( DeviceID, CollectorId, Collector, FieldIDList );
        }
    }
}
