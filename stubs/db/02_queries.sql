-- STAND-IN for the SOLLAVIA database: the custom query tables and what FillCustomQueryTableCL
-- reads and writes. Identifiers are lower case, as the stand-in's SqlClient folds [Names].
SET client_min_messages = warning;
SET search_path = dbo, public;

CREATE TABLE IF NOT EXISTS "query type" (
    "pk query type id" int PRIMARY KEY,
    "query type name" text NOT NULL,
    "query type visible name" text NOT NULL UNIQUE);
INSERT INTO "query type" VALUES
    (1, 'ConsistencyCheck', 'Consistency Check'), (2, 'EntryFilter', 'Entry Filter'),
    (3, 'PreselectionFilter', 'Preselection Filter'), (4, 'PreselectionList', 'Preselection List'),
    (5, 'Other', 'Other'), (6, 'Query', 'Query'), (7, 'Statistics', 'Statistics'),
    (8, 'RanAutogeneration', 'RAN Autogeneration')
ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS "query parameter type" (
    "pk query parameter type id" int PRIMARY KEY,
    "query parameter type name" text NOT NULL UNIQUE,
    "query parameter type visible name" text NOT NULL);
INSERT INTO "query parameter type" VALUES
    (1, 'Unknown', 'Unknown'), (2, 'Lookup', 'Lookup'), (3, 'LookupFromTable', 'Lookup From Table'),
    (4, 'LookupFromQuery', 'Lookup From Query'), (5, 'DatesRangeStartDate', 'Dates Range Start Date'),
    (6, 'DatesRangeEndDate', 'Dates Range End Date'), (7, 'PrimaryKey', 'Primary Key'), (8, 'Text', 'Text'),
    (9, 'Integer', 'Integer'), (10, 'Rational', 'Rational'), (11, 'Date', 'Date'),
    (12, 'PreselectedFacility', 'Preselected Facility'), (13, 'PreselectedDepartment', 'Preselected Department'),
    (14, 'UserID', 'User'), (15, 'Xml', 'Xml'), (16, 'Bit', 'Bit'), (17, 'ContextID', 'Context'),
    (18, 'YearDropDown', 'Year'), (19, 'MonthDropDown', 'Month'), (20, 'WeekDropDown', 'Week')
ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS "query" (
    "pk query id" serial PRIMARY KEY,
    "query name" text NOT NULL UNIQUE,
    "query text" text,
    "fk query type id" int NOT NULL REFERENCES "query type",
    "compiled" smallint NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS "query parameter" (
    "pk query parameter id" serial PRIMARY KEY,
    "fk query id" int NOT NULL REFERENCES "query" ON DELETE CASCADE,
    "query parameter name" text NOT NULL,
    "fk query parameter type id" int NOT NULL,
    "fk table id" int,
    "fk related query id" int REFERENCES "query",
    "order" int NOT NULL,
    "visible name" text);

-- The tables whose rows name the parameters of the checks, entry filters and mask queries.
CREATE TABLE IF NOT EXISTS "consistency check" (
    "pk consistency check id" serial PRIMARY KEY,
    "query name" text NOT NULL);

CREATE TABLE IF NOT EXISTS "sollavia field" (
    "pk field id" serial PRIMARY KEY,
    "query name" text);

CREATE TABLE IF NOT EXISTS "dynamic mask type" (
    "pk dynamic mask type id" int PRIMARY KEY);

CREATE TABLE IF NOT EXISTS "dynamic mask" (
    "pk dynamic mask id" serial PRIMARY KEY,
    "fk dynamic mask type id" int REFERENCES "dynamic mask type",
    "query name" text);

CREATE TABLE IF NOT EXISTS "dynamic mask filter" (
    "pk dynamic mask filter id" serial PRIMARY KEY,
    "fk dynamic mask id" int REFERENCES "dynamic mask" ON DELETE CASCADE,
    "dynamic mask filter name" text NOT NULL,
    "order" int NOT NULL,
    "query name" text,
    "fk table id" int,
    "visible on form" smallint NOT NULL DEFAULT 1,
    "use in query" smallint NOT NULL DEFAULT 1);

CREATE TABLE IF NOT EXISTS "dynamic mask filter parameter" (
    "fk dynamic mask filter id" int REFERENCES "dynamic mask filter" ON DELETE CASCADE,
    "fk parent filter id" int REFERENCES "dynamic mask filter" ON DELETE CASCADE,
    "order" int NOT NULL);

-- Writes the queries that FillCustomQueryTableCL read from the database's functions. A query is
-- keyed by its name: an existing row takes the new text and type, and its parameters are
-- replaced by those of the document; queries that the documents do not name stay as they are.
-- The functions exist, so every query written here is compiled.
CREATE OR REPLACE FUNCTION usp_fillquerytable(queries xml, parameters xml) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO "query" ("query name", "query text", "fk query type id", "compiled")
    SELECT q.name, q.text, q.type, 1
    FROM XMLTABLE('/Queries/Query' PASSING queries
        COLUMNS name text PATH '@QueryName', text text PATH '@QueryText', type int PATH '@QueryType') q
    ON CONFLICT ("query name") DO UPDATE
        SET "query text" = excluded."query text", "fk query type id" = excluded."fk query type id", "compiled" = 1;

    DELETE FROM "query parameter" WHERE "fk query id" IN (
        SELECT "pk query id" FROM "query" JOIN XMLTABLE('/Queries/Query' PASSING queries
            COLUMNS name text PATH '@QueryName') q ON q.name = "query name");

    INSERT INTO "query parameter" ("fk query id", "query parameter name", "fk query parameter type id",
        "fk table id", "fk related query id", "order", "visible name")
    SELECT q."pk query id", p.name, p.type, p.tableid, r."pk query id", p.ord, p.visiblename
    FROM XMLTABLE('/Parameters/Parameter' PASSING parameters
        COLUMNS queryname text PATH '@QueryName', name text PATH '@ParameterName', type int PATH '@ParameterType',
            tableid int PATH '@TableID', relatedqueryname text PATH '@RelatedQueryName', ord int PATH '@Order',
            visiblename text PATH '@VisibleName') p
    JOIN "query" q ON q."query name" = p.queryname
    LEFT JOIN "query" r ON r."query name" = p.relatedqueryname;
END $$;
