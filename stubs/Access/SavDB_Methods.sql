-- Schema of the CIROS methods file SavDB_Methods.mdb, for the Access engine stand-in (SQLite).
CREATE TABLE MethodTbl (
	Name TEXT PRIMARY KEY,
	Author TEXT,
	Comment TEXT,
	CreationDate DATETIME,
	LastChange DATETIME,
	SerializedMethod TEXT
);
-- Control standard limits; SampleClass 1 of MethCtrlStdTbl gives them in percent of Concentration
CREATE TABLE MethCtrlStdConcentrationsTbl (
	MethName TEXT,
	CtrlStdName TEXT,
	ElementName TEXT,
	DisplayUnit TEXT,
	Concentration DOUBLE,
	LimitMin DOUBLE,
	LimitMax DOUBLE,
	MaxRSD DOUBLE
);
CREATE TABLE MethCtrlStdTbl (
	MethName TEXT,
	CtrlStdName TEXT,
	SampleClass INT
);
