-- Schema of the CIROS results files SavDB_Results.mdb and SavDB_StandardResults.mdb, for the Access engine
-- stand-in (SQLite). Declared types give the .NET types the add-in reads: INT Int32, DOUBLE Double,
-- DATETIME DateTime ('yyyy-MM-dd HH:mm:ss'), TEXT String.
CREATE TABLE KSampleResultTbl (
	SampleResultID INT PRIMARY KEY,
	SampleName TEXT,
	StoreDateTime DATETIME,
	MethodName TEXT,
	MethodVersion INT,
	UserID TEXT,
	SampleType INT
);
-- MeasureID -1 is the mean of a sample, 0 and up its repeats
CREATE TABLE KMeasureResultTbl (
	MeasureResultID INT PRIMARY KEY,
	SampleResultID INT,
	MeasureID INT,
	ResultType INT,
	IsDeleted INT DEFAULT 0
);
-- ResultKey names an element or a line; ResultType 1 line, 2 and 3 element
CREATE TABLE KResultValueTbl (
	ResultValueID INT PRIMARY KEY,
	MeasureResultID INT,
	ResultKey TEXT,
	Value DOUBLE,
	IdentifyType INT,
	ResultType INT
);
CREATE TABLE KSampleIdDefTbl (
	SampleResultID INT,
	Identifier TEXT,
	FieldTxt TEXT
);
