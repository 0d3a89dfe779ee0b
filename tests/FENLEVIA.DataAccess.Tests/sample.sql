-- Sample database for the data-layer tests: the SQL Server stand-in runs this file into sample.db.
-- Customer <- Order <- OrderLine -> Product: two levels of foreign keys; INTEGER PRIMARY KEY is an identity.
CREATE TABLE Customer (
    CustomerId INTEGER PRIMARY KEY,
    Name nvarchar(50) NOT NULL,
    Email nvarchar(100) CONSTRAINT UQ_Customer_Email UNIQUE,
    IsActive bit NOT NULL,
    Joined datetime,
    Token uniqueidentifier
);

CREATE TABLE Product (
    Code nvarchar(10) PRIMARY KEY,
    Title nvarchar(50) NOT NULL,
    Price float,
    Picture varbinary(100)
);
CREATE UNIQUE INDEX IX_Product_Title ON Product (Title);

CREATE TABLE [Order] (
    OrderId INTEGER PRIMARY KEY,
    CustomerId int NOT NULL REFERENCES Customer (CustomerId),
    Placed datetime NOT NULL,
    Note nvarchar(200)
);

CREATE TABLE OrderLine (
    OrderId int NOT NULL REFERENCES [Order] (OrderId),
    LineNo int NOT NULL,
    ProductCode nvarchar(10) NOT NULL REFERENCES Product (Code),
    Quantity bigint NOT NULL,
    PRIMARY KEY (OrderId, LineNo)
);

CREATE VIEW CustomerOrders AS
    SELECT c.Name, o.OrderId, o.Placed FROM Customer c INNER JOIN [Order] o ON o.CustomerId = c.CustomerId;

INSERT INTO Customer VALUES (1, 'Ada', 'ada@example.com', 1, '2020-01-02 10:30:00', '6f9619ff-8b86-d011-b42d-00c04fc964ff');
INSERT INTO Customer VALUES (2, 'Brian', NULL, 0, NULL, NULL);
INSERT INTO Customer VALUES (3, 'Cleo''s Shop', 'cleo@example.com', 1, '2021-06-30 00:00:00', NULL);

INSERT INTO Product VALUES ('P1', 'Widget', 2.5, X'0102');
INSERT INTO Product VALUES ('P2', 'Gadget', NULL, NULL);

INSERT INTO [Order] VALUES (10, 1, '2022-03-01 09:00:00', 'first');
INSERT INTO [Order] VALUES (11, 1, '2022-03-05 12:00:00', NULL);
INSERT INTO [Order] VALUES (12, 3, '2022-04-01 08:15:00', 'rush');

INSERT INTO OrderLine VALUES (10, 1, 'P1', 3);
INSERT INTO OrderLine VALUES (10, 2, 'P2', 1);
INSERT INTO OrderLine VALUES (11, 1, 'P1', 5000000000);
INSERT INTO OrderLine VALUES (12, 1, 'P2', 2);
