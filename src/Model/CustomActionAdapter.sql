CREATE TABLE CustomActionAdapter
(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    AdapterName TEXT NOT NULL,
    ConnectionString TEXT NOT NULL
);
