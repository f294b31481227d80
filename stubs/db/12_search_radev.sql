-- STAND-IN for the SOLLAVIA database: the search items of [System - Search], the RADEV event reports
-- (their tables, the seven report functions and a value list), the saved RADEV search criteria, and
-- the sealed sources with their nuclides.
SET client_min_messages = warning;
SET search_path = dbo, public;

-- A search item: the SQL that finds rows (@SearchText, @UserID) and the mask and tab that show them.
CREATE TABLE IF NOT EXISTS "system - search" (
    "pk_sql_id" serial PRIMARY KEY, "search item" text NOT NULL, "search field" text NOT NULL, "search sql" text NOT NULL,
    "fk mask id" int NOT NULL DEFAULT 0, "fk dynamic mask id" int NOT NULL DEFAULT 0);

CREATE OR REPLACE FUNCTION usp_getsearchitems() RETURNS TABLE ("search item" text) LANGUAGE sql AS
$$ SELECT DISTINCT "search item" FROM "system - search" ORDER BY 1 $$;
CREATE OR REPLACE FUNCTION usp_getsearchdefinitionsbysearchitem(searchitem text)
RETURNS TABLE ("pk_sql_id" int, "search item" text, "search field" text, "search sql" text, "fk mask id" int,
    "fk dynamic mask id" int, "order" int) LANGUAGE sql AS
$$ SELECT s."pk_sql_id", s."search item", s."search field", s."search sql", s."fk mask id", s."fk dynamic mask id", coalesce(d."order", 0)
    FROM "system - search" s LEFT JOIN "dynamic mask" d ON d."pk dynamic mask id" = s."fk dynamic mask id"
    WHERE s."search item" = searchitem ORDER BY s."pk_sql_id" $$;
-- The mask is named by its menu (subcategory or category) and its name; else it is the mask of
-- the dynamic mask.
CREATE OR REPLACE FUNCTION usp_addsearchitem(searchitem text, searchfield text, menu text, mask text, dynamicmask int, searchsql text)
RETURNS void LANGUAGE sql AS
$$ INSERT INTO "system - search" ("search item", "search field", "search sql", "fk mask id", "fk dynamic mask id")
    VALUES (searchitem, searchfield, searchsql, coalesce(
        (SELECT m."pk mask id" FROM "mask data" m WHERE m."mask name" = mask AND menu IN (m."subcategory name", m."category name") LIMIT 1),
        (SELECT d."fk mask id" FROM "dynamic mask" d WHERE d."pk dynamic mask id" = dynamicmask), 0), dynamicmask) $$;

-- The RADEV reports of events, one table a report, with the columns the RADEV classes read.
CREATE TABLE IF NOT EXISTS "radev event master" (
    "id" serial PRIMARY KEY, "iaeaeventid" text NOT NULL, "eventdate" timestamp, "contactcrossref" text, "narrative" text,
    "installationname" text, "generalusesector" text, "specificpractice" text, "detailofpractice" text, "correctiveaction" text,
    "lessonslearned" text, "contactorganization" text, "region" text, "extonsite" text, "extwidespread" boolean,
    "erlorganisational" text, "erlregional" boolean, "erlnational" boolean, "erlbilateral" boolean, "erlinternational" boolean,
    "lastdatesenttoiaea" timestamp, "countrycode" text, "senttoiaea" boolean, "facility" text, "reportstatus" text);
CREATE TABLE IF NOT EXISTS "radev event persons dosimetry" (
    "iaeaeventid" text NOT NULL, "groupperson_id" text, "workpubpatient" text, "numberingroup" int, "wholebodymaxdose" float8,
    "wholebodymaxunits" text, "localdosemax" float8, "localdosemaxunits" text, "localsite" text, "therapy_diag" text,
    "percentdosedev" float8, "over_under" text, "dosimetrycomments" text, "exceedlimitswb" boolean, "exceedlimitsext" boolean);
CREATE TABLE IF NOT EXISTS "radev radiation generators" (
    "iaeaeventid" text NOT NULL, "generatortype" text, "radiationtype" text, "beamenergy" float8, "beamenergyunits" text,
    "generatormodel" text, "generatormanufacturer" text, "otherbeamparameter" text);
CREATE TABLE IF NOT EXISTS "radev radiation devices" (
    "iaeaeventid" text NOT NULL, "devicename" text, "devmanufacturer" text, "devmodel" text, "devserial" text);
CREATE TABLE IF NOT EXISTS "radev radiation sources" (
    "iaeaeventid" text NOT NULL, "nuclide" text, "nucactivity" float8, "nucunits" text, "nucmanufacturer" text, "nucserial" text,
    "scat" int, "devicename" text, "radsourcenum" int);
CREATE TABLE IF NOT EXISTS "radev event consequences" ("iaeaeventid" text NOT NULL, "eventtype" text, "typenum" int);
CREATE TABLE IF NOT EXISTS "radev event causes" ("iaeaeventid" text NOT NULL, "causenumber" int, "cause" text);

CREATE OR REPLACE FUNCTION "radev report - event master"() RETURNS SETOF "radev event master" LANGUAGE sql AS
$$ SELECT * FROM "radev event master" ORDER BY "iaeaeventid" $$;
CREATE OR REPLACE FUNCTION "radev report - event persons dosimetry"() RETURNS SETOF "radev event persons dosimetry" LANGUAGE sql AS
$$ SELECT * FROM "radev event persons dosimetry" ORDER BY "iaeaeventid" $$;
CREATE OR REPLACE FUNCTION "radev report - radiation generators"() RETURNS SETOF "radev radiation generators" LANGUAGE sql AS
$$ SELECT * FROM "radev radiation generators" ORDER BY "iaeaeventid" $$;
CREATE OR REPLACE FUNCTION "radev report - radiation devices"() RETURNS SETOF "radev radiation devices" LANGUAGE sql AS
$$ SELECT * FROM "radev radiation devices" ORDER BY "iaeaeventid" $$;
CREATE OR REPLACE FUNCTION "radev report - radiation sources"() RETURNS SETOF "radev radiation sources" LANGUAGE sql AS
$$ SELECT * FROM "radev radiation sources" ORDER BY "iaeaeventid", "radsourcenum" $$;
CREATE OR REPLACE FUNCTION "radev report - event consequences"() RETURNS SETOF "radev event consequences" LANGUAGE sql AS
$$ SELECT * FROM "radev event consequences" ORDER BY "iaeaeventid", "typenum" $$;
CREATE OR REPLACE FUNCTION "radev report - event causes"() RETURNS SETOF "radev event causes" LANGUAGE sql AS
$$ SELECT * FROM "radev event causes" ORDER BY "iaeaeventid", "causenumber" $$;

-- A value list of the RADEV search page: the regions of the events.
CREATE OR REPLACE FUNCTION "radev list - regions"() RETURNS TABLE ("ID" int, "Name" text) LANGUAGE sql AS
$$ SELECT (row_number() OVER (ORDER BY "region"))::int, "region" FROM (SELECT DISTINCT "region" FROM "radev event master"
    WHERE "region" IS NOT NULL) r $$;

CREATE TABLE IF NOT EXISTS radevsearchcriterias ("id" serial PRIMARY KEY, "name" text, querystring text);

-- Sealed sources, their nuclides (half-life in a time interval of so many seconds) and the
-- activity measured at a date.
CREATE TABLE IF NOT EXISTS "time interval" ("pk time interval id" serial PRIMARY KEY, "interval" text NOT NULL UNIQUE, "factor" float8 NOT NULL);
INSERT INTO "time interval" ("interval", "factor") VALUES ('second', 1), ('hour', 3600), ('day', 86400), ('year', 31557600)
ON CONFLICT DO NOTHING;
CREATE TABLE IF NOT EXISTS "nuclide" (
    "pk nuclide id" serial PRIMARY KEY, "isotope" text NOT NULL UNIQUE, "half life" float8,
    "fk time interval id" int REFERENCES "time interval");
CREATE TABLE IF NOT EXISTS "activity unit" ("pk activity unit id" serial PRIMARY KEY, "name" text NOT NULL UNIQUE);
INSERT INTO "activity unit" ("name") VALUES ('Bq'), ('kBq'), ('MBq'), ('GBq'), ('TBq') ON CONFLICT DO NOTHING;
CREATE TABLE IF NOT EXISTS "sealed source" (
    "pk sealed source id" serial PRIMARY KEY, "regulatory authority source no" text NOT NULL, "fk facility id" int REFERENCES "facility",
    "activity" float8, "activity date" timestamp, "fk activity unit id" int REFERENCES "activity unit");
CREATE TABLE IF NOT EXISTS "sealed source nuclide" (
    "fk sealed source id" int NOT NULL REFERENCES "sealed source" ON DELETE CASCADE, "fk nuclide id" int NOT NULL REFERENCES "nuclide");

-- The sealed sources a user may see (those of the user's facility; all for a user without one),
-- with the number of their nuclides and the first nuclide's half-life.
CREATE OR REPLACE FUNCTION usp_getsealedsource(userid int)
RETURNS TABLE ("Regulatory Authority Source No" text, "One Nuclide" int, "FirstOfIsotope" text, "FirstOfHalf Life" float8,
    "FirstOfFactor" float8, "Interval" text, "Activity Date" timestamp, "Activity" float8, "Name" text) LANGUAGE sql AS
$$ SELECT s."regulatory authority source no", (SELECT count(*) FROM "sealed source nuclide" n WHERE n."fk sealed source id" = s."pk sealed source id")::int,
        f."isotope", f."half life", f."factor", f."interval", s."activity date", s."activity", u."name"
    FROM "sealed source" s
    LEFT JOIN LATERAL (SELECT n."isotope", n."half life", t."factor", t."interval" FROM "sealed source nuclide" sn
        JOIN "nuclide" n ON n."pk nuclide id" = sn."fk nuclide id" LEFT JOIN "time interval" t ON t."pk time interval id" = n."fk time interval id"
        WHERE sn."fk sealed source id" = s."pk sealed source id" ORDER BY n."pk nuclide id" LIMIT 1) f ON true
    LEFT JOIN "activity unit" u ON u."pk activity unit id" = s."fk activity unit id"
    WHERE s."fk facility id" IS NOT DISTINCT FROM coalesce((SELECT "fk facility id" FROM "user" WHERE "pk user id" = userid), s."fk facility id")
    ORDER BY s."regulatory authority source no" $$;
