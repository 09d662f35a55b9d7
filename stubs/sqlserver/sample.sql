-- One small DelPro farm for manual runs of the stand-in
-- (python3 stubs/sqlserver/sqlserver.py --sample stubs/sqlserver/sample.sql).
--
-- Devices: computer 1, VMS controller 2, milking robots 3 and 4 (IP 127.0.0.1,
-- so a robot's VNC is the local stand-in), smart gate 5, a deleted robot 6.
-- Times are relative to the moment the sample is loaded (local time, stored
-- as 'YYYY-MM-DD HH:MM:SS.fff'), so the farm always looks recent.
-- Rows for both the 2013/2022 tables and the 2010 ones (AnimalHistoricalData,
-- DailyMilk, AnimalLocation.SystemEntryTimeStamp).

-- '2013' -> the 2013 queries; change to '2010.x' or '2022.x' to try the others
INSERT INTO DatabaseInfo (OID, CurrentAppVersion, PrimaryBackupPath)
VALUES (1, '2013.1.0', 'C:\DelPro\Backup');

INSERT INTO XPObjectType (OID, TypeName) VALUES
 (1, 'DeLaval.DDM.CommonApp.Platform.BO.Devices.ComputerDevice'),
 (2, 'DeLaval.DDM.Devices.Vms.VmsDevice.VmsController'),
 (3, 'DeLaval.DDM.Devices.Vms.VmsDevice.MS.MilkingStationDevice'),
 (4, 'DeLaval.DDM.Devices.Vms.VmsDevice.AnimalTraffic.SmartGate'),
 (5, 'DeLaval.DDM.Devices.Vms.VmsDevice.FeedStation.FeedStationDevice');

INSERT INTO Device (OID, DeviceGuid, DeviceName, Active, Deleted, ControllerDevice, Computer, IPAddress, AmsIPAddress, ObjectType, Herd) VALUES
 (1, '0b6c1a52-3f1e-4c1e-9a51-2f6f2c0a0001', 'DelPro Server', 1, 0, NULL, NULL, '127.0.0.1', '127.0.0.1', 1, 1),
 (2, '0b6c1a52-3f1e-4c1e-9a51-2f6f2c0a0002', 'VMS Controller', 1, 0, NULL, 1, '127.0.0.1', '127.0.0.1', 2, 1),
 (3, '0b6c1a52-3f1e-4c1e-9a51-2f6f2c0a0003', 'VMS 1', 1, 0, 2, NULL, '127.0.0.1', '127.0.0.1', 3, 1),
 (4, '0b6c1a52-3f1e-4c1e-9a51-2f6f2c0a0004', 'VMS 2', 1, 0, 2, NULL, '127.0.0.1', '127.0.0.1', 3, 1),
 (5, '0b6c1a52-3f1e-4c1e-9a51-2f6f2c0a0005', 'Smart Gate 1', 0, 0, 2, NULL, NULL, NULL, 4, 1),
 (6, '0b6c1a52-3f1e-4c1e-9a51-2f6f2c0a0006', 'VMS 3 (removed)', 0, 1, 2, NULL, '127.0.0.1', '127.0.0.1', 3, 1),
 (7, '0b6c1a52-3f1e-4c1e-9a51-2f6f2c0a0007', 'Feed station', 1, 0, 2, NULL, NULL, NULL, 5, 1);

-- the gate alarm 4.107 comes from the controller (SourceId 2 = GateNumber 2)
INSERT INTO Gate (OID, GateNumber) VALUES (5, 2);

-- device settings: AbstractSetting + DeviceSetting (same OID)
INSERT INTO AbstractSetting (OID, PropertyName, StoredValue) VALUES
 (301, 'VncPassword', 'vms1pass'),
 (302, 'RobotVersion', '4.5.0.1234'),
 (303, 'AdditionnalIpAddress', '127.0.0.1'),
 (304, 'MilkingPermission', 'True'),
 (305, 'TeatSprayAmount', '5.5'),
 (306, 'MaxMilkingsPerDay', '4'),
 (307, 'StationLabel', 'VMS 1 - North'),
 (308, 'MsInternal', '0x1F'),
 (309, 'EnableOverrideTankAlarm', 'False'),
 (311, 'VncPassword', 'vms2pass'),
 (312, 'RobotVersion', '4.5.0.1234'),
 (313, 'AdditionnalIpAddress', '127.0.0.1'),
 (314, 'MilkingPermission', 'False'),
 (315, 'TeatSprayAmount', '6'),
 (316, 'MaxMilkingsPerDay', '5'),
 (317, 'StationLabel', 'VMS 2 - South'),
 (318, 'MsInternal', '0x2E'),
 (319, 'EnableOverrideTankAlarm', 'True');
INSERT INTO DeviceSetting (OID, Device)
SELECT OID, CASE WHEN OID < 310 THEN 3 ELSE 4 END FROM AbstractSetting;

-- service counters: two active, one inactive
INSERT INTO ServiceCounterDef (OID, ServiceCounterName) VALUES
 (1, 'MilkingCounter'),
 (2, 'OperatingHoursCounter');
INSERT INTO ServiceTimer (OID, Name, ServiceCounterDef, ServiceTimerDevice, Elapsed, "Limit", isActive) VALUES
 (1, 'Liner change', 1, 3, 1500, 2500, 1),
 (2, 'Vacuum pump service', 2, 4, 312.5, 500, 1),
 (3, 'Old counter', 1, 4, 10, 20, 0);

-- alarms: SystemEvent + Alarm (same OID)
INSERT INTO SystemEvent (OID, Severity, MajorCode, MinorCode, EventTime) VALUES
 (101, 2, 1, 5, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', '-1 days', '-2 hours')),
 (102, 3, 2, 12, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', '-3 hours')),
 (103, 1, 3, 40, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', '-90 minutes')),
 (104, 2, 4, 107, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', '-40 minutes'));
INSERT INTO Alarm (OID, SourceId, SupportingData1, SupportingData2, SupportingData3, SupportingData4, SupportingData5, SupportingData6) VALUES
 (101, 3, 'LF', '12', NULL, NULL, NULL, NULL),
 (102, 4, 'Teat cup 2', 'Vacuum low', '38.5', NULL, NULL, NULL),
 (103, 3, NULL, NULL, NULL, NULL, NULL, NULL),
 (104, 2, 'Gate 1', 'Blocked', NULL, NULL, NULL, NULL);

-- herds, groups, one AnimalDaily per cow (cows 501..506)
INSERT INTO AnimalGroup (OID, Herd) VALUES (1, 1), (2, 2);
INSERT INTO AnimalDaily (OID, AnimalGroup) VALUES (1, 1), (2, 1), (3, 1), (4, 1), (5, 1), (6, 1);

-- milkings of the last days: (OID, robot, cow, minutes ago at the end, duration in minutes,
-- yield, expected yield, destination (1 = tank), cell count (0 = none), MDI (0 = none),
-- incomplete, kickoff)
CREATE TEMP TABLE sample_milking (OID, robot, cow, ago, dur, yield, expected, dest, occ, mdi, incomplete, kickoff);
INSERT INTO sample_milking VALUES
 (1001, 3, 501,   50, 7, 12.4, 12.0, 1, 120, 1.2, 0, 0),
 (1002, 3, 502,  130, 6, 10.1, 11.0, 1,   0, 0.0, 1, 0),
 (1003, 3, 503,  240, 9,  8.0, 10.0, 2, 350, 2.1, 1, 1),
 (1004, 3, 501,  780, 8, 11.7, 12.0, 1, 110, 1.1, 0, 0),
 (1005, 3, 502, 1620, 7, 10.8, 11.0, 1,  95, 1.4, 0, 0),
 (1006, 3, 503, 2880, 6,  9.5, 10.0, 1, 300, 1.9, 0, 0),
 (1011, 4, 504,   35, 8, 13.2, 13.0, 1,  90, 1.0, 0, 0),
 (1012, 4, 505,  180, 6,  9.6, 10.5, 1, 200, 1.8, 0, 0),
 (1013, 4, 506,  360, 5,  7.3,  9.0, 1,   0, 0.0, 0, 1),
 (1014, 4, 504, 1500, 7, 12.9, 13.0, 1,  85, 1.0, 0, 0),
 (1015, 4, 505, 3180, 9, 10.2, 10.5, 1, 180, 1.6, 0, 0);
INSERT INTO SessionMilkYield (OID, TotalYield, ExpectedYield, Destination, BeginTime, EndTime, BasicAnimal, MilkingDevice)
SELECT OID, yield, expected, dest,
       strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', '-' || (ago + dur) || ' minutes'),
       strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', '-' || ago || ' minutes'),
       cow, robot
FROM sample_milking;
INSERT INTO VoluntarySessionMilkYield (OID, Occ, Mdi, Incomplete, Kickoff)
SELECT OID, occ, mdi, incomplete, kickoff FROM sample_milking;
DROP TABLE sample_milking;

-- 2010 schema: the same milkings as AnimalHistoricalData
INSERT INTO AnimalHistoricalData (OID, DateAndTime, EndTime, BasicAnimal, Device, AnimalGroup)
SELECT OID, BeginTime, EndTime, BasicAnimal, MilkingDevice, 1 FROM SessionMilkYield;

-- passages through the smart gate: one shortly before each milking, plus two refusals
INSERT INTO AnimalLocation (OID, Animal, EntryDateTime, SystemEntryTimeStamp)
SELECT 2000 + (OID - 1000), BasicAnimal,
       strftime('%Y-%m-%d %H:%M:%f', BeginTime, '-3 minutes'),
       strftime('%Y-%m-%d %H:%M:%f', BeginTime, '-3 minutes')
FROM SessionMilkYield;
INSERT INTO AnimalLocation (OID, Animal, EntryDateTime, SystemEntryTimeStamp) VALUES
 (2101, 506, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', '-20 minutes'),
             strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', '-20 minutes')),
 (2102, 501, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', '-5 hours'),
             strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', '-5 hours'));

-- daily yield per cow for the last three days (2013/2022: HistoryAnimalDailyData)
WITH d(n) AS (VALUES (1), (2), (3)), c(cow) AS (VALUES (501), (502), (503), (504), (505), (506))
INSERT INTO HistoryAnimalDailyData (OID, DailyYield, "Group", DayDate)
SELECT 3000 + n * 10 + (cow - 500), 22.0 + (cow - 500) * 1.5 + n * 0.5, 1,
       strftime('%Y-%m-%d 00:00:00.000', 'now', 'localtime', '-' || n || ' days')
FROM d, c;

-- the same as 2010 rows: AnimalHistoricalData + DailyMilk
INSERT INTO AnimalHistoricalData (OID, DateAndTime, EndTime, BasicAnimal, Device, AnimalGroup)
SELECT OID + 1000, DayDate, DayDate, 500 + (OID % 10), NULL, 1 FROM HistoryAnimalDailyData;
INSERT INTO DailyMilk (OID, TotalYield)
SELECT OID + 1000, DailyYield FROM HistoryAnimalDailyData;

-- concentrate fed at each milking (AnimalFeedConsumed; 2010: its OID is an AnimalHistoricalData row)
INSERT INTO AnimalFeedConsumed (OID, AnimalDaily, Consumed, DateAndTime)
SELECT OID + 4000, BasicAnimal - 500, round(TotalYield * 0.25, 2), EndTime FROM SessionMilkYield;
INSERT INTO AnimalHistoricalData (OID, DateAndTime, EndTime, BasicAnimal, Device, AnimalGroup)
SELECT OID, DateAndTime, DateAndTime, AnimalDaily + 500, NULL, 1 FROM AnimalFeedConsumed;
