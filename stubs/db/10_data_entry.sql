-- STAND-IN for the SOLLAVIA database: the change history that LoggingSystem writes and reads.
SET client_min_messages = warning;
SET search_path = dbo, public;

-- SQL Server compares nvarchar with int by converting the text; the history keeps its keys and
-- values as text and is searched with numbers.
CREATE OR REPLACE FUNCTION text_equals_int(text, int) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$ SELECT $1::bigint = $2 $$;
DO $$ BEGIN
    CREATE OPERATOR dbo.= (LEFTARG = text, RIGHTARG = int, FUNCTION = text_equals_int);
EXCEPTION WHEN duplicate_function THEN NULL;
END $$;

CREATE TABLE IF NOT EXISTS "system - user operations" (
    "pk system - user operations id" serial PRIMARY KEY, "user" text, "operation" int, "table" text, "primary key" text,
    "date" timestamp NOT NULL DEFAULT clock_timestamp(), "field name" text, "field value" text NOT NULL DEFAULT '', "primary name" text);

-- Writes the rows of a <HistoryRows> document, each with the time it was written.
CREATE OR REPLACE FUNCTION usp_addhistoryuseroperations(xml text) RETURNS void LANGUAGE sql AS $$
INSERT INTO "system - user operations" ("user", "operation", "table", "primary key", "field name", "field value", "primary name")
SELECT r."user", r.operation, r."table", r.primarykey, r.fieldname, coalesce(r.fieldvalue, ''), r.primaryname
FROM XMLTABLE('/HistoryRows/Row' PASSING CAST(regexp_replace(usp_addhistoryuseroperations.xml, '^\s*<\?xml[^>]*\?>', '') AS xml)
    COLUMNS "user" text PATH '@User', operation int PATH '@Operation', "table" text PATH '@Table', primarykey text PATH '@PrimaryKey',
        fieldvalue text PATH '@FieldValue', fieldname text PATH '@FieldName', primaryname text PATH '@PrimaryName') r $$;
