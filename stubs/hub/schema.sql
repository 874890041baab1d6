-- Tables of the Hub database that NordeRia (002) and TorleVex (003) read and write, with the columns
-- their statements name. BIT columns are flags: the stand-in answers them as "true"/"false".
CREATE TABLE Users (
    Id INTEGER PRIMARY KEY, Username TEXT, Name TEXT, PasswordHash TEXT,
    IsLockedOut BIT NOT NULL DEFAULT 0, RequiresPasswordChange BIT NOT NULL DEFAULT 0,
    IsWithTALTETRA BIT NOT NULL DEFAULT 1, RoleId INTEGER, ADCredentials TEXT,
    IsOffshore BIT NOT NULL DEFAULT 0, EmailAddress TEXT, StartDate DATETIME, EndDate DATETIME,
    BirthDate DATETIME, CanApproveWorkflows BIT NOT NULL DEFAULT 0, DeskPhone TEXT, WorkPhone TEXT,
    CellPhone TEXT, RenvanixId TEXT, EmergencyContactName TEXT, EmergencyContactNumber TEXT,
    EmergencyContactRelation TEXT, ReportsTo INTEGER);
CREATE TABLE UserPasswords (
    UserPasswordId INTEGER PRIMARY KEY, UserId INTEGER NOT NULL, PasswordHash TEXT,
    DateCreated DATETIME NOT NULL DEFAULT (datetime('now', 'localtime')));
CREATE TABLE UserFailedAuths (
    UserFailedAuthId INTEGER PRIMARY KEY, TypedUsername TEXT, Timestamp DATETIME);
CREATE TABLE Clients (
    Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, IsDeleted BIT NOT NULL DEFAULT 0);
CREATE TABLE DeliveryWorkflows (
    WorkflowId INTEGER PRIMARY KEY, ClientId INTEGER, Name TEXT NOT NULL,
    IsHidden BIT NOT NULL DEFAULT 0, Status INTEGER NOT NULL DEFAULT 1);
CREATE TABLE CaptureDocuments (
    CaptureDocumentId INTEGER PRIMARY KEY, RobotId INTEGER NOT NULL, Name TEXT, Version TEXT,
    Comments TEXT, CreatedBy INTEGER, CreatedDate DATETIME NOT NULL DEFAULT (datetime('now', 'localtime')),
    IsPublished BIT NOT NULL DEFAULT 0, PublishedDate DATETIME, PublishedBy INTEGER, ComplexityIndex REAL);
CREATE TABLE Notifications (
    NotificationId INTEGER PRIMARY KEY, UserId INTEGER, Notification TEXT,
    NotificationActionTypeId INTEGER, ArgumentId INTEGER, Timestamp DATETIME);
CREATE TABLE UserStats (
    UserStatId INTEGER PRIMARY KEY, UserId INTEGER, StatisticType INTEGER, ArgumentId INTEGER,
    TimeStamp DATETIME);
CREATE TABLE WorkflowReviewRequests (
    WorkflowReviewRequestId INTEGER PRIMARY KEY, WorkflowId INTEGER, RequestorId INTEGER,
    RequestDate DATETIME, RequestComments TEXT, IsApproved BIT NOT NULL DEFAULT 0, ApproverId INTEGER,
    ApprovalDate DATETIME);
