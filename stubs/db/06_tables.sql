-- STAND-IN for the SOLLAVIA database: table management. The custom tables and their fields are
-- described in "sollavia table" and "sollavia field", and the procedures that add, change and
-- remove them do the same to the real tables, under the names that Table.cs and Field.cs derive:
-- [Name] keyed by [PK Name ID]; [Name Validation] keyed by [PK Name Validation ID] with [FK Name ID],
-- [FK User ID], [FK Validation Status ID]; each with SOLLAVIA_TIME_STAMP and a column a field
-- (a lookup as the related table's [FK ... ID]); a multiple lookup as the link table [Name Related]
-- keyed by [PK Name Related ID] (and [Name Related Validation]); [Name History] made by usp_CreateHistoryTable.
SET client_min_messages = warning;
SET search_path = dbo, public;

CREATE TABLE IF NOT EXISTS "table type" (
    "pk table type id" int PRIMARY KEY, "table type name" text NOT NULL, "table type visible name" text NOT NULL);
INSERT INTO "table type" VALUES (1, 'Single', 'Single'), (2, 'WithHistory', 'With History'), (3, 'Authorization', 'Authorization')
ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS "field type" (
    "pk field type id" int PRIMARY KEY, "field type name" text NOT NULL, "field type visible name" text NOT NULL);
INSERT INTO "field type" VALUES (1, 'Text', 'Text'), (2, 'Date', 'Date'), (3, 'Numeric', 'Numeric'),
    (4, 'SingleLookup', 'Lookup'), (5, 'MultipleLookup', 'Multiple Lookup'), (6, 'LookupPlusIntegerValue', 'Lookup Plus Integer Value'),
    (7, 'LookupPlusScientificValue', 'Lookup Plus Scientific Value'), (8, 'Link', 'Link'), (9, 'Logical', 'Logical'),
    (10, 'Label', 'Label'), (11, 'LookupReadOnly', 'Lookup Read Only'), (12, 'MultiLookupReadOnly', 'Multiple Lookup Read Only'),
    (13, 'CalculatedField', 'Calculated Field'), (14, 'Relation_1_to_1_Type1', 'Relation 1 to 1 Type 1'),
    (15, 'Relation_1_to_1_Type2', 'Relation 1 to 1 Type 2'), (16, 'Relation_1_to_N', 'Relation 1 to N'), (17, 'Tree', 'Tree')
ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS "field size" (
    "pk field size id" int PRIMARY KEY, "field size name" text NOT NULL, "field size visible name" text NOT NULL,
    "fk field type id" int NOT NULL REFERENCES "field type");
INSERT INTO "field size" VALUES (1, 'Large', 'Large (256)', 1), (2, 'Medium', 'Medium (128)', 1), (3, 'Memo', 'Memo (2000)', 1),
    (4, 'Small', 'Small (50)', 1), (5, 'Integer', 'Integer', 3), (6, 'Rational', 'Rational', 3), (7, 'Scientific', 'Scientific', 3),
    (8, 'TimeInterval', 'Time Interval', 3), (9, 'Year', 'Year', 3)
ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS "necessity type" (
    "pk necessity type id" int PRIMARY KEY, "necessity type name" text NOT NULL, "necessity type visible name" text NOT NULL);
INSERT INTO "necessity type" VALUES (1, 'Required', 'Required'), (2, 'Suggested', 'Suggested'), (3, 'NotRequired', 'Not Required')
ON CONFLICT DO NOTHING;

ALTER TABLE "dynamic mask type" ADD COLUMN IF NOT EXISTS "dynamic mask type name" text,
    ADD COLUMN IF NOT EXISTS "dynamic mask type visible name" text, ADD COLUMN IF NOT EXISTS "reference" text;
INSERT INTO "dynamic mask type" VALUES (1, 'SingleRowMaskWithList', 'Single Row Mask With List', 'SingleRowMaskWithList'),
    (2, 'ListWithFilter', 'List With Filter', 'ListWithFilter'), (3, 'SingleRowMask', 'Single Row Mask', 'SingleRowMask'),
    (4, 'ReportMask', 'Report Mask', 'ReportMask')
ON CONFLICT ("pk dynamic mask type id") DO UPDATE SET "dynamic mask type name" = excluded."dynamic mask type name",
    "dynamic mask type visible name" = excluded."dynamic mask type visible name", "reference" = excluded."reference";

CREATE TABLE IF NOT EXISTS "record type" (
    "pk record type id" int PRIMARY KEY, "record type name" text NOT NULL, "record type visible name" text NOT NULL);
INSERT INTO "record type" VALUES (1, 'AllRecords', 'All Records'), (2, 'NewRecords', 'New Records'), (3, 'OldRecords', 'Old Records')
ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS "table group" (
    "pk table group id" serial PRIMARY KEY, "table group name" text NOT NULL UNIQUE, "accepted" smallint NOT NULL DEFAULT 0);
INSERT INTO "table group" VALUES (1, 'Custom Tables', 1) ON CONFLICT DO NOTHING;
SELECT setval(pg_get_serial_sequence('"table group"', 'pk table group id'), (SELECT max("pk table group id") FROM "table group"));

CREATE TABLE IF NOT EXISTS "sollavia table" (
    "pk table id" serial PRIMARY KEY, "table name" text NOT NULL UNIQUE, "fk table group id" int REFERENCES "table group",
    "fk table type id" int NOT NULL REFERENCES "table type", "custom table" smallint NOT NULL DEFAULT 1,
    "needs validation" smallint NOT NULL DEFAULT 0, "query name" text NOT NULL DEFAULT '');

ALTER TABLE "sollavia field" ADD COLUMN IF NOT EXISTS "field name" text, ADD COLUMN IF NOT EXISTS "local language field name" text,
    ADD COLUMN IF NOT EXISTS "field purpose" text, ADD COLUMN IF NOT EXISTS "local language field purpose" text,
    ADD COLUMN IF NOT EXISTS "fk table id" int REFERENCES "sollavia table" ON DELETE CASCADE,
    ADD COLUMN IF NOT EXISTS "fk field type id" int REFERENCES "field type", ADD COLUMN IF NOT EXISTS "fk field size id" int REFERENCES "field size",
    ADD COLUMN IF NOT EXISTS "fk necessity type id" int REFERENCES "necessity type", ADD COLUMN IF NOT EXISTS "order" int NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS "is name field" boolean NOT NULL DEFAULT false, ADD COLUMN IF NOT EXISTS "system field" boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS "visible on forms" boolean NOT NULL DEFAULT true, ADD COLUMN IF NOT EXISTS "unique value" boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS "needs translation" boolean NOT NULL DEFAULT false, ADD COLUMN IF NOT EXISTS "multiline" boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS "high field" boolean NOT NULL DEFAULT false, ADD COLUMN IF NOT EXISTS "read only" boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS "locked" boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS "fk related table id" int REFERENCES "sollavia table",
    ADD COLUMN IF NOT EXISTS "fk parent field id" int REFERENCES "sollavia field" ON DELETE SET NULL;

-- The dynamic masks that a new table may get, over the table they show.
ALTER TABLE "dynamic mask" ADD COLUMN IF NOT EXISTS "dynamic mask name" text, ADD COLUMN IF NOT EXISTS "order" int NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS "fk table id" int REFERENCES "sollavia table" ON DELETE CASCADE,
    ADD COLUMN IF NOT EXISTS "grouping" text, ADD COLUMN IF NOT EXISTS "widths" text, ADD COLUMN IF NOT EXISTS "footer" text;

DROP VIEW IF EXISTS "table data", "field data" CASCADE;
-- A table is used in a list with filter when a dynamic mask of that type shows it.
CREATE VIEW "table data" AS
SELECT t."pk table id", t."table name", t."fk table group id", y."table type name", t."custom table", t."needs validation",
    t."query name", (SELECT count(*) > 0 FROM "dynamic mask" d WHERE d."fk table id" = t."pk table id"
        AND d."fk dynamic mask type id" = 2)::int AS "used in list with filter"
FROM "sollavia table" t JOIN "table type" y ON y."pk table type id" = t."fk table type id";

-- A field with its types and the related table; its key column follows Field.ForeignKeyFieldName.
CREATE VIEW "field data" AS
SELECT f."pk field id", f."field name", f."local language field name", f."field purpose", f."local language field purpose",
    f."fk table id", ft."field type name", fs."field size name", n."necessity type name", f."order", f."is name field",
    f."system field", f."visible on forms", f."unique value", f."needs translation", f."multiline", f."high field",
    f."read only", f."locked", coalesce(f."query name", '') AS "field query name", f."fk parent field id", r.*,
    CASE WHEN r."pk table id" IS NULL THEN NULL
        WHEN EXISTS (SELECT 1 FROM "sollavia field" o WHERE o."fk table id" = f."fk table id" AND o."pk field id" <> f."pk field id"
            AND o."fk related table id" = f."fk related table id") THEN 'FK ' || f."field name" || ' ID'
        ELSE 'FK ' || r."table name" || ' ID' END AS "foreign key field name"
FROM "sollavia field" f
JOIN "field type" ft ON ft."pk field type id" = f."fk field type id"
LEFT JOIN "field size" fs ON fs."pk field size id" = f."fk field size id"
JOIN "necessity type" n ON n."pk necessity type id" = f."fk necessity type id"
LEFT JOIN "table data" r ON r."pk table id" = f."fk related table id";

-- The lookups.
CREATE OR REPLACE FUNCTION usp_gettabletypes() RETURNS SETOF "table type" LANGUAGE sql AS $$ SELECT * FROM "table type" ORDER BY 1 $$;
CREATE OR REPLACE FUNCTION usp_getfieldtypes() RETURNS SETOF "field type" LANGUAGE sql AS $$ SELECT * FROM "field type" ORDER BY 1 $$;
CREATE OR REPLACE FUNCTION usp_getfieldsizes() RETURNS TABLE ("pk field size id" int, "field size name" text,
    "field size visible name" text, "field type name" text) LANGUAGE sql AS
$$ SELECT s."pk field size id", s."field size name", s."field size visible name", t."field type name"
    FROM "field size" s JOIN "field type" t ON t."pk field type id" = s."fk field type id" ORDER BY 1 $$;
CREATE OR REPLACE FUNCTION usp_getnecessitytypes() RETURNS SETOF "necessity type" LANGUAGE sql AS $$ SELECT * FROM "necessity type" ORDER BY 1 $$;
CREATE OR REPLACE FUNCTION usp_getdynamicmasktypes() RETURNS SETOF "dynamic mask type" LANGUAGE sql AS
$$ SELECT * FROM "dynamic mask type" WHERE "dynamic mask type name" IS NOT NULL ORDER BY 1 $$;
CREATE OR REPLACE FUNCTION usp_getrecordtypes() RETURNS SETOF "record type" LANGUAGE sql AS $$ SELECT * FROM "record type" ORDER BY 1 $$;

CREATE OR REPLACE FUNCTION usp_gettablegroups() RETURNS SETOF "table group" LANGUAGE sql AS $$ SELECT * FROM "table group" ORDER BY 2 $$;
CREATE OR REPLACE FUNCTION usp_updatetablegroup(tablegroupid int, accepted int) RETURNS void LANGUAGE sql AS
$$ UPDATE "table group" SET "accepted" = usp_updatetablegroup.accepted WHERE "pk table group id" = tablegroupid $$;

-- All tables, or those of a group; custom ones only when asked; the protector and evaluator
-- tables only when asked for.
CREATE OR REPLACE FUNCTION usp_gettablesbytablegroupid(tablegroupid int DEFAULT NULL, customtable int DEFAULT NULL,
    showprotectors int DEFAULT 0, showevaluators int DEFAULT 0) RETURNS SETOF "table data" LANGUAGE sql AS
$$ SELECT * FROM "table data" t WHERE (tablegroupid IS NULL OR t."fk table group id" = tablegroupid)
    AND (customtable IS NULL OR t."custom table" = customtable)
    AND (showprotectors = 1 OR t."table name" NOT LIKE 'Protector%') AND (showevaluators = 1 OR t."table name" NOT LIKE 'Evaluator%')
    ORDER BY t."table name" $$;
CREATE OR REPLACE FUNCTION usp_gettablebytableid(tableid int) RETURNS SETOF "table data" LANGUAGE sql AS
$$ SELECT * FROM "table data" WHERE "pk table id" = tableid $$;
CREATE OR REPLACE FUNCTION usp_gettablebytablename(tablename text) RETURNS SETOF "table data" LANGUAGE sql AS
$$ SELECT * FROM "table data" WHERE "table name" = tablename $$;

-- The real tables of a described table: the table itself and, where it needs validation, its twin.
CREATE OR REPLACE FUNCTION real_tables(tableid int) RETURNS TABLE (name text, validation boolean) LANGUAGE sql AS
$$ SELECT "table name", false FROM "sollavia table" WHERE "pk table id" = tableid
   UNION ALL SELECT "table name" || ' Validation', true FROM "sollavia table" WHERE "pk table id" = tableid AND "needs validation" = 1 $$;

-- The column type of a field; NULL for the fields that have no column of their own.
CREATE OR REPLACE FUNCTION field_column_type(fieldtype text, fieldsize text) RETURNS text LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN fieldtype IN ('SingleLookup', 'MultipleLookup', 'CalculatedField') THEN NULL
    WHEN fieldtype = 'Date' THEN 'timestamp' WHEN fieldtype = 'Logical' THEN 'boolean'
    WHEN fieldtype = 'Numeric' AND fieldsize IN ('Integer', 'Year') THEN 'int'
    WHEN fieldtype IN ('Numeric', 'LookupPlusScientificValue') THEN 'float8' WHEN fieldtype = 'LookupPlusIntegerValue' THEN 'int'
    ELSE 'text' END $$;

-- Adds (or with drop, removes) the columns and link tables of a field in the real tables.
CREATE OR REPLACE FUNCTION apply_field(fieldid int, drop boolean DEFAULT false) RETURNS void LANGUAGE plpgsql AS $$
DECLARE f "field data"; t record; coltype text; owner text;
BEGIN
    SELECT * INTO f FROM "field data" WHERE "pk field id" = fieldid;
    coltype := field_column_type(f."field type name", f."field size name");
    owner := (SELECT "table name" FROM "sollavia table" WHERE "pk table id" = f."fk table id");
    FOR t IN SELECT * FROM real_tables(f."fk table id") LOOP
        IF drop THEN
            EXECUTE format('ALTER TABLE %I DROP COLUMN IF EXISTS %I, DROP COLUMN IF EXISTS %I',
                lower(t.name), lower(f."field name"), lower(coalesce(f."foreign key field name", f."field name")));
            IF f."field type name" = 'MultipleLookup' THEN
                EXECUTE format('DROP TABLE IF EXISTS %I', lower(owner || ' ' || f."table name" || CASE WHEN t.validation THEN ' Validation' ELSE '' END));
            END IF;
            CONTINUE;
        END IF;
        IF coltype IS NOT NULL THEN
            EXECUTE format('ALTER TABLE %I ADD COLUMN IF NOT EXISTS %I %s', lower(t.name), lower(f."field name"), coltype);
        END IF;
        IF f."field type name" IN ('SingleLookup', 'LookupReadOnly', 'MultiLookupReadOnly') THEN
            EXECUTE format('ALTER TABLE %I ADD COLUMN IF NOT EXISTS %I int', lower(t.name), lower(f."foreign key field name"));
        ELSIF f."field type name" = 'MultipleLookup' AND NOT t.validation THEN
            EXECUTE format('CREATE TABLE IF NOT EXISTS %I (%I serial PRIMARY KEY, %I int NOT NULL, %I int NOT NULL)', lower(owner || ' ' || f."table name"),
                lower('PK ' || owner || ' ' || f."table name" || ' ID'), lower('FK ' || owner || ' ID'), lower(f."foreign key field name"));
        ELSIF f."field type name" = 'MultipleLookup' THEN
            EXECUTE format('CREATE TABLE IF NOT EXISTS %I (%I serial PRIMARY KEY, %I int NOT NULL, %I int, %I int NOT NULL, "fk modification type id" int)',
                lower(owner || ' ' || f."table name" || ' Validation'), lower('PK ' || owner || ' ' || f."table name" || ' Validation ID'),
                lower('FK ' || owner || ' Validation ID'),
                lower('FK ' || owner || ' ID'), lower(f."foreign key field name"));
        END IF;
    END LOOP;
END $$;

-- The live table's column of a Required field takes no NULL, so that a NULL there is refused with
-- SQL Server's error 515; the column of any other field takes NULL again.
CREATE OR REPLACE FUNCTION apply_necessity(fieldid int) RETURNS void LANGUAGE plpgsql AS $$
DECLARE f "field data" := (SELECT d FROM "field data" d WHERE d."pk field id" = fieldid); col text;
BEGIN
    col := CASE WHEN field_column_type(f."field type name", f."field size name") IS NOT NULL THEN f."field name"
        WHEN f."field type name" IN ('SingleLookup', 'LookupReadOnly', 'MultiLookupReadOnly') THEN f."foreign key field name" END;
    IF col IS NOT NULL THEN
        EXECUTE format('ALTER TABLE %I ALTER COLUMN %I %s NOT NULL', lower((SELECT "table name" FROM "sollavia table"
            WHERE "pk table id" = f."fk table id")), lower(col), CASE WHEN f."necessity type name" = 'Required' THEN 'SET' ELSE 'DROP' END);
    END IF;
END $$;

-- A lookup's key column is named after the related table, or after the field while another field of
-- the table looks up the same table (Field.ForeignKeyFieldName): renames the key columns that a
-- change of the table's fields has renamed.
CREATE OR REPLACE FUNCTION sync_foreign_keys(tableid int) RETURNS void LANGUAGE plpgsql AS $$
DECLARE f "field data"; t record; place text; other text;
BEGIN
    FOR f IN SELECT * FROM "field data" WHERE "fk table id" = tableid AND "foreign key field name" IS NOT NULL LOOP
        other := CASE WHEN f."foreign key field name" = 'FK ' || f."field name" || ' ID' THEN 'FK ' || f."table name" || ' ID'
            ELSE 'FK ' || f."field name" || ' ID' END;
        FOR t IN SELECT * FROM real_tables(tableid) LOOP
            place := CASE WHEN f."field type name" <> 'MultipleLookup' THEN t.name
                ELSE (SELECT "table name" FROM "sollavia table" WHERE "pk table id" = tableid) || ' ' || f."table name"
                    || CASE WHEN t.validation THEN ' Validation' ELSE '' END END;
            IF EXISTS (SELECT 1 FROM information_schema.columns WHERE table_schema = 'dbo' AND table_name = lower(place) AND column_name = lower(other))
                AND NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_schema = 'dbo' AND table_name = lower(place)
                    AND column_name = lower(f."foreign key field name")) THEN
                EXECUTE format('ALTER TABLE %I RENAME COLUMN %I TO %I', lower(place), lower(other), lower(f."foreign key field name"));
            END IF;
        END LOOP;
    END LOOP;
END $$;

-- Creates the real tables of a described table (the table and, where it needs validation, its
-- twin) with the columns of its fields.
CREATE OR REPLACE FUNCTION create_real_tables(tableid int) RETURNS void LANGUAGE plpgsql AS $$
DECLARE t record; f int; name text := (SELECT "table name" FROM "sollavia table" WHERE "pk table id" = tableid);
BEGIN
    FOR t IN SELECT * FROM real_tables(tableid) LOOP
        EXECUTE format('CREATE TABLE IF NOT EXISTS %I (%I serial PRIMARY KEY, sollavia_time_stamp timestamp)',
            lower(t.name), lower('PK ' || t.name || ' ID'));
        IF t.validation THEN
            EXECUTE format('ALTER TABLE %I ADD COLUMN IF NOT EXISTS %I int, ADD COLUMN IF NOT EXISTS "fk user id" int, '
                'ADD COLUMN IF NOT EXISTS "fk validation status id" int', lower(t.name), lower('FK ' || name || ' ID'));
        END IF;
    END LOOP;
    FOR f IN SELECT "pk field id" FROM "sollavia field" WHERE "fk table id" = tableid ORDER BY "order" LOOP
        PERFORM apply_field(f);
    END LOOP;
END $$;

-- Adds a custom table, its real tables and, when asked, its menu mask and dynamic mask.
CREATE OR REPLACE FUNCTION usp_addtable(tablename text, tablegroupid int, tabletypeid int, customtable int, needsvalidation int,
    maskname text DEFAULT NULL, subcategoryid int DEFAULT NULL, dynamicmaskname text DEFAULT NULL, dynamicmasktypeid int DEFAULT NULL,
    addforeignkeyfield int DEFAULT 0, createdynamicmask int DEFAULT 0) RETURNS TABLE (tableid int) LANGUAGE plpgsql AS $$
DECLARE maskid int;
BEGIN
    INSERT INTO "sollavia table" ("table name", "fk table group id", "fk table type id", "custom table", "needs validation")
    VALUES (tablename, tablegroupid, tabletypeid, customtable, needsvalidation) RETURNING "pk table id" INTO tableid;
    PERFORM create_real_tables(tableid);
    IF createdynamicmask = 1 THEN
        INSERT INTO "mask" ("mask name", "fk subcategory id") VALUES (coalesce(maskname, tablename), subcategoryid)
        RETURNING "pk mask id" INTO maskid;
        INSERT INTO "dynamic mask" ("fk mask id", "dynamic mask name", "fk dynamic mask type id", "fk table id", "query name")
        VALUES (maskid, coalesce(dynamicmaskname, tablename), coalesce(dynamicmasktypeid, 1), tableid, '');
    END IF;
    RETURN NEXT;
END $$;

-- Removes a custom table with its real tables and the masks that show it.
CREATE OR REPLACE FUNCTION usp_deletetable(tableid int) RETURNS void LANGUAGE plpgsql AS $$
DECLARE t record; f int;
BEGIN
    FOR f IN SELECT "pk field id" FROM "sollavia field" WHERE "fk table id" = tableid LOOP
        PERFORM apply_field(f, true);
    END LOOP;
    FOR t IN SELECT * FROM real_tables(tableid) LOOP
        EXECUTE format('DROP TABLE IF EXISTS %I', lower(t.name));
    END LOOP;
    DELETE FROM "mask" WHERE "pk mask id" IN (SELECT "fk mask id" FROM "dynamic mask" WHERE "fk table id" = tableid);
    DELETE FROM "sollavia table" WHERE "pk table id" = tableid;
END $$;

-- Fields, in their order.
CREATE OR REPLACE FUNCTION usp_getfieldsbytableid(tableid int, withrelatedfields int DEFAULT 0) RETURNS SETOF "field data" LANGUAGE sql AS
$$ SELECT * FROM "field data" WHERE "fk table id" = tableid ORDER BY "order", "pk field id" $$;
CREATE OR REPLACE FUNCTION usp_getfieldbyid(fieldid int) RETURNS SETOF "field data" LANGUAGE sql AS
$$ SELECT * FROM "field data" WHERE "pk field id" = fieldid $$;

CREATE OR REPLACE FUNCTION usp_addfield(fieldname text, locallanguagefieldname text, fieldpurpose text, locallanguagefieldpurpose text,
    tableid int, fieldtypeid int, fieldsizeid int, necessitytypeid int, "order" int, isnamefield int, systemfield int,
    visibleonforms int, uniquevalue int, needstranslation int, multiline int, highfield int, readonly int,
    relatedtableid int DEFAULT NULL) RETURNS TABLE (fieldid int) LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO "sollavia field" ("field name", "local language field name", "field purpose", "local language field purpose",
        "fk table id", "fk field type id", "fk field size id", "fk necessity type id", "order", "is name field", "system field",
        "visible on forms", "unique value", "needs translation", "multiline", "high field", "read only", "fk related table id")
    VALUES (fieldname, locallanguagefieldname, fieldpurpose, locallanguagefieldpurpose, tableid, fieldtypeid, fieldsizeid,
        necessitytypeid, usp_addfield."order", isnamefield <> 0, systemfield <> 0, visibleonforms <> 0, uniquevalue <> 0,
        needstranslation <> 0, usp_addfield.multiline <> 0, highfield <> 0, readonly <> 0, relatedtableid)
    RETURNING "pk field id" INTO fieldid;
    PERFORM sync_foreign_keys(tableid);
    PERFORM apply_field(fieldid);
    PERFORM apply_necessity(fieldid);
    RETURN NEXT;
END $$;

-- Saves a field; a new name or type changes its real columns too.
CREATE OR REPLACE FUNCTION usp_updatefield(fieldid int, fieldname text, locallanguagefieldname text, fieldpurpose text,
    locallanguagefieldpurpose text, fieldsizeid int, necessitytypeid int, isnamefield int, systemfield int, visibleonforms int,
    uniquevalue int, needstranslation int, multiline int, highfield int, readonly int, relatedtableid int DEFAULT NULL)
RETURNS void LANGUAGE plpgsql AS $$
DECLARE old "field data" := (SELECT f FROM "field data" f WHERE f."pk field id" = fieldid); new "field data"; t record; coltype text;
    owner text := (SELECT "table name" FROM "sollavia table" WHERE "pk table id" = old."fk table id");
BEGIN
    UPDATE "sollavia field" SET "field name" = fieldname, "local language field name" = locallanguagefieldname,
        "field purpose" = fieldpurpose, "local language field purpose" = locallanguagefieldpurpose, "fk field size id" = fieldsizeid,
        "fk necessity type id" = necessitytypeid, "is name field" = isnamefield <> 0, "system field" = systemfield <> 0,
        "visible on forms" = visibleonforms <> 0, "unique value" = uniquevalue <> 0, "needs translation" = needstranslation <> 0,
        "multiline" = usp_updatefield.multiline <> 0, "high field" = highfield <> 0, "read only" = readonly <> 0,
        "fk related table id" = relatedtableid
    WHERE "pk field id" = fieldid;
    new := (SELECT f FROM "field data" f WHERE f."pk field id" = fieldid);
    coltype := field_column_type(new."field type name", new."field size name");
    FOR t IN SELECT * FROM real_tables(new."fk table id") LOOP
        IF coltype IS NOT NULL AND old."field name" <> new."field name" THEN
            EXECUTE format('ALTER TABLE %I RENAME COLUMN %I TO %I', lower(t.name), lower(old."field name"), lower(new."field name"));
        END IF;
        IF coltype IS NOT NULL AND coltype <> field_column_type(old."field type name", old."field size name") THEN
            EXECUTE format('ALTER TABLE %I ALTER COLUMN %I TYPE %s USING %I::text::%s', lower(t.name), lower(new."field name"),
                coltype, lower(new."field name"), coltype);
        END IF;
        -- A multiple lookup's key column is in its link tables.
        IF old."foreign key field name" <> new."foreign key field name" THEN
            EXECUTE format('ALTER TABLE %I RENAME COLUMN %I TO %I', lower(CASE WHEN new."field type name" <> 'MultipleLookup' THEN t.name
                ELSE owner || ' ' || new."table name" || CASE WHEN t.validation THEN ' Validation' ELSE '' END END),
                lower(old."foreign key field name"), lower(new."foreign key field name"));
        END IF;
    END LOOP;
    PERFORM apply_necessity(fieldid);
END $$;

CREATE OR REPLACE FUNCTION usp_updatefield_order(fieldid int, "order" int) RETURNS void LANGUAGE sql AS
$$ UPDATE "sollavia field" SET "order" = usp_updatefield_order."order" WHERE "pk field id" = fieldid $$;
CREATE OR REPLACE FUNCTION usp_updatefield_queryname(fieldid int, queryname text) RETURNS void LANGUAGE sql AS
$$ UPDATE "sollavia field" SET "query name" = queryname WHERE "pk field id" = fieldid $$;
CREATE OR REPLACE FUNCTION usp_deletefield(fieldid int) RETURNS void LANGUAGE plpgsql AS $$
DECLARE tableid int := (SELECT "fk table id" FROM "sollavia field" WHERE "pk field id" = fieldid);
BEGIN
    PERFORM apply_field(fieldid, true);
    DELETE FROM "sollavia field" WHERE "pk field id" = fieldid;
    PERFORM sync_foreign_keys(tableid);
END $$;

-- Gives a table the history table [Name History]: described like the table, with the same fields,
-- and with the key [FK Name ID] of the row it keeps the history of. The table then keeps history.
CREATE OR REPLACE FUNCTION usp_createhistorytable(tableid int) RETURNS void LANGUAGE plpgsql AS $$
DECLARE t "sollavia table" := (SELECT s FROM "sollavia table" s WHERE s."pk table id" = tableid); historyid int; r record;
BEGIN
    INSERT INTO "sollavia table" ("table name", "fk table group id", "fk table type id", "custom table", "needs validation", "query name")
    VALUES (t."table name" || ' History', t."fk table group id", 1, t."custom table", t."needs validation", '')
    RETURNING "pk table id" INTO historyid;
    INSERT INTO "sollavia field" ("field name", "local language field name", "field purpose", "local language field purpose",
        "fk table id", "fk field type id", "fk field size id", "fk necessity type id", "order", "is name field", "system field",
        "visible on forms", "unique value", "needs translation", "multiline", "high field", "read only", "locked",
        "fk related table id", "query name")
    SELECT "field name", "local language field name", "field purpose", "local language field purpose", historyid, "fk field type id",
        "fk field size id", "fk necessity type id", "order", "is name field", "system field", "visible on forms", "unique value",
        "needs translation", "multiline", "high field", "read only", "locked", "fk related table id", "query name"
    FROM "sollavia field" WHERE "fk table id" = tableid;
    PERFORM create_real_tables(historyid);
    FOR r IN SELECT * FROM real_tables(historyid) LOOP
        EXECUTE format('ALTER TABLE %I ADD COLUMN IF NOT EXISTS %I int', lower(r.name), lower('FK ' || t."table name" || ' ID'));
    END LOOP;
    UPDATE "sollavia table" SET "fk table type id" = 2 WHERE "pk table id" = tableid;
END $$;

-- The described tables and their fields as one XML fragment of Table elements.
CREATE OR REPLACE FUNCTION asp_gettableandfieldxmlfromsollaviatable() RETURNS TABLE ("xml" text) LANGUAGE sql AS
$$ SELECT xmlagg(xmlelement(name "Table", xmlattributes(t."pk table id" AS "ID", t."table name" AS "Name",
        t."table type name" AS "Type", t."custom table" AS "CustomTable", t."needs validation" AS "NeedsValidation"),
    (SELECT xmlagg(xmlelement(name "Field", xmlattributes(f."pk field id" AS "ID", f."field name" AS "Name",
            f."field type name" AS "Type", f."field size name" AS "Size", f."necessity type name" AS "Necessity",
            f."table name" AS "RelatedTable", f."foreign key field name" AS "ForeignKey")) ORDER BY f."order", f."pk field id")
        FROM "field data" f WHERE f."fk table id" = t."pk table id")) ORDER BY t."table name")::text
    FROM "table data" t $$;
