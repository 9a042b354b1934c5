-- The census database, applied when the database file is new. Record tables have a column per field
-- (tblFields); a choice field holds the ID of a choice of its list (tblChoices).
CREATE TABLE tblProjects (ID INTEGER PRIMARY KEY, Name TEXT, TemplateID INTEGER, TableName TEXT);
CREATE TABLE tblFields (ProjectID INTEGER, ID INTEGER, Name TEXT, ChoiceList TEXT NOT NULL DEFAULT '');
CREATE TABLE tblChoices (ID INTEGER PRIMARY KEY, List TEXT, Name TEXT);
CREATE TABLE tblSettings (Name TEXT PRIMARY KEY, Value TEXT);
CREATE TABLE tblQueries (ProjectID INTEGER, ID INTEGER, Name TEXT, FieldName TEXT NOT NULL DEFAULT '', Value TEXT);
CREATE TABLE tblListLayouts (ProjectID INTEGER, ID INTEGER, Name TEXT, FieldIDs TEXT);
CREATE TABLE tblAttachments (ID INTEGER PRIMARY KEY, ProjectID INTEGER, RecordID INTEGER, nCategory INTEGER, FileName TEXT);

CREATE TABLE tblAssets (ID INTEGER PRIMARY KEY, Name TEXT, AssetTag TEXT, AssetType TEXT, AssetTypeFull TEXT, SerialNumber TEXT,
  Model TEXT, Manufacturer TEXT, Location TEXT, Allocated_To_Person TEXT, ExternalID TEXT, IntegrationSource TEXT,
  Organizational_Unit TEXT, ToDoActions TEXT, LastAudit TEXT, User_Confirmation TEXT);
CREATE TABLE tblUsers (ID INTEGER PRIMARY KEY, UserName TEXT, Full_Name TEXT, First_Name TEXT, Last_Name TEXT, Email_1 TEXT,
  EmployeeID TEXT, Lunch_ID TEXT, Grade_Level TEXT, Homeroom_Teacher TEXT, Location TEXT, Category TEXT, DisplayPic TEXT,
  Organization TEXT, ExternalID TEXT);
CREATE TABLE tblConfigurationItems (ID INTEGER PRIMARY KEY, Name TEXT, Type TEXT, SourceType TEXT, EntityType TEXT, ClientID TEXT,
  TenantID TEXT, SecretKey TEXT, ServiceURL TEXT, Enabled TEXT, SyncUsers TEXT, LostOU TEXT, UserFieldToMap TEXT);

INSERT INTO tblProjects VALUES (1, 'Assets', 1, 'tblAssets'), (2, 'Users', 2, 'tblUsers'), (3, 'Configuration Items', 3, 'tblConfigurationItems');

INSERT INTO tblFields VALUES (1, 1, 'ID', ''), (1, 2, 'Name', ''), (1, 3, 'AssetTag', ''), (1, 4, 'AssetType', 'AssetTypes'),
  (1, 5, 'AssetTypeFull', 'AssetTypes'), (1, 6, 'SerialNumber', ''), (1, 7, 'Model', ''), (1, 8, 'Manufacturer', ''),
  (1, 9, 'Location', 'Locations'), (1, 10, 'Allocated_To_Person', ''), (1, 11, 'ExternalID', ''), (1, 12, 'IntegrationSource', ''),
  (1, 13, 'Organizational_Unit', 'OrganizationalUnits'), (1, 14, 'ToDoActions', ''), (1, 15, 'LastAudit', ''), (1, 16, 'User_Confirmation', '');
INSERT INTO tblFields VALUES (2, 1, 'ID', ''), (2, 2, 'UserName', ''), (2, 3, 'Full_Name', ''), (2, 4, 'First_Name', ''),
  (2, 5, 'Last_Name', ''), (2, 6, 'Email_1', ''), (2, 7, 'EmployeeID', ''), (2, 8, 'Lunch_ID', ''), (2, 9, 'Grade_Level', ''),
  (2, 10, 'Homeroom_Teacher', ''), (2, 11, 'Location', 'Locations'), (2, 12, 'Category', 'UserCategories'), (2, 13, 'DisplayPic', ''),
  (2, 14, 'Organization', ''), (2, 15, 'ExternalID', '');
INSERT INTO tblFields VALUES (3, 1, 'ID', ''), (3, 2, 'Name', ''), (3, 3, 'Type', ''), (3, 4, 'SourceType', ''), (3, 5, 'EntityType', ''),
  (3, 6, 'ClientID', ''), (3, 7, 'TenantID', ''), (3, 8, 'SecretKey', ''), (3, 9, 'ServiceURL', ''), (3, 10, 'Enabled', ''),
  (3, 11, 'SyncUsers', ''), (3, 12, 'LostOU', ''), (3, 13, 'UserFieldToMap', '');

INSERT INTO tblChoices VALUES (1, 'UserCategories', 'Organization'), (2, 'UserCategories', 'Member Staff'),
  (3, 'AssetTypes', 'Laptop'), (4, 'AssetTypes', 'Desktop'), (5, 'AssetTypes', 'Chromebook'), (6, 'Locations', 'Main Campus');

INSERT INTO tblSettings VALUES ('MyCenConfigurationName', 'Census'), ('EnableForIdentityAuth', '0'), ('AZRE_Enabled', '0'),
  ('Allow_access_GSuite_IntegrationAPI', '0');

INSERT INTO tblQueries VALUES (1, 1, 'All assets', '', ''), (2, 2, 'All users', '', '');
INSERT INTO tblListLayouts VALUES (1, 1, 'Assets', '1,2,3,4,6,9'), (2, 2, 'Users', '1,2,3,6');

INSERT INTO tblUsers (ID, UserName, Full_Name, Category) VALUES (1, 'svc', 'Census service', '2'), (2, 'admin', 'Administrator', '2');
