CREATE TABLE lastIDtable (OutletID nvarchar(50), TableName nvarchar(100), FieldName nvarchar(100), value nvarchar(50))
