-- STAND-IN for the SOLLAVIA database: data roles and their regional restrictions, functional roles
-- with their menu restrictions and the user types that may hold them.
SET client_min_messages = warning;
SET search_path = dbo, public;

CREATE TABLE IF NOT EXISTS "data role restriction" (
    "fk data role id" int NOT NULL REFERENCES "data role" ON DELETE CASCADE,
    "fk region id" int REFERENCES "region", "fk district id" int REFERENCES "district", "fk facility id" int NOT NULL);

ALTER TABLE "functional role" ADD COLUMN IF NOT EXISTS "predefined" smallint NOT NULL DEFAULT 0;
UPDATE "functional role" SET "predefined" = 1 WHERE "pk functional role id" = 1;
-- The predefined role of the regulators who validate the changes held for validation.
INSERT INTO "functional role" ("functional role name", "fk functional role validation type id", "fk functional role type id", "predefined")
VALUES ('Regulator', 2, 2, 1) ON CONFLICT DO NOTHING;

-- A restriction on category, subcategory and mask; 0 stands for all of them.
CREATE TABLE IF NOT EXISTS "functional role restriction" (
    "fk functional role id" int NOT NULL REFERENCES "functional role" ON DELETE CASCADE,
    "fk category id" int NOT NULL, "fk subcategory id" int NOT NULL, "fk mask id" int NOT NULL,
    "view access" boolean NOT NULL, "add access" boolean NOT NULL, "edit access" boolean NOT NULL, "delete access" boolean NOT NULL,
    PRIMARY KEY ("fk functional role id", "fk category id", "fk subcategory id", "fk mask id"));
-- The restrictions on a subcategory or a mask go with it, as a key's ON DELETE CASCADE would take them
-- (a key cannot be declared: 0 stands for all).
CREATE OR REPLACE FUNCTION remove_restrictions() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    IF TG_TABLE_NAME = 'subcategory' THEN
        DELETE FROM "functional role restriction" WHERE "fk subcategory id" = OLD."pk subcategory id";
    ELSE
        DELETE FROM "functional role restriction" WHERE "fk mask id" = OLD."pk mask id";
    END IF;
    RETURN OLD;
END $$;
CREATE OR REPLACE TRIGGER "remove restrictions" AFTER DELETE ON "subcategory" FOR EACH ROW EXECUTE FUNCTION remove_restrictions();
CREATE OR REPLACE TRIGGER "remove restrictions" AFTER DELETE ON "mask" FOR EACH ROW EXECUTE FUNCTION remove_restrictions();
-- The administrator and the regulators may open every mask.
INSERT INTO "functional role restriction" SELECT "pk functional role id", 0, 0, 0, true, true, true, true
FROM "functional role" WHERE "functional role name" IN ('Administrator', 'Regulator') ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS "user type functional role" (
    "fk functional role id" int NOT NULL REFERENCES "functional role" ON DELETE CASCADE,
    "fk user type id" int NOT NULL REFERENCES "user type", PRIMARY KEY ("fk functional role id", "fk user type id"));
INSERT INTO "user type functional role" SELECT "pk functional role id", "fk functional role type id"
FROM "functional role" WHERE "functional role name" IN ('Administrator', 'Regulator') ON CONFLICT DO NOTHING;

DROP VIEW IF EXISTS "functional role data" CASCADE;
CREATE VIEW "functional role data" AS
SELECT r.*, v."validation type name", t."functional role type name"
FROM "functional role" r
JOIN "functional role validation type" v ON v."pk functional role validation type id" = r."fk functional role validation type id"
JOIN "functional role type" t ON t."pk functional role type id" = r."fk functional role type id";

-- Data roles.
CREATE OR REPLACE FUNCTION usp_getdataroles() RETURNS SETOF "data role" LANGUAGE sql AS $$ SELECT * FROM "data role" ORDER BY "data role name" $$;
CREATE OR REPLACE FUNCTION usp_adddatarole(datarolename text) RETURNS void LANGUAGE sql AS
$$ INSERT INTO "data role" ("data role name") VALUES (datarolename) $$;
CREATE OR REPLACE FUNCTION usp_updatedatarole(dataroleid int, datarolename text) RETURNS void LANGUAGE sql AS
$$ UPDATE "data role" SET "data role name" = datarolename WHERE "pk data role id" = dataroleid $$;
CREATE OR REPLACE FUNCTION usp_deletedatarole(dataroleid int) RETURNS void LANGUAGE sql AS
$$ DELETE FROM "data role" WHERE "pk data role id" = dataroleid $$;

-- A NULL region or district is no restriction at that level; facility 0 is all facilities.
CREATE OR REPLACE FUNCTION usp_getdatarolerestrictionsbydataroleid(dataroleid int)
RETURNS TABLE ("pk region id" int, "region name" text, "pk district id" int, "district name" text, "pk facility id" int,
    "facility name" text) LANGUAGE sql AS
$$ SELECT g."pk region id", g."region name", d."pk district id", d."district name", r."fk facility id",
        coalesce(f."facility name", 'All Facilities')
    FROM "data role restriction" r LEFT JOIN "region" g ON g."pk region id" = r."fk region id"
    LEFT JOIN "district" d ON d."pk district id" = r."fk district id" LEFT JOIN "facility" f ON f."pk facility id" = r."fk facility id"
    WHERE r."fk data role id" = dataroleid $$;
CREATE OR REPLACE FUNCTION usp_adddatarolerestriction(dataroleid int, regionid int, districtid int, facilityid int) RETURNS void LANGUAGE sql AS
$$ INSERT INTO "data role restriction" VALUES (dataroleid, regionid, districtid, facilityid) $$;
CREATE OR REPLACE FUNCTION usp_deletedatarolerestriction(dataroleid int, regionid int, districtid int, facilityid int) RETURNS void LANGUAGE sql AS
$$ DELETE FROM "data role restriction" WHERE "fk data role id" = dataroleid AND "fk region id" IS NOT DISTINCT FROM regionid
    AND "fk district id" IS NOT DISTINCT FROM districtid AND "fk facility id" = facilityid $$;

-- Functional roles: the predefined ones, or all.
CREATE OR REPLACE FUNCTION usp_getfunctionalroles(predefined int) RETURNS SETOF "functional role data" LANGUAGE sql AS
$$ SELECT * FROM "functional role data" r WHERE usp_getfunctionalroles.predefined = 0 OR r."predefined" = 1
    ORDER BY r."functional role name" $$;
CREATE OR REPLACE FUNCTION usp_addfunctionalrole(functionalrolename text, validationtypeid int, functionalroletypeid int)
RETURNS void LANGUAGE sql AS
$$ INSERT INTO "functional role" ("functional role name", "fk functional role validation type id", "fk functional role type id")
    VALUES (functionalrolename, validationtypeid, functionalroletypeid) $$;
CREATE OR REPLACE FUNCTION usp_updatefunctionalrole(functionalroleid int, functionalrolename text, validationtypeid int)
RETURNS void LANGUAGE sql AS
$$ UPDATE "functional role" SET "functional role name" = functionalrolename, "fk functional role validation type id" = validationtypeid
    WHERE "pk functional role id" = functionalroleid $$;
CREATE OR REPLACE FUNCTION usp_deletefunctionalrole(functionalroleid int) RETURNS void LANGUAGE sql AS
$$ DELETE FROM "functional role" WHERE "pk functional role id" = functionalroleid $$;

CREATE OR REPLACE FUNCTION usp_getfunctionalrolerestrictionsbyfunctionalroleid(functionalroleid int)
RETURNS TABLE ("view access" boolean, "add access" boolean, "edit access" boolean, "delete access" boolean,
    "pk category id" int, "category name" text, "pk subcategory id" int, "subcategory name" text, "custom subcategory" smallint,
    "order" int, "image index" int, "pk mask id" int, "mask name" text, "reference" text, "pk dynamic mask id" int) LANGUAGE sql AS
$$ SELECT r."view access", r."add access", r."edit access", r."delete access",
        r."fk category id", coalesce(c."category name", 'All Main menus'),
        r."fk subcategory id", coalesce(s."subcategory name", 'All Submenus'), coalesce(s."custom subcategory", 0::smallint),
        coalesce(s."order", 0), coalesce(s."image index", 0), r."fk mask id", coalesce(m."mask name", 'All Menu items'), m."reference", m."pk dynamic mask id"
    FROM "functional role restriction" r LEFT JOIN "category" c ON c."pk category id" = r."fk category id"
    LEFT JOIN "subcategory" s ON s."pk subcategory id" = r."fk subcategory id" LEFT JOIN "mask data" m ON m."pk mask id" = r."fk mask id"
    WHERE r."fk functional role id" = functionalroleid $$;
CREATE OR REPLACE FUNCTION usp_addfunctionalrolerestriction(functionalroleid int, viewaccess int, addaccess int,
    editaccess int, deleteaccess int, categoryid int, subcategoryid int, maskid int) RETURNS void LANGUAGE sql AS
$$ INSERT INTO "functional role restriction" VALUES (functionalroleid, categoryid, subcategoryid, maskid,
    viewaccess <> 0, addaccess <> 0, editaccess <> 0, deleteaccess <> 0) $$;
CREATE OR REPLACE FUNCTION usp_deletefunctionalrolerestriction(functionalroleid int, categoryid int, subcategoryid int, maskid int)
RETURNS void LANGUAGE sql AS
$$ DELETE FROM "functional role restriction" WHERE "fk functional role id" = functionalroleid AND "fk category id" = categoryid
    AND "fk subcategory id" = subcategoryid AND "fk mask id" = maskid $$;

-- The user types that may hold a functional role.
CREATE OR REPLACE FUNCTION usp_getusertypesbyfunctionalroleid(functionalroleid int) RETURNS SETOF "user type" LANGUAGE sql AS
$$ SELECT t.* FROM "user type" t JOIN "user type functional role" u ON u."fk user type id" = t."pk user type id"
    WHERE u."fk functional role id" = functionalroleid ORDER BY t."pk user type id" $$;
CREATE OR REPLACE FUNCTION usp_getfunctionalrolesbyusertypeid(usertypeid int) RETURNS SETOF "functional role data" LANGUAGE sql AS
$$ SELECT r.* FROM "functional role data" r JOIN "user type functional role" u ON u."fk functional role id" = r."pk functional role id"
    WHERE u."fk user type id" = usertypeid ORDER BY r."functional role name" $$;
CREATE OR REPLACE FUNCTION usp_addusertypefunctionalrole(functionalroleid int, usertypeid int) RETURNS void LANGUAGE sql AS
$$ INSERT INTO "user type functional role" VALUES (functionalroleid, usertypeid) $$;
CREATE OR REPLACE FUNCTION usp_deleteusertypefunctionalrole(functionalroleid int, usertypeid int) RETURNS void LANGUAGE sql AS
$$ DELETE FROM "user type functional role" WHERE "fk functional role id" = functionalroleid AND "fk user type id" = usertypeid $$;
-- Success is 0 while a user of that type holds the role.
CREATE OR REPLACE FUNCTION usp_validatedeleteusertypefunctionalrole(functionalroleid int, usertypeid int)
RETURNS TABLE (success int) LANGUAGE sql AS
$$ SELECT CASE WHEN EXISTS (SELECT 1 FROM "user" WHERE "fk functional role id" = functionalroleid AND "fk user type id" = usertypeid)
    THEN 0 ELSE 1 END $$;
