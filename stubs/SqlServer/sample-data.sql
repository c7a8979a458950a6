-- Sample data for the README's run against the SQL Server stand-in (stubs/): one enabled scan range over
-- loopback addresses (the sample devices of stubs/System.Management/devices at 127.0.0.2 and 127.0.0.3, and
-- 127.0.0.4 where no device answers), a standard and a non-standard credential, and two collectors.
INSERT INTO IPScanRanges (ID, SiteName, IPStart, IPEnd, Enabled) VALUES (1, 'Lab', '127.0.0.2', '127.0.0.4', 1);

INSERT INTO AgentlessCredentials (CredentialID, Username, Password, NTLM, Domain, Standard, SSH) VALUES (1, 'administrator', 'Admin#2026', 1, 'LAB', 1, 0);
INSERT INTO AgentlessCredentials (CredentialID, Username, Password, NTLM, Domain, Standard, SSH) VALUES (2, 'localadmin', 'Local#2026', 0, NULL, 0, 0);

INSERT INTO Collectors (Name, WMITable, WhereClause) VALUES ('OperatingSystem', 'Win32_OperatingSystem', '');
INSERT INTO CollectorFields (CollectorID, Name, Type) SELECT CollectorID, 'Caption', 'System.String' FROM Collectors WHERE Name = 'OperatingSystem';
INSERT INTO CollectorFields (CollectorID, Name, Type) SELECT CollectorID, 'Version', 'System.String' FROM Collectors WHERE Name = 'OperatingSystem';

INSERT INTO Collectors (Name, WMITable, WhereClause) VALUES ('FixedDisks', 'Win32_LogicalDisk', 'DriveType = 3');
INSERT INTO CollectorFields (CollectorID, Name, Type) SELECT CollectorID, 'DeviceID', 'System.String' FROM Collectors WHERE Name = 'FixedDisks';
INSERT INTO CollectorFields (CollectorID, Name, Type) SELECT CollectorID, 'Size', 'System.UInt64' FROM Collectors WHERE Name = 'FixedDisks';
INSERT INTO CollectorFields (CollectorID, Name, Type) SELECT CollectorID, 'FreeSpace', 'System.UInt64' FROM Collectors WHERE Name = 'FixedDisks';
