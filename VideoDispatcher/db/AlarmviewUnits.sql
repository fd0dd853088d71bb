-- AlarmviewUnits.mdb: the panels (Units), the two-way commands (Commands) and the saved queries.
-- Read by the Jet stand-in (stubs/Jet): DATETIME columns come back as DateTime, text compares ignore case.
CREATE TABLE Units (ID INTEGER PRIMARY KEY AUTOINCREMENT, UnitID TEXT(20) COLLATE NOCASE, LastConntact DATETIME, LastEvent TEXT(255) COLLATE NOCASE, Status TEXT(1) COLLATE NOCASE, LastIP TEXT(20) COLLATE NOCASE, SecurityLevel TEXT(10) COLLATE NOCASE, Enable TEXT(5) COLLATE NOCASE);
CREATE TABLE Commands (ID INTEGER PRIMARY KEY AUTOINCREMENT, AccountID TEXT(8) COLLATE NOCASE, CmdSeqNum TEXT(4) COLLATE NOCASE, GprsSeqNum TEXT(4) COLLATE NOCASE, CmdCode TEXT(4) COLLATE NOCASE, CmdData TEXT(20) COLLATE NOCASE, TimeSent DATETIME, Ack TEXT(4) COLLATE NOCASE, Reply TEXT(2) COLLATE NOCASE, RetryCount TEXT(4) COLLATE NOCASE);
-- Saved queries, by name, in Access's SQL; TDB.WriteTimeStamp runs them with CommandType.StoredProcedure.
CREATE TABLE SavedQueries (Name TEXT(64) PRIMARY KEY COLLATE NOCASE, SQL TEXT);
INSERT INTO SavedQueries VALUES ('MyUpdateCHK', 'PARAMETERS pUnitID Text ( 255 ); SELECT ID, Status FROM Units WHERE UnitID = [pUnitID];');
INSERT INTO SavedQueries VALUES ('MyUpdate', 'PARAMETERS pStatus Text ( 255 ), pLastEvent Text ( 255 ), pLastIP Text ( 255 ), MyId Long; UPDATE Units SET Status = [pStatus], LastEvent = [pLastEvent], LastIP = [pLastIP], LastConntact = Now() WHERE ID = [MyId];');
