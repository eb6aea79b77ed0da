-- Demo data for the example host (example/run.sh), run on the results file with the standards file attached as
-- std and the methods file as methods. Samples are stored today, so that a new query browses them.
-- Concentrations in base units (ppm = 1E6); identify types: 65 concentration, 257 detection limit, 513 maximum,
-- 129 SD, 64 intensity, 66 background corrected, 72 relative; repeats 0, 2, 8.
INSERT INTO KSampleResultTbl VALUES
 (1, 'Water A', datetime('now', 'localtime', 'start of day', '+1 seconds'), 'Metals', 1, 'ann', 0),
 (2, 'CCV 1', datetime('now', 'localtime', 'start of day', '+2 seconds'), 'Metals', 1, 'ann', 4),
 (3, 'Blank', datetime('now', 'localtime', 'start of day', '+3 seconds'), 'Metals', 1, 'bob', 0);
INSERT INTO KMeasureResultTbl VALUES (10, 1, -1, 0, 0), (11, 1, 0, 0, 0), (12, 1, 1, 0, 0), (20, 2, -1, 0, 0), (21, 2, 0, 0, 0);
INSERT INTO KResultValueTbl VALUES
 (100, 10, 'Cu', 2543210, 65, 2), (101, 10, 'Zn', 50, 65, 2),
 (102, 10, 'Cu', 100000, 257, 2), (103, 10, 'Cu', 100000000, 513, 2), (104, 10, 'Cu', 50000, 129, 2),
 (105, 10, 'Zn', 1000, 257, 2),
 (106, 10, 'L324-Cu', 12000, 64, 1), (107, 10, 'L324-Cu', 2543210, 65, 1), (108, 10, 'L324-Cu', 11000, 66, 1),
 (109, 10, 'L324-Cu', 0.9, 72, 1),
 (120, 11, 'Cu', 2400000, 65, 2), (121, 11, 'Zn', 40, 65, 2), (122, 11, 'L324-Cu', 2400000, 65, 1),
 (123, 11, 'L324-Cu', 11900, 0, 1), (124, 11, 'L324-Cu', 10900, 2, 1),
 (130, 12, 'Cu', 2600000, 65, 2), (131, 12, 'Zn', 60, 65, 2), (132, 12, 'L324-Cu', 2600000, 65, 1),
 (133, 12, 'L324-Cu', 12100, 0, 1), (134, 12, 'L324-Cu', 11100, 2, 1),
 (200, 20, 'Cu', 2100000, 65, 2), (201, 20, 'Zn', 40000, 65, 2), (202, 20, 'Cu', 100000, 257, 2),
 (203, 20, 'Zn', 1000, 257, 2), (210, 21, 'Cu', 2100000, 65, 2);
INSERT INTO KSampleIdDefTbl VALUES (1, 'Customer Name', 'Acme'), (1, '<-TotalDilution->', '2'), (1, 'Dilution', '2');

INSERT INTO std.KSampleResultTbl VALUES
 (101, 'Std 1', datetime('now', 'localtime', 'start of day'), 'Metals', 1, 'ann', 1);
INSERT INTO std.KMeasureResultTbl VALUES (1010, 101, -1, 0, 0), (1011, 101, 0, 0, 0);
INSERT INTO std.KResultValueTbl VALUES
 (1100, 1010, 'L324-Cu', 50000, 64, 1), (1101, 1010, 'L324-Cu', 49000, 66, 1), (1102, 1010, 'L324-Cu', 1.0, 72, 1),
 (1110, 1011, 'L324-Cu', 50100, 0, 1), (1111, 1011, 'L324-Cu', 49100, 2, 1);

INSERT INTO methods.MethodTbl VALUES ('Metals', 'ann', 'Demo method', '2026-01-01 00:00:00', '2026-01-01 00:00:00',
 'KMethod KString 6 Metals KMethElement KString 2 Cu KString 3 ppm KMethLine KString 10 Cu 324.754 KString 7 L324-Cu ' ||
 'KMethElement KString 2 Zn KString 3 ppb KMethLine KString 10 Zn 213.857 KString 7 L213-Zn KMethEnd');
INSERT INTO methods.MethCtrlStdConcentrationsTbl VALUES
 ('Metals', 'CCV 1', 'Cu', 'ppm', 2000000, 1900000, 2200000, 5), ('Metals', 'CCV 1', 'Zn', 'ppb', 30000, 25000, 35000, 5);
INSERT INTO methods.MethCtrlStdTbl VALUES ('Metals', 'CCV 1', 0);
