-- DelPro tables as the ELVALIX client service reads them (SQLite DDL for
-- stubs/sqlserver/sqlserver.py, the stand-in for the farm's SQL Server).
--
-- Only the columns that QueryProvider and the 2010/2013/2022 schema
-- providers name, plus the OID keys.  Declared types are SQL Server type
-- names: the stand-in sends each column with the matching TDS type
-- (INT -> int, BIT -> bit, FLOAT -> float, NVARCHAR -> nvarchar,
-- UNIQUEIDENTIFIER -> uniqueidentifier, DATETIME -> datetime).
-- Text columns compare case-insensitively, like SQL Server's default
-- collation.  DATETIME values are stored as text 'YYYY-MM-DD HH:MM:SS.fff'
-- (local time).  OID INTEGER PRIMARY KEY: given explicitly, or assigned
-- by SQLite when an INSERT leaves it out.

-- XPO class names of persistent objects (Device.ObjectType points here)
CREATE TABLE XPObjectType (
    OID INTEGER PRIMARY KEY,
    TypeName NVARCHAR(254) COLLATE NOCASE
);

-- computers, controllers, milking robots, gates, ...
CREATE TABLE Device (
    OID INTEGER PRIMARY KEY,
    DeviceGuid UNIQUEIDENTIFIER COLLATE NOCASE,
    DeviceName NVARCHAR(100) COLLATE NOCASE,
    Active BIT NOT NULL DEFAULT 1,
    Deleted BIT NOT NULL DEFAULT 0,
    ControllerDevice INT,            -- Device.OID of the controller
    Computer INT,                    -- Device.OID of the computer (controllers)
    IPAddress NVARCHAR(50) COLLATE NOCASE,
    AmsIPAddress NVARCHAR(50) COLLATE NOCASE,   -- 2022 schema
    ObjectType INT,                  -- XPObjectType.OID
    Herd INT                         -- AnimalGroup.Herd
);

-- device parameters: DeviceSetting.OID = AbstractSetting.OID
CREATE TABLE AbstractSetting (
    OID INTEGER PRIMARY KEY,
    PropertyName NVARCHAR(100) COLLATE NOCASE,
    StoredValue NVARCHAR(4000) COLLATE NOCASE
);

CREATE TABLE DeviceSetting (
    OID INTEGER PRIMARY KEY,
    Device INT                       -- Device.OID
);

-- alarms: SystemEvent.OID = Alarm.OID
CREATE TABLE SystemEvent (
    OID INTEGER PRIMARY KEY,
    Severity INT,
    MajorCode INT,
    MinorCode INT,
    EventTime DATETIME
);

CREATE TABLE Alarm (
    OID INTEGER PRIMARY KEY,
    SourceId INT,                    -- Device.OID (and Gate.GateNumber for gate alarms)
    SupportingData1 NVARCHAR(255) COLLATE NOCASE,
    SupportingData2 NVARCHAR(255) COLLATE NOCASE,
    SupportingData3 NVARCHAR(255) COLLATE NOCASE,
    SupportingData4 NVARCHAR(255) COLLATE NOCASE,
    SupportingData5 NVARCHAR(255) COLLATE NOCASE,
    SupportingData6 NVARCHAR(255) COLLATE NOCASE
);

CREATE TABLE Gate (
    OID INTEGER PRIMARY KEY,         -- Device.OID of the gate device
    GateNumber INT
);

-- service counters
CREATE TABLE ServiceCounterDef (
    OID INTEGER PRIMARY KEY,
    ServiceCounterName NVARCHAR(100) COLLATE NOCASE
);

CREATE TABLE ServiceTimer (
    OID INTEGER PRIMARY KEY,
    Name NVARCHAR(100) COLLATE NOCASE,
    ServiceCounterDef INT,           -- ServiceCounterDef.OID
    ServiceTimerDevice INT,          -- Device.OID
    Elapsed FLOAT,
    "Limit" FLOAT,                   -- LIMIT is an SQLite keyword: quoted here, the stand-in quotes it in queries
    isActive BIT NOT NULL DEFAULT 1
);

-- milkings: SessionMilkYield.OID = VoluntarySessionMilkYield.OID
-- (= AnimalHistoricalData.OID in the 2010 schema)
CREATE TABLE SessionMilkYield (
    OID INTEGER PRIMARY KEY,
    TotalYield FLOAT,
    ExpectedYield FLOAT,
    Destination INT,                 -- 1 = tank
    BeginTime DATETIME,
    EndTime DATETIME,
    BasicAnimal INT,
    MilkingDevice INT                -- Device.OID
);

CREATE TABLE VoluntarySessionMilkYield (
    OID INTEGER PRIMARY KEY,
    Occ INT,                         -- cell count, 0 = not measured
    Mdi FLOAT,                       -- 0 = not measured
    Incomplete INT,
    Kickoff INT
);

-- passages
CREATE TABLE AnimalLocation (
    OID INTEGER PRIMARY KEY,
    Animal INT,
    EntryDateTime DATETIME,
    SystemEntryTimeStamp DATETIME    -- 2010 schema
);

-- 2010 schema: common part of milkings, daily milk and feed rows
CREATE TABLE AnimalHistoricalData (
    OID INTEGER PRIMARY KEY,
    DateAndTime DATETIME,
    EndTime DATETIME,
    BasicAnimal INT,
    Device INT,                      -- Device.OID
    AnimalGroup INT                  -- AnimalGroup.OID
);

CREATE TABLE DailyMilk (
    OID INTEGER PRIMARY KEY,         -- AnimalHistoricalData.OID
    TotalYield FLOAT
);

-- 2013/2022 schema: daily yield per animal
CREATE TABLE HistoryAnimalDailyData (
    OID INTEGER PRIMARY KEY,
    DailyYield FLOAT,
    "Group" INT,                     -- AnimalGroup.OID
    DayDate DATETIME
);

CREATE TABLE AnimalGroup (
    OID INTEGER PRIMARY KEY,
    Herd INT
);

CREATE TABLE AnimalDaily (
    OID INTEGER PRIMARY KEY,
    AnimalGroup INT                  -- AnimalGroup.OID
);

CREATE TABLE AnimalFeedConsumed (
    OID INTEGER PRIMARY KEY,         -- = AnimalHistoricalData.OID in the 2010 schema
    AnimalDaily INT,                 -- AnimalDaily.OID
    Consumed FLOAT,
    DateAndTime DATETIME
);

-- CurrentAppVersion: first part '2010' -> 2010 queries, '2022' or later -> 2022, else 2013
CREATE TABLE DatabaseInfo (
    OID INTEGER PRIMARY KEY,
    CurrentAppVersion NVARCHAR(50) COLLATE NOCASE,
    PrimaryBackupPath NVARCHAR(260) COLLATE NOCASE
);
