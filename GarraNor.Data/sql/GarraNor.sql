-- GarraNor database schema (SQL Server): the tables and columns that DatabaseManager's statements use.
-- The ids that DatabaseManager inserts rows for are bigint identity columns (read with ExecuteScalar<long>);
-- scan ranges and agentless credentials are entered by the administrator with their ids.
-- Devices, collectors and a collector's fields are looked up by name, so their names are unique.

CREATE TABLE Devices (
    DeviceID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(255) NOT NULL UNIQUE,
    SiteID bigint NOT NULL,
    UpdateTimestamp datetime NULL,
    CredentialSet int NULL
);

CREATE TABLE IPAddresses (
    DeviceID bigint NOT NULL,
    IPAddress nvarchar(45) NOT NULL
);

CREATE TABLE Collectors (
    CollectorID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(255) NOT NULL UNIQUE,
    WMITable nvarchar(255) NOT NULL,
    WhereClause nvarchar(1000) NULL
);

CREATE TABLE CollectorFields (
    FieldID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CollectorID bigint NOT NULL,
    Name nvarchar(255) NOT NULL,
    Type nvarchar(255) NOT NULL,
    LinuxCommand nvarchar(1000) NULL,
    UNIQUE (CollectorID, Name)
);

CREATE TABLE FieldValues (
    ManagedDeviceID nvarchar(36) NOT NULL,
    FieldID bigint NOT NULL,
    DeviceID bigint NOT NULL,
    Value nvarchar(max) NULL
);

CREATE TABLE IPScanRanges (
    ID int NOT NULL PRIMARY KEY,
    SiteName nvarchar(255) NOT NULL,
    IPStart nvarchar(15) NOT NULL,
    IPEnd nvarchar(15) NOT NULL,
    Enabled bit NOT NULL
);

CREATE TABLE AgentlessCredentials (
    CredentialID int NOT NULL PRIMARY KEY,
    Username nvarchar(255) NOT NULL,
    Password nvarchar(255) NOT NULL,
    NTLM bit NOT NULL,
    Domain nvarchar(255) NULL,
    Standard bit NOT NULL,
    SSH bit NOT NULL
);
