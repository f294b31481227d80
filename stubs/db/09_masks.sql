-- STAND-IN for the SOLLAVIA database: the dynamic masks of a menu mask (its tabs), their filters and
-- consistency checks, the protectors of rows and the non-compliance categories. The tables are
-- those of 02_queries.sql, 04_organisation.sql and 06_tables.sql, extended.
SET client_min_messages = warning;
SET search_path = dbo, public;

ALTER TABLE "dynamic mask filter" ADD COLUMN IF NOT EXISTS "order in query" int NOT NULL DEFAULT 0;
ALTER TABLE "consistency check" ADD COLUMN IF NOT EXISTS "fk dynamic mask id" int REFERENCES "dynamic mask" ON DELETE CASCADE,
    ADD COLUMN IF NOT EXISTS "message" text, ADD COLUMN IF NOT EXISTS "fk record type id" int REFERENCES "record type";

-- A protected row of a table, with the texts shown when it is deleted or renamed.
CREATE TABLE IF NOT EXISTS "protector" (
    "table name" text NOT NULL, "row id" int NOT NULL, "deleting text" text, "renaming text" text, PRIMARY KEY ("table name", "row id"));

CREATE TABLE IF NOT EXISTS "non-compliance major category" (
    "pk non-compliance major category id" serial PRIMARY KEY, "major category name" text NOT NULL UNIQUE);
CREATE TABLE IF NOT EXISTS "non-compliance category" (
    "pk non-compliance category id" serial PRIMARY KEY, "category name" text NOT NULL,
    "fk non-compliance major category id" int NOT NULL REFERENCES "non-compliance major category" ON DELETE CASCADE);

-- The tabs of a menu mask, in their order.
CREATE OR REPLACE FUNCTION usp_getdynamicmasksbymaskid(maskid int)
RETURNS TABLE ("pk dynamic mask id" int, "order" int, "dynamic mask name" text, "dynamic mask type name" text, "fk table id" int,
    "query name" text, "grouping" text, "widths" text, "footer" text, "reference" text, "mask name" text) LANGUAGE sql AS
$$ SELECT d."pk dynamic mask id", d."order", d."dynamic mask name", t."dynamic mask type name", d."fk table id",
        coalesce(d."query name", ''), d."grouping", d."widths", d."footer", t."reference", m."mask name"
    FROM "dynamic mask" d JOIN "dynamic mask type" t ON t."pk dynamic mask type id" = d."fk dynamic mask type id"
    JOIN "mask" m ON m."pk mask id" = d."fk mask id"
    WHERE d."fk mask id" = maskid ORDER BY d."order" $$;

-- Replaces the filters of a dynamic mask by those of the XML (sent as a quoted SQL literal); a
-- FilterParameter names a filter of the same mask whose value the filter takes as a parameter.
CREATE OR REPLACE FUNCTION set_dynamic_mask_filters(dynamicmaskid int, filtersxml text) RETURNS void LANGUAGE plpgsql AS $$
DECLARE doc xml := trim(both '''' from filtersxml)::xml;
BEGIN
    DELETE FROM "dynamic mask filter" WHERE "fk dynamic mask id" = dynamicmaskid;
    INSERT INTO "dynamic mask filter" ("fk dynamic mask id", "dynamic mask filter name", "fk table id", "query name", "order",
        "visible on form", "use in query", "order in query")
    SELECT dynamicmaskid, x.name, nullif(x.tableid, 0), x.queryname, x.ord, x.visible, x.useinquery, x.orderinquery
    FROM XMLTABLE('/Filters/Filter' PASSING doc COLUMNS name text PATH '@Name', tableid int PATH '@TableID',
        queryname text PATH '@QueryName', ord int PATH '@Order', visible smallint PATH '@VisibleOnForm',
        useinquery smallint PATH '@UseInQuery', orderinquery int PATH '@OrderInQuery') x;
    INSERT INTO "dynamic mask filter parameter" ("fk dynamic mask filter id", "fk parent filter id", "order")
    SELECT f."pk dynamic mask filter id", p."pk dynamic mask filter id", x.ord
    FROM XMLTABLE('/Filters/Filter/FilterParameter' PASSING doc COLUMNS filter text PATH '../@Name', parent text PATH '@Name',
        ord int PATH '@Order') x
    JOIN "dynamic mask filter" f ON f."fk dynamic mask id" = dynamicmaskid AND f."dynamic mask filter name" = x.filter
    JOIN "dynamic mask filter" p ON p."fk dynamic mask id" = dynamicmaskid AND p."dynamic mask filter name" = x.parent;
END $$;

-- Adds a menu mask under a subcategory with its dynamic mask, which shows a query.
CREATE OR REPLACE FUNCTION usp_addmaskanddynamicmask(subcategoryid int, maskname text, dynamicmaskname text, dynamicmasktypeid int,
    queryname text, "grouping" text, widths text, dynamicmaskfiltersxml text) RETURNS void LANGUAGE plpgsql AS $$
DECLARE maskid int; dynamicmaskid int;
BEGIN
    INSERT INTO "mask" ("mask name", "fk subcategory id", "order")
    VALUES (maskname, subcategoryid, (SELECT coalesce(max("order"), 0) + 1 FROM "mask" WHERE "fk subcategory id" = subcategoryid))
    RETURNING "pk mask id" INTO maskid;
    INSERT INTO "dynamic mask" ("fk mask id", "dynamic mask name", "fk dynamic mask type id", "query name", "grouping", "widths")
    VALUES (maskid, dynamicmaskname, dynamicmasktypeid, queryname, usp_addmaskanddynamicmask."grouping", widths)
    RETURNING "pk dynamic mask id" INTO dynamicmaskid;
    PERFORM set_dynamic_mask_filters(dynamicmaskid, dynamicmaskfiltersxml);
END $$;

CREATE OR REPLACE FUNCTION usp_updatedynamicmask(dynamicmaskid int, queryname text, "grouping" text, widths text, footer text,
    dynamicmaskfiltersxml text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    UPDATE "dynamic mask" SET "query name" = queryname, "grouping" = usp_updatedynamicmask."grouping", "widths" = usp_updatedynamicmask.widths,
        "footer" = usp_updatedynamicmask.footer
    WHERE "pk dynamic mask id" = dynamicmaskid;
    PERFORM set_dynamic_mask_filters(dynamicmaskid, dynamicmaskfiltersxml);
END $$;

-- Removes a dynamic mask, and its menu mask when that has no other.
CREATE OR REPLACE FUNCTION usp_deletedynamicmask(dynamicmaskid int) RETURNS void LANGUAGE plpgsql AS $$
DECLARE maskid int;
BEGIN
    DELETE FROM "dynamic mask" WHERE "pk dynamic mask id" = dynamicmaskid RETURNING "fk mask id" INTO maskid;
    DELETE FROM "mask" WHERE "pk mask id" = maskid AND NOT EXISTS (SELECT 1 FROM "dynamic mask" WHERE "fk mask id" = maskid);
END $$;

CREATE OR REPLACE FUNCTION usp_getdynamicmaskfiltersbydynamicmaskid(dynamicmaskid int) RETURNS SETOF "dynamic mask filter" LANGUAGE sql AS
$$ SELECT * FROM "dynamic mask filter" WHERE "fk dynamic mask id" = dynamicmaskid ORDER BY "order" $$;
CREATE OR REPLACE FUNCTION usp_getdynamicmaskfilterparametersbyfilterid(dynamicmaskfilterid int) RETURNS SETOF "dynamic mask filter parameter"
LANGUAGE sql AS
$$ SELECT * FROM "dynamic mask filter parameter" WHERE "fk dynamic mask filter id" = dynamicmaskfilterid ORDER BY "order" $$;

-- Consistency checks.
CREATE OR REPLACE FUNCTION usp_getconsistencychecksbydynamicmaskid(dynamicmaskid int)
RETURNS TABLE ("pk consistency check id" int, "query name" text, "message" text, "record type name" text) LANGUAGE sql AS
$$ SELECT c."pk consistency check id", c."query name", c."message", r."record type name"
    FROM "consistency check" c JOIN "record type" r ON r."pk record type id" = c."fk record type id"
    WHERE c."fk dynamic mask id" = dynamicmaskid ORDER BY 1 $$;
CREATE OR REPLACE FUNCTION usp_addconsistencycheck(dynamicmaskid int, queryname text, message text, recordtypeid int)
RETURNS TABLE (consistencycheckid int) LANGUAGE sql AS
$$ INSERT INTO "consistency check" ("fk dynamic mask id", "query name", "message", "fk record type id")
    VALUES (dynamicmaskid, queryname, message, recordtypeid) RETURNING "pk consistency check id" $$;
CREATE OR REPLACE FUNCTION usp_updateconsistencycheck(consistencycheckid int, queryname text, message text, recordtypeid int)
RETURNS void LANGUAGE sql AS
$$ UPDATE "consistency check" SET "query name" = queryname, "message" = usp_updateconsistencycheck.message, "fk record type id" = recordtypeid
    WHERE "pk consistency check id" = consistencycheckid $$;
CREATE OR REPLACE FUNCTION usp_deleteconsistencycheck(consistencycheckid int) RETURNS void LANGUAGE sql AS
$$ DELETE FROM "consistency check" WHERE "pk consistency check id" = consistencycheckid $$;

CREATE OR REPLACE FUNCTION usp_getprotector(tablename text, rowid int) RETURNS SETOF "protector" LANGUAGE sql AS
$$ SELECT * FROM "protector" WHERE "table name" = tablename AND "row id" = rowid $$;

CREATE OR REPLACE FUNCTION usp_getnoncompliancemajorcategories() RETURNS SETOF "non-compliance major category" LANGUAGE sql AS
$$ SELECT * FROM "non-compliance major category" ORDER BY "major category name" $$;
CREATE OR REPLACE FUNCTION usp_getnoncompliancecategoriesbymajorcategoryid(noncompliancemajorcategoryid int)
RETURNS SETOF "non-compliance category" LANGUAGE sql AS
$$ SELECT * FROM "non-compliance category" WHERE "fk non-compliance major category id" = noncompliancemajorcategoryid
    ORDER BY "category name" $$;
