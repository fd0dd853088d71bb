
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
