-- The tables and columns that the two servers' Listen classes read and write.
-- Plain SQL that runs on SQL Server and on SQLite alike (the stand-in in stubs/).

-- A meter bound to a route, and the route's name.
CREATE TABLE Meters (MeterID int NOT NULL PRIMARY KEY, RouteID bigint NOT NULL);
CREATE TABLE Route (RouteID bigint NOT NULL PRIMARY KEY, Name nvarchar(50) NOT NULL);

-- Spot cards and patrol men, by card number as the meters report it (eight hex digits).
CREATE TABLE Cards (ID int NOT NULL PRIMARY KEY, CardID nvarchar(16) NOT NULL, Name nvarchar(50), Removed int NOT NULL DEFAULT 0);
CREATE TABLE Users (CardID nvarchar(16) NOT NULL, UserName nvarchar(50), Removed int NOT NULL DEFAULT 0);

-- The check items of each spot (LocusID is Cards.ID) on a route.
CREATE TABLE RouteCheckItem (RouteID bigint NOT NULL, LocusID int NOT NULL, ItemID int NOT NULL);

-- Patrol records, their check-item values, and when each arrived.
CREATE TABLE Origin (OriginID bigint NOT NULL PRIMARY KEY, CardID nvarchar(16), PatrolMan nvarchar(16), [Time] nvarchar(32), MeterID int, RouteID bigint, isAgent int, Comments nvarchar(255));
CREATE TABLE OriginData (OriginID bigint NOT NULL, ItemID int NOT NULL, PatrolData float);
CREATE TABLE ReceiveEvent (ReceiveID bigint NOT NULL PRIMARY KEY, ReceiveTime nvarchar(32), OriginID bigint, DeviceID int, EventType int);

-- Every frame as received.
CREATE TABLE rcData (DeviceID int, CardID nvarchar(16), InspCard nvarchar(16), cTime nvarchar(32), isAgent int, rcData varbinary(1000));
