-- Config.mdb: the receiver's settings and its code tables. Plain statements, one after another.
-- Read by the Jet stand-in (stubs/Jet): text compares ignore case, as in Jet.
CREATE TABLE Config (VarName TEXT(50) COLLATE NOCASE, VarValue TEXT COLLATE NOCASE);
CREATE TABLE CidCodes (Code TEXT(4) COLLATE NOCASE, SIA TEXT(10) COLLATE NOCASE, [Desc] TEXT(255) COLLATE NOCASE);
CREATE TABLE DevNumber ([No] TEXT(3) COLLATE NOCASE, [Desc] TEXT(255) COLLATE NOCASE, DescID TEXT(10) COLLATE NOCASE);
CREATE TABLE UserNumber ([No] TEXT(3) COLLATE NOCASE, [Desc] TEXT(255) COLLATE NOCASE, DescID TEXT(10) COLLATE NOCASE);
CREATE TABLE SwapNumber ([No] TEXT(3) COLLATE NOCASE, [Desc] TEXT(255) COLLATE NOCASE, DescID TEXT(10) COLLATE NOCASE);
CREATE TABLE DevOrUser (Code TEXT(4) COLLATE NOCASE, Owner TEXT(10) COLLATE NOCASE);
CREATE TABLE TwoWayCommands (Code TEXT(4) COLLATE NOCASE, [Desc] TEXT(255) COLLATE NOCASE);
CREATE TABLE TwoWayAck (Code TEXT(4) COLLATE NOCASE, [Desc] TEXT(255) COLLATE NOCASE);

-- Settings: every server address is this machine.
INSERT INTO Config (VarName, VarValue) VALUES
('Portno', '7001'), ('dbPath', 'None'), ('Language', 'English'), ('Debug', '1'), ('Workstation', 'Receiver'),
('MasterSound', 'False'), ('soundFire', 'True'), ('soundAlarm', 'True'), ('soundMedical', 'True'),
('MaxLVLength', '100'), ('MaxCmdCount', '50'), ('VidDispMaxSize', '2000000000'),
('ProtocolName', 'MTXML'), ('XMLserverIP', '127.0.0.1'), ('XMLserverPort', '8880'),
('IBSrecnum', '1'), ('IBSlinenum', '1'), ('IBSserverIP', '127.0.0.1'), ('IBSserverPort', '8880'),
('IBSfolder', 'IBSVideos'), ('IBSVirtualDir', 'IBSVideos'),
('AdemcoRecID', '1'), ('AdemcoLineID', '1'), ('AdemcoBaud', '2400'), ('AdemcoComPort', '1'),
('AdemcoParity', '2'), ('AdemcoStop', '0'), ('AdemcoFlow', '0'),
('MTXMLport', '8880'), ('MTXMLip', '127.0.0.1'), ('MTXMLSeperatePics', 'True'), ('MTXMLvideo', 'VideoAndEvents'),
('MTXMLExtraProtocol', 'None'), ('MTXMLBufferLength', '1000'), ('MTXMLRetryCount', '8'), ('MTXMLRetryDelay', '10'),
('MTXMLLeaveSocketOpen', 'True'), ('MtxmlKeepAliveTimeout', '1'),
('SentinelIP', '127.0.0.1'), ('SentinelPort', '8880'), ('SentinelParameters', '/XMLEventProcessor/Service/EventProcessor'),
('SurReceiver', '1'), ('SurLine', '1'), ('SurBuad', '2400'), ('SurCom', '1'), ('SurParity', '0'), ('SurFlow', 'false'),
('SurPort', '8833'), ('SurIP', '127.0.0.1'), ('SurIpSerial', 'Ip'), ('SurHeader', 'False'), ('SurHeartbeat', 'False'),
('MLR2', 'false'), ('SVip', '127.0.0.1'), ('SVport', '8880'), ('SVs_num', ''),
('SuperForward', 'False'), ('SuperBlockForward', 'False'), ('SuperIPtarget', '127.0.0.1'), ('SuperLossTimeout', '0'),
('TcpLossAccId', '8000'), ('TwoWayRetryTimeout', '15'), ('TwoWayTotalRetries', '3'),
('RemConnIpAddress', '127.0.0.1'), ('RemConnPort', '7002'),
('SmtpHost', '127.0.0.1'), ('SmtpPort', '2525'), ('EnableSsl', 'False'), ('Login', ''), ('Password', ''), ('Email', 'receiver@localhost'),
('LoginConfig', '<LoginConfig><Login User="Admin" Password="admin" /></LoginConfig>');

-- Contact-ID codes (qualifier 1 new event, 3 restore) with their SIA codes, stored with a leading 'N'.
INSERT INTO CidCodes (Code, SIA, [Desc]) VALUES
('1100', 'NMA', 'Medical Alarm'), ('3100', 'NMH', 'Medical Restore'),
('1110', 'NFA', 'Fire Alarm'), ('3110', 'NFH', 'Fire Restore'),
('1120', 'NPA', 'Panic Alarm'), ('3120', 'NPH', 'Panic Restore'),
('1130', 'NBA', 'Burglary Alarm'), ('3130', 'NBH', 'Burglary Restore'),
('1137', 'NTA', 'Tamper'), ('3137', 'NTR', 'Tamper Restore'),
('1151', 'NGA', 'Gas Alarm'), ('3151', 'NGH', 'Gas Restore'),
('1154', 'NWA', 'Water Leakage'), ('3154', 'NWH', 'Water Leakage Restore'),
('1301', 'NAT', 'AC Loss'), ('3301', 'NAR', 'AC Restore'),
('1302', 'NYT', 'Low System Battery'), ('3302', 'NYR', 'System Battery Restore'),
('1350', 'NYC', 'System Communication Loss'), ('3350', 'NYK', 'System Communication Restore'),
('1356', 'NNT', 'TCP Communication Loss'), ('3356', 'NNR', 'TCP Communication Restore'),
('1380', 'NUT', 'Sensor Trouble'), ('3380', 'NUJ', 'Sensor Trouble Restore'),
('1381', 'NUS', 'Loss of Supervision'), ('3381', 'NUR', 'Supervision Restore'),
('1384', 'NXT', 'RF Low Battery'), ('3384', 'NXR', 'RF Low Battery Restore'),
('1401', 'NOP', 'Disarm by User'), ('3401', 'NCL', 'Arm by User'),
('3441', 'NNL', 'Armed Stay'), ('3456', 'NCG', 'Partial Arm'), ('1458', 'NOP', 'User on Premises'),
('1570', 'NUB', 'Zone Bypass'), ('3570', 'NUU', 'Zone Bypass Restore'),
('1602', 'NRP', 'Periodic Test Report');

-- Whose number an event's source is: a zone (Device) or a user (User).
INSERT INTO DevOrUser (Code, Owner) SELECT Code, 'Device' FROM CidCodes WHERE Code NOT IN ('1401', '3401', '3441', '3456', '1458');
INSERT INTO DevOrUser (Code, Owner) VALUES ('1401', 'User'), ('3401', 'User'), ('3441', 'User'), ('3456', 'User'), ('1458', 'User');

-- Zone, user and swap numbers as the panels send them (three digits).
WITH RECURSIVE n(x) AS (SELECT 0 UNION ALL SELECT x + 1 FROM n WHERE x < 64)
INSERT INTO DevNumber ([No], [Desc], DescID) SELECT printf('%03d', x), CASE x WHEN 0 THEN 'Control Panel' ELSE 'Zone' END, x FROM n;
WITH RECURSIVE n(x) AS (SELECT 0 UNION ALL SELECT x + 1 FROM n WHERE x < 32)
INSERT INTO UserNumber ([No], [Desc], DescID) SELECT printf('%03d', x), CASE x WHEN 0 THEN 'Master' ELSE 'User' END, x FROM n;
WITH RECURSIVE n(x) AS (SELECT 0 UNION ALL SELECT x + 1 FROM n WHERE x < 99)
INSERT INTO SwapNumber ([No], [Desc], DescID) SELECT printf('%03d', x), CASE x % 20 WHEN 0 THEN 'Channel' ELSE 'Reason' END, x FROM n;

-- Two-way command codes (two hex digits) and acks (four hex digits; "01" is the panel's own ack).
INSERT INTO TwoWayCommands (Code, [Desc]) VALUES
('00', 'Unknown Command'), ('01', 'Disarm'), ('02', 'Arm Away'), ('03', 'Arm Home'), ('04', 'Arm Partial'),
('05', 'Remote Look-in'), ('06', 'PGM On/Off'), ('07', 'Remote Connection');
INSERT INTO TwoWayAck (Code, [Desc]) VALUES
('01', 'Acknowledged by Panel'), ('1001', 'Ack'), ('1002', 'Nack'), ('1003', 'Action Not Supported'),
('1004', 'Wrong Parameter'), ('1005', 'Command Code Not Valid'), ('1006', 'Busy');

-- E-mail reports (EmailConfigDb): per-account settings, their contacts (ContactNo 1 to 6) and the
-- report group of each Contact-ID code. A code without a group sends no report, except the unit
-- supervision loss and restore codes, which follow the account's Service flag.
CREATE TABLE EmailAccounts (AccountId TEXT(50) COLLATE NOCASE NOT NULL PRIMARY KEY, SendEmails BIT, SendAlarm BIT, SendAlarmRestore BIT, SendArmDisarm BIT, SendPower BIT, SendService BIT);
CREATE TABLE EmailContacts (AccountId TEXT(50) COLLATE NOCASE NOT NULL, ContactNo INTEGER NOT NULL, Email TEXT(255) COLLATE NOCASE, SendEventReport BIT, SendVisualReport BIT, PRIMARY KEY (AccountId, ContactNo));
CREATE TABLE EmailEventGroups (Code TEXT(4) COLLATE NOCASE NOT NULL PRIMARY KEY, GroupName TEXT(20) COLLATE NOCASE);
INSERT INTO EmailEventGroups (Code, GroupName) VALUES
('1100', 'Alarm'), ('1110', 'Alarm'), ('1120', 'Alarm'), ('1130', 'Alarm'), ('1137', 'Alarm'), ('1151', 'Alarm'), ('1154', 'Alarm'),
('3100', 'Restore'), ('3110', 'Restore'), ('3120', 'Restore'), ('3130', 'Restore'), ('3137', 'Restore'), ('3151', 'Restore'), ('3154', 'Restore'),
('1401', 'Arm/Disarm'), ('3401', 'Arm/Disarm'), ('3441', 'Arm/Disarm'), ('3456', 'Arm/Disarm'), ('1458', 'Arm/Disarm'),
('1301', 'Power'), ('3301', 'Power'), ('1302', 'Power'), ('3302', 'Power'), ('1384', 'Power'), ('3384', 'Power'),
('1356', 'Service'), ('3356', 'Service'), ('1380', 'Service'), ('3380', 'Service'), ('1381', 'Service'), ('3381', 'Service'),
('1570', 'Service'), ('3570', 'Service'), ('1602', 'Service');
