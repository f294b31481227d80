-- STAND-IN for the SOLLAVIA database: regions, districts, facilities and departments; the menu
-- (categories, subcategories, masks) and the site map of a functional role; contexts.
-- An ID of 0 in a restriction stands for "All Main menus", "All Submenus" or "All Menu items".
SET client_min_messages = warning;
SET search_path = dbo, public;
-- The site map reads the functional role restrictions of 05_roles.sql.
SET check_function_bodies = off;

CREATE TABLE IF NOT EXISTS "region" ("pk region id" serial PRIMARY KEY, "region name" text NOT NULL UNIQUE);
CREATE TABLE IF NOT EXISTS "district" (
    "pk district id" serial PRIMARY KEY, "district name" text NOT NULL, "fk region id" int NOT NULL REFERENCES "region");
ALTER TABLE "facility" ADD COLUMN IF NOT EXISTS "fk region id" int REFERENCES "region",
    ADD COLUMN IF NOT EXISTS "fk district id" int REFERENCES "district";
CREATE TABLE IF NOT EXISTS "department" (
    "pk department id" serial PRIMARY KEY, "department name" text NOT NULL, "fk facility id" int REFERENCES "facility");

CREATE TABLE IF NOT EXISTS "category" (
    "pk category id" serial PRIMARY KEY, "category name" text NOT NULL UNIQUE,
    "allow customization" smallint NOT NULL DEFAULT 0, "order" int NOT NULL DEFAULT 0);
INSERT INTO "category" VALUES (1, 'Administration', 0, 1), (2, 'Regulatory System', 1, 2), (3, 'Input', 1, 3),
    (4, 'Statistics', 1, 4), (5, 'Message Box', 0, 5), (6, 'Query', 1, 6) ON CONFLICT DO NOTHING;
SELECT setval(pg_get_serial_sequence('"category"', 'pk category id'), (SELECT max("pk category id") FROM "category"));

-- Protector and evaluator submenus are listed only when asked for.
CREATE TABLE IF NOT EXISTS "subcategory" (
    "pk subcategory id" serial PRIMARY KEY, "subcategory name" text NOT NULL,
    "fk category id" int NOT NULL REFERENCES "category", "custom subcategory" smallint NOT NULL DEFAULT 1,
    "order" int NOT NULL DEFAULT 0, "image index" int NOT NULL DEFAULT 0,
    "protector" smallint NOT NULL DEFAULT 0, "evaluator" smallint NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS "mask" (
    "pk mask id" serial PRIMARY KEY, "mask name" text NOT NULL, "reference" text,
    "fk subcategory id" int NOT NULL REFERENCES "subcategory" ON DELETE CASCADE,
    "hidden" smallint NOT NULL DEFAULT 0, "order" int NOT NULL DEFAULT 0);
ALTER TABLE "dynamic mask" ADD COLUMN IF NOT EXISTS "fk mask id" int REFERENCES "mask" ON DELETE CASCADE;

CREATE TABLE IF NOT EXISTS "context" (
    "pk context id" serial PRIMARY KEY, "context name" text NOT NULL UNIQUE, "context visible name" text);

DROP VIEW IF EXISTS "subcategory data", "mask data" CASCADE;
CREATE VIEW "subcategory data" AS
SELECT s."pk subcategory id", s."subcategory name", s."custom subcategory", s."order", s."image index",
    s."protector", s."evaluator", c."pk category id", c."category name"
FROM "subcategory" s JOIN "category" c ON c."pk category id" = s."fk category id";

-- A mask with its first dynamic mask, its subcategory and category.
CREATE VIEW "mask data" AS
SELECT m."pk mask id", m."mask name", m."reference", m."hidden", m."order" AS "mask order",
    (SELECT d."pk dynamic mask id" FROM "dynamic mask" d WHERE d."fk mask id" = m."pk mask id" ORDER BY 1 LIMIT 1) AS "pk dynamic mask id",
    s.*
FROM "mask" m JOIN "subcategory data" s ON s."pk subcategory id" = m."fk subcategory id";

-- Regions, districts, facilities and departments.
CREATE OR REPLACE FUNCTION usp_getregions() RETURNS SETOF "region" LANGUAGE sql AS $$ SELECT * FROM "region" ORDER BY "region name" $$;
CREATE OR REPLACE FUNCTION usp_getdistrictsbyregionid(regionid int) RETURNS SETOF "district" LANGUAGE sql AS
$$ SELECT * FROM "district" WHERE "fk region id" = regionid ORDER BY "district name" $$;
CREATE OR REPLACE FUNCTION usp_getfacilities() RETURNS SETOF "facility" LANGUAGE sql AS $$ SELECT * FROM "facility" ORDER BY "facility name" $$;
-- A NULL region or district does not restrict.
CREATE OR REPLACE FUNCTION usp_getfacilitiesbyregionidanddistrictid(regionid int DEFAULT NULL, districtid int DEFAULT NULL)
RETURNS SETOF "facility" LANGUAGE sql AS
$$ SELECT * FROM "facility" WHERE (regionid IS NULL OR "fk region id" = regionid) AND (districtid IS NULL OR "fk district id" = districtid)
    ORDER BY "facility name" $$;
CREATE OR REPLACE FUNCTION usp_getfacilitybyid(facilityid int) RETURNS SETOF "facility" LANGUAGE sql AS
$$ SELECT * FROM "facility" WHERE "pk facility id" = facilityid $$;
CREATE OR REPLACE FUNCTION usp_getdepartmentbyid(departmentid int) RETURNS SETOF "department" LANGUAGE sql AS
$$ SELECT * FROM "department" WHERE "pk department id" = departmentid $$;

-- Categories: all of them behind "All Main menus", or those that allow customization.
CREATE OR REPLACE FUNCTION usp_getcategories() RETURNS TABLE ("pk category id" int, "category name" text) LANGUAGE sql AS
$$ SELECT 0, 'All Main menus' UNION ALL (SELECT "pk category id", "category name" FROM "category" ORDER BY "order") $$;
CREATE OR REPLACE FUNCTION usp_getallowcustomizationcategories() RETURNS TABLE ("pk category id" int, "category name" text) LANGUAGE sql AS
$$ SELECT "pk category id", "category name" FROM "category" WHERE "allow customization" = 1 ORDER BY "order" $$;

CREATE OR REPLACE FUNCTION usp_getsubcategoriesbycategoryid(categoryid int, withall int DEFAULT 1,
    showprotectors int DEFAULT 0, showevaluators int DEFAULT 0) RETURNS SETOF "subcategory data" LANGUAGE sql AS
$$ SELECT 0, 'All Submenus', 0::smallint, -1, 0, 0::smallint, 0::smallint, c."pk category id", c."category name"
    FROM "category" c WHERE withall = 1 AND c."pk category id" = categoryid
   UNION ALL
   (SELECT * FROM "subcategory data" WHERE "pk category id" = categoryid
        AND ("protector" = 0 OR showprotectors = 1) AND ("evaluator" = 0 OR showevaluators = 1) ORDER BY "order") $$;

CREATE OR REPLACE FUNCTION usp_addsubcategory(subcategoryname text, customsubcategory int, categoryid int, imageindex int)
RETURNS TABLE (subcategoryid int) LANGUAGE sql AS
$$ INSERT INTO "subcategory" ("subcategory name", "custom subcategory", "fk category id", "image index", "order")
    VALUES (subcategoryname, customsubcategory, categoryid, imageindex,
        (SELECT coalesce(max("order"), 0) + 1 FROM "subcategory" WHERE "fk category id" = categoryid))
    RETURNING "pk subcategory id" $$;
CREATE OR REPLACE FUNCTION usp_updatesubcategory(subcategoryid int, subcategoryname text, imageindex int) RETURNS void LANGUAGE sql AS
$$ UPDATE "subcategory" SET "subcategory name" = subcategoryname, "image index" = imageindex WHERE "pk subcategory id" = subcategoryid $$;
CREATE OR REPLACE FUNCTION usp_updatesubcategory_order(subcategoryid int, "order" int) RETURNS void LANGUAGE sql AS
$$ UPDATE "subcategory" SET "order" = usp_updatesubcategory_order."order" WHERE "pk subcategory id" = subcategoryid $$;
CREATE OR REPLACE FUNCTION usp_deletesubcategory(subcategoryid int) RETURNS void LANGUAGE sql AS
$$ DELETE FROM "subcategory" WHERE "pk subcategory id" = subcategoryid $$;

-- The masks of a subcategory (-1: of the whole category) behind "All Menu items"; hidden masks
-- only when asked for, and only those whose dynamic mask has the given type.
CREATE OR REPLACE FUNCTION usp_getmasksbycategoryidandsubcategoryid(categoryid int, subcategoryid int, withall int DEFAULT 1,
    withhidden int DEFAULT 0, dynamicmasktypeid int DEFAULT NULL)
RETURNS TABLE ("pk mask id" int, "mask name" text, "reference" text, "pk dynamic mask id" int, "pk subcategory id" int,
    "subcategory name" text, "custom subcategory" smallint, "order" int, "image index" int, "pk category id" int, "category name" text)
LANGUAGE sql AS
$$ SELECT 0, 'All Menu items', NULL, NULL, s."pk subcategory id", s."subcategory name", s."custom subcategory", s."order",
        s."image index", s."pk category id", s."category name"
    FROM usp_getsubcategoriesbycategoryid(categoryid) s WHERE withall = 1 AND s."pk subcategory id" = subcategoryid
   UNION ALL
   (SELECT m."pk mask id", m."mask name", m."reference", m."pk dynamic mask id", m."pk subcategory id", m."subcategory name",
        m."custom subcategory", m."order", m."image index", m."pk category id", m."category name"
    FROM "mask data" m WHERE m."pk category id" = categoryid AND (subcategoryid = -1 OR m."pk subcategory id" = subcategoryid)
        AND (m."hidden" = 0 OR withhidden = 1)
        AND (dynamicmasktypeid IS NULL OR EXISTS (SELECT 1 FROM "dynamic mask" d
            WHERE d."fk mask id" = m."pk mask id" AND d."fk dynamic mask type id" = dynamicmasktypeid))
    ORDER BY m."order", m."mask order", m."mask name") $$;

CREATE OR REPLACE FUNCTION usp_getmaskbyreference(reference text) RETURNS SETOF "mask data" LANGUAGE sql AS
$$ SELECT * FROM "mask data" m WHERE m."reference" = usp_getmaskbyreference.reference LIMIT 1 $$;

-- The menu that a functional role may open, as XML: a Category element for each category, a
-- Subcategory for each subcategory and a Mask for each mask that its restrictions reach. Hidden
-- masks are left out unless @Hidden is NULL (design mode) or 1.
CREATE OR REPLACE FUNCTION usp_getsitemapbyfunctionalroleid(functionalroleid int, hidden int DEFAULT 0)
RETURNS TABLE ("sitemap" text) LANGUAGE sql AS $$
WITH allowed AS (
    SELECT m.* FROM "mask data" m
    WHERE (usp_getsitemapbyfunctionalroleid.hidden IS NULL OR m."hidden" <= usp_getsitemapbyfunctionalroleid.hidden) AND EXISTS (
        SELECT 1 FROM "functional role restriction" r WHERE r."fk functional role id" = functionalroleid
            AND r."fk category id" IN (0, m."pk category id") AND r."fk subcategory id" IN (0, m."pk subcategory id")
            AND r."fk mask id" IN (0, m."pk mask id"))),
subcategories AS (
    SELECT a."pk category id", a."category name", a."order",
        xmlelement(name "Subcategory", xmlattributes(a."pk subcategory id" AS "ID", a."subcategory name" AS "Name"),
            xmlagg(xmlelement(name "Mask", xmlattributes(a."pk mask id" AS "ID", a."mask name" AS "Name",
                a."reference" AS "Reference", a."pk dynamic mask id" AS "DynamicMaskID")) ORDER BY a."mask order", a."mask name")) AS x
    FROM allowed a GROUP BY a."pk category id", a."category name", a."pk subcategory id", a."subcategory name", a."order")
SELECT xmlagg(c.x ORDER BY c."order")::text FROM (
    SELECT s."pk category id", min(k."order") AS "order", xmlelement(name "Category",
        xmlattributes(s."pk category id" AS "ID", s."category name" AS "Name"), xmlagg(s.x ORDER BY s."order")) AS x
    FROM subcategories s JOIN "category" k ON k."pk category id" = s."pk category id"
    GROUP BY s."pk category id", s."category name") c
HAVING count(*) > 0 $$;

-- Contexts (listed by Localisation.Contexts).
CREATE OR REPLACE FUNCTION usp_updatecontextvisiblename(contextname text, contextvisiblename text) RETURNS void LANGUAGE sql AS
$$ UPDATE "context" SET "context visible name" = contextvisiblename WHERE "context name" = contextname $$;
CREATE OR REPLACE FUNCTION usp_deletecontext(contextname text) RETURNS void LANGUAGE sql AS
$$ DELETE FROM "context" WHERE "context name" = contextname $$;
