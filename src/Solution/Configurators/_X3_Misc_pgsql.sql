-- X3_Misc_pgsql.sql: the Misc script of main folder X3, run with psql once the folder is loaded.
-- Records in the folder's schema when it last ran (table x3.adxmisc, one row).
SET client_min_messages = warning;
CREATE TABLE IF NOT EXISTS x3.adxmisc (name varchar(30) PRIMARY KEY, lastrun timestamp NOT NULL);
INSERT INTO x3.adxmisc VALUES ('MISC', now()) ON CONFLICT (name) DO UPDATE SET lastrun = now();
