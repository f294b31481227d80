-- STAND-IN for the SOLLAVIA database: users, their types, statuses and status history, functional
-- roles, account requests (messages) and the procedures of the user jobs. The lookup rows carry
-- the enum member names that the code parses.
SET client_min_messages = warning;
SET search_path = dbo, public;

CREATE TABLE IF NOT EXISTS "user type" (
    "pk user type id" int PRIMARY KEY, "user type name" text NOT NULL, "user type visible name" text NOT NULL);
INSERT INTO "user type" VALUES (1, 'Administrator', 'Administrator'), (2, 'Regulator', 'Regulator'),
    (3, 'RestrictedAccessRegulator', 'Restricted Access Regulator'), (4, 'Licensee', 'Licensee'),
    (5, 'Guest', 'Guest'), (6, 'Other', 'Other')
ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS "user status" (
    "pk user status id" int PRIMARY KEY, "user status name" text NOT NULL, "user status visible name" text NOT NULL);
INSERT INTO "user status" VALUES (1, 'Active', 'Active'), (2, 'NotActive', 'Not Active'), (3, 'LoggedOn', 'Logged On'),
    (4, 'Locked', 'Locked'), (5, 'LoggedOff', 'Logged Off')
ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS "functional role validation type" (
    "pk functional role validation type id" int PRIMARY KEY, "validation type name" text NOT NULL,
    "validation type visible name" text NOT NULL);
INSERT INTO "functional role validation type" VALUES (1, 'NeedsValidation', 'Needs Validation'),
    (2, 'Validates', 'Validates'), (3, 'DoesNotNeedValidation', 'Does Not Need Validation')
ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS "functional role type" (
    "pk functional role type id" int PRIMARY KEY, "functional role type name" text NOT NULL,
    "functional role type visible name" text NOT NULL);
INSERT INTO "functional role type" VALUES (1, 'Administrator', 'Administrator'), (2, 'Regulator', 'Regulator'),
    (3, 'Licensee', 'Licensee'), (4, 'PublicBody', 'Public Body'), (5, 'Guest', 'Guest'), (6, 'Other', 'Other')
ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS "functional role" (
    "pk functional role id" serial PRIMARY KEY, "functional role name" text NOT NULL UNIQUE,
    "fk functional role validation type id" int NOT NULL REFERENCES "functional role validation type",
    "fk functional role type id" int NOT NULL REFERENCES "functional role type");
INSERT INTO "functional role" VALUES (1, 'Administrator', 3, 1) ON CONFLICT DO NOTHING;
SELECT setval(pg_get_serial_sequence('"functional role"', 'pk functional role id'), (SELECT max("pk functional role id") FROM "functional role"));

CREATE TABLE IF NOT EXISTS "data role" ("pk data role id" serial PRIMARY KEY, "data role name" text NOT NULL UNIQUE);
CREATE TABLE IF NOT EXISTS "facility" ("pk facility id" serial PRIMARY KEY, "facility name" text NOT NULL);

CREATE TABLE IF NOT EXISTS "user" (
    "pk user id" serial PRIMARY KEY, "user name" text NOT NULL UNIQUE, "password" text, "complete name" text,
    "email" text, "address line 1" text, "address line 2" text, "address line 3" text, "city" text, "post code" text,
    "fk user type id" int REFERENCES "user type", "fk user status id" int NOT NULL REFERENCES "user status",
    "fk functional role id" int REFERENCES "functional role", "fk data role id" int REFERENCES "data role",
    "fk facility id" int REFERENCES "facility");

CREATE TABLE IF NOT EXISTS "user status history" (
    "pk user status history id" serial PRIMARY KEY, "fk user id" int NOT NULL REFERENCES "user" ON DELETE CASCADE,
    "fk user status id" int NOT NULL REFERENCES "user status", "status date" timestamp NOT NULL DEFAULT clock_timestamp());

-- The administrator to log in with: user name admin, password admin (stored as UserData hashes it).
INSERT INTO "user" ("pk user id", "user name", "password", "complete name", "fk user type id", "fk user status id", "fk functional role id")
VALUES (1, 'admin', encode(sha256(convert_to('admin', 'UTF8')), 'base64'), 'Administrator', 1, 1, 1) ON CONFLICT DO NOTHING;
INSERT INTO "user status history" ("fk user id", "fk user status id")
SELECT 1, 1 WHERE NOT EXISTS (SELECT 1 FROM "user status history" WHERE "fk user id" = 1);
SELECT setval(pg_get_serial_sequence('"user"', 'pk user id'), (SELECT max("pk user id") FROM "user"));

CREATE TABLE IF NOT EXISTS "modification type" (
    "pk modification type id" int PRIMARY KEY, "modification type name" text NOT NULL, "modification type visible name" text NOT NULL);
INSERT INTO "modification type" VALUES (1, 'Add', 'Add'), (2, 'Edit', 'Edit'), (3, 'Delete', 'Delete') ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS "validation status" (
    "pk validation status id" int PRIMARY KEY, "validation status name" text NOT NULL, "validation status visible name" text NOT NULL);
INSERT INTO "validation status" VALUES (1, 'NotValidated', 'Not Validated'), (2, 'Released', 'Released'), (3, 'Rejected', 'Rejected')
ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS "message type" (
    "pk message type id" int PRIMARY KEY, "message type name" text NOT NULL, "message type visible name" text NOT NULL);
INSERT INTO "message type" VALUES (1, 'Validation', 'Validation'), (2, 'AccountRequest', 'Account Request') ON CONFLICT DO NOTHING;

-- An account request is a message about the user's own row: table 0 stands for the user table.
CREATE TABLE IF NOT EXISTS "message" (
    "pk message id" serial PRIMARY KEY, "fk user-from id" int NOT NULL REFERENCES "user" ON DELETE CASCADE,
    "fk user-to id" int REFERENCES "user", "fk table id" int NOT NULL, "row id" int NOT NULL, "history row id" int,
    "comment" text, "fk modification type id" int NOT NULL REFERENCES "modification type",
    "fk validation status id" int NOT NULL REFERENCES "validation status",
    "fk message type id" int NOT NULL REFERENCES "message type", "sollavia_time_stamp" timestamp NOT NULL DEFAULT now());

DROP VIEW IF EXISTS "user data", "message data" CASCADE;
CREATE VIEW "user data" AS
SELECT u.*, t."user type visible name", s."user status name", r."pk functional role id", r."functional role name",
    v."validation type name", rt."functional role type name", d."pk data role id", d."data role name", f."pk facility id", f."facility name"
FROM "user" u
LEFT JOIN "user type" t ON t."pk user type id" = u."fk user type id"
JOIN "user status" s ON s."pk user status id" = u."fk user status id"
LEFT JOIN "functional role" r ON r."pk functional role id" = u."fk functional role id"
LEFT JOIN "functional role validation type" v ON v."pk functional role validation type id" = r."fk functional role validation type id"
LEFT JOIN "functional role type" rt ON rt."pk functional role type id" = r."fk functional role type id"
LEFT JOIN "data role" d ON d."pk data role id" = u."fk data role id"
LEFT JOIN "facility" f ON f."pk facility id" = u."fk facility id";

CREATE VIEW "message data" AS
SELECT m.*, uf."complete name" AS "user-from name", ut."complete name" AS "user-to name",
    CASE WHEN m."fk table id" = 0 THEN 'User' END AS "table name", mt."modification type name",
    vs."validation status name", ty."message type name"
FROM "message" m
JOIN "user" uf ON uf."pk user id" = m."fk user-from id"
LEFT JOIN "user" ut ON ut."pk user id" = m."fk user-to id"
JOIN "modification type" mt ON mt."pk modification type id" = m."fk modification type id"
JOIN "validation status" vs ON vs."pk validation status id" = m."fk validation status id"
JOIN "message type" ty ON ty."pk message type id" = m."fk message type id";

-- The lookups.
CREATE OR REPLACE FUNCTION usp_getusertypes() RETURNS SETOF "user type" LANGUAGE sql AS $$ SELECT * FROM "user type" $$;
CREATE OR REPLACE FUNCTION usp_getuserstatuses() RETURNS SETOF "user status" LANGUAGE sql AS $$ SELECT * FROM "user status" $$;
CREATE OR REPLACE FUNCTION usp_getfunctionalrolevalidationtypes() RETURNS SETOF "functional role validation type" LANGUAGE sql AS
$$ SELECT * FROM "functional role validation type" $$;
CREATE OR REPLACE FUNCTION usp_getfunctionalroletypes() RETURNS SETOF "functional role type" LANGUAGE sql AS $$ SELECT * FROM "functional role type" $$;
CREATE OR REPLACE FUNCTION usp_getmodificationtypes() RETURNS SETOF "modification type" LANGUAGE sql AS $$ SELECT * FROM "modification type" $$;
CREATE OR REPLACE FUNCTION usp_getvalidationstatuses() RETURNS SETOF "validation status" LANGUAGE sql AS $$ SELECT * FROM "validation status" $$;
CREATE OR REPLACE FUNCTION usp_getmessagetypes() RETURNS SETOF "message type" LANGUAGE sql AS $$ SELECT * FROM "message type" $$;

-- The users, with their type, status, functional role, data role and facility.
CREATE OR REPLACE FUNCTION usp_getuserbyusername(username text) RETURNS SETOF "user data" LANGUAGE sql AS
$$ SELECT * FROM "user data" WHERE "user name" = username $$;
CREATE OR REPLACE FUNCTION usp_getusers() RETURNS SETOF "user data" LANGUAGE sql AS $$ SELECT * FROM "user data" ORDER BY "user name" $$;
CREATE OR REPLACE FUNCTION usp_getvalidators() RETURNS SETOF "user data" LANGUAGE sql AS
$$ SELECT * FROM "user data" WHERE "validation type name" = 'Validates' ORDER BY "user name" $$;

CREATE OR REPLACE FUNCTION usp_getopenaccountrequestbyuserid(userid int) RETURNS SETOF "message data" LANGUAGE sql AS
$$ SELECT * FROM "message data" WHERE "fk user-from id" = userid AND "message type name" = 'AccountRequest'
    AND "validation status name" = 'NotValidated' ORDER BY "pk message id" DESC LIMIT 1 $$;

-- Newest first, with the date and time of each change.
CREATE OR REPLACE FUNCTION usp_getuserstatuseshistorybyuserid(userid int)
RETURNS TABLE ("status date" timestamp, "user status visible name" text) LANGUAGE sql AS
$$ SELECT h."status date", s."user status visible name"
    FROM "user status history" h JOIN "user status" s ON s."pk user status id" = h."fk user status id"
    WHERE h."fk user id" = userid ORDER BY h."status date" DESC, h."pk user status history id" DESC $$;

-- Sets a user's status and records it in the history.
CREATE OR REPLACE FUNCTION set_user_status(userid int, statusname text) RETURNS void LANGUAGE plpgsql AS $$
DECLARE statusid int := (SELECT "pk user status id" FROM "user status" WHERE "user status name" = statusname);
BEGIN
    UPDATE "user" SET "fk user status id" = statusid WHERE "pk user id" = userid;
    IF NOT FOUND THEN RAISE EXCEPTION 'User % does not exist', userid; END IF;
    INSERT INTO "user status history" ("fk user id", "fk user status id") VALUES (userid, statusid);
END $$;

CREATE OR REPLACE FUNCTION usp_loginuser(userid int) RETURNS void LANGUAGE sql AS $$ SELECT set_user_status(userid, 'LoggedOn') $$;
CREATE OR REPLACE FUNCTION usp_logoutuser(userid int, isloggoffclick int DEFAULT 0) RETURNS void LANGUAGE sql AS
$$ SELECT set_user_status(userid, 'LoggedOff') $$;

CREATE OR REPLACE FUNCTION usp_adduser(username text, password text, completename text, email text, userstatusid int,
    usertypeid int DEFAULT NULL, dataroleid int DEFAULT NULL, functionalroleid int DEFAULT NULL, facilityid int DEFAULT NULL,
    addressline1 text DEFAULT NULL, addressline2 text DEFAULT NULL, addressline3 text DEFAULT NULL, city text DEFAULT NULL,
    postcode text DEFAULT NULL) RETURNS TABLE (userid int) LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO "user" ("user name", "password", "complete name", "email", "fk user status id", "fk user type id", "fk data role id",
        "fk functional role id", "fk facility id", "address line 1", "address line 2", "address line 3", "city", "post code")
    VALUES (username, password, completename, email, userstatusid, usertypeid, dataroleid, functionalroleid, facilityid,
        addressline1, addressline2, addressline3, city, postcode)
    RETURNING "pk user id" INTO userid;
    INSERT INTO "user status history" ("fk user id", "fk user status id") VALUES (userid, userstatusid);
    RETURN NEXT;
END $$;

CREATE OR REPLACE FUNCTION usp_updateuser(userid int, username text, password text, completename text, email text,
    userstatusid int, functionalroleid int, usertypeid int DEFAULT NULL, dataroleid int DEFAULT NULL, facilityid int DEFAULT NULL,
    addressline1 text DEFAULT NULL, addressline2 text DEFAULT NULL, addressline3 text DEFAULT NULL, city text DEFAULT NULL,
    postcode text DEFAULT NULL) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    IF userstatusid IS DISTINCT FROM (SELECT "fk user status id" FROM "user" WHERE "pk user id" = userid) THEN
        INSERT INTO "user status history" ("fk user id", "fk user status id") VALUES (userid, userstatusid);
    END IF;
    UPDATE "user" SET "user name" = username, "password" = usp_updateuser.password, "complete name" = completename,
        "email" = usp_updateuser.email, "fk user status id" = userstatusid, "fk functional role id" = functionalroleid,
        "fk user type id" = usertypeid, "fk data role id" = dataroleid, "fk facility id" = facilityid,
        "address line 1" = addressline1, "address line 2" = addressline2, "address line 3" = addressline3,
        "city" = usp_updateuser.city, "post code" = postcode
    WHERE "pk user id" = userid;
    IF NOT FOUND THEN RAISE EXCEPTION 'User % does not exist', userid; END IF;
END $$;

-- A request adds the user with the status it is given and an open message about the user's row.
CREATE OR REPLACE FUNCTION usp_addaccountrequest(username text, password text, completename text, email text, usertypeid int,
    userstatusid int, functionalroleid int DEFAULT NULL, addressline1 text DEFAULT NULL, addressline2 text DEFAULT NULL,
    addressline3 text DEFAULT NULL, city text DEFAULT NULL, postcode text DEFAULT NULL, comment text DEFAULT NULL)
RETURNS void LANGUAGE plpgsql AS $$
DECLARE userid int;
BEGIN
    SELECT a.userid INTO userid FROM usp_adduser(username => username, password => password, completename => completename,
        email => email, userstatusid => userstatusid, usertypeid => usertypeid, functionalroleid => functionalroleid,
        addressline1 => addressline1, addressline2 => addressline2, addressline3 => addressline3, city => city, postcode => postcode) a;
    INSERT INTO "message" ("fk user-from id", "fk table id", "row id", "comment", "fk modification type id",
        "fk validation status id", "fk message type id")
    VALUES (userid, 0, userid, comment, 1, 1, 2);
END $$;

-- Closes an open account request: released activates the user, rejected leaves it not active.
CREATE OR REPLACE FUNCTION answer_account_request(messageid int, validationstatus text, userstatus text) RETURNS void LANGUAGE plpgsql AS $$
DECLARE userid int;
BEGIN
    UPDATE "message" SET "fk validation status id" = (SELECT "pk validation status id" FROM "validation status"
        WHERE "validation status name" = validationstatus)
    WHERE "pk message id" = messageid AND "fk message type id" = 2 AND "fk validation status id" = 1
    RETURNING "fk user-from id" INTO userid;
    IF userid IS NULL THEN RAISE EXCEPTION 'Account request % is not open', messageid; END IF;
    PERFORM set_user_status(userid, userstatus);
END $$;

CREATE OR REPLACE FUNCTION usp_releaseaccountrequest(messageid int) RETURNS void LANGUAGE sql AS
$$ SELECT answer_account_request(messageid, 'Released', 'Active') $$;
CREATE OR REPLACE FUNCTION usp_rejectaccountrequest(messageid int) RETURNS void LANGUAGE sql AS
$$ SELECT answer_account_request(messageid, 'Rejected', 'NotActive') $$;
