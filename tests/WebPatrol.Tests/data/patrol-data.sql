-- A route with one spot (Gate A, card 0000012C, three check items) and one patrol man, bound to meter 300.
INSERT INTO Route (RouteID, Name) VALUES (1, 'North gate');
INSERT INTO Meters (MeterID, RouteID) VALUES (300, 1);
INSERT INTO Cards (ID, CardID, Name, Removed) VALUES (1, '0000012C', 'Gate A', 0);
INSERT INTO Users (CardID, UserName, Removed) VALUES ('000001F4', 'Li Wei', 0);
INSERT INTO RouteCheckItem (RouteID, LocusID, ItemID) VALUES (1, 1, 1), (1, 1, 2), (1, 1, 3);
