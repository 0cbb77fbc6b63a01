-- Tables of the Orchestrator job database and the robot log database, both kept in the stand-in's one SQLite file.
CREATE TABLE IF NOT EXISTS Jobs ([Key] TEXT, ReleaseName TEXT, State INTEGER, CreationTime TEXT, EndTime TEXT, Info TEXT);
CREATE TABLE IF NOT EXISTS RobotLogs (JobKey TEXT, Timestamp TEXT, LevelOrdinal INTEGER, Message TEXT);
