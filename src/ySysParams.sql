CREATE TABLE ySysParams (ParamName nvarchar(50) NOT NULL PRIMARY KEY, ParamValue nvarchar(200));
INSERT INTO ySysParams (ParamName, ParamValue) VALUES ('PassWordOfAdmin', '');
