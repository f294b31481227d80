-- STAND-IN for the SOLLAVIA database: the custom queries and their parameters as TableManagement
-- edits them (the tables are those of 02_queries.sql).
SET client_min_messages = warning;
SET search_path = dbo, public;

DROP VIEW IF EXISTS "query data", "query parameter data" CASCADE;
CREATE VIEW "query data" AS
SELECT q."pk query id", q."query name", q."query text", q."compiled", t."query type name", q."fk query type id"
FROM "query" q JOIN "query type" t ON t."pk query type id" = q."fk query type id";
CREATE VIEW "query parameter data" AS
SELECT p."pk query parameter id", p."fk query id", p."query parameter name", t."query parameter type name", p."fk table id",
    p."fk related query id", p."order", p."visible name"
FROM "query parameter" p JOIN "query parameter type" t ON t."pk query parameter type id" = p."fk query parameter type id";

CREATE OR REPLACE FUNCTION usp_getquerytypes() RETURNS SETOF "query type" LANGUAGE sql AS $$ SELECT * FROM "query type" ORDER BY 1 $$;
CREATE OR REPLACE FUNCTION usp_getqueryparametertypes() RETURNS SETOF "query parameter type" LANGUAGE sql AS
$$ SELECT * FROM "query parameter type" ORDER BY 1 $$;

CREATE OR REPLACE FUNCTION usp_getqueries(querytypeid int DEFAULT NULL) RETURNS SETOF "query data" LANGUAGE sql AS
$$ SELECT * FROM "query data" WHERE querytypeid IS NULL OR "fk query type id" = querytypeid ORDER BY "query name" $$;
CREATE OR REPLACE FUNCTION usp_getquerybyqueryid(queryid int) RETURNS SETOF "query data" LANGUAGE sql AS
$$ SELECT * FROM "query data" WHERE "pk query id" = queryid $$;
CREATE OR REPLACE FUNCTION usp_getquerybyqueryname(queryname text) RETURNS SETOF "query data" LANGUAGE sql AS
$$ SELECT * FROM "query data" WHERE "query name" = queryname $$;

-- The objects that name a query: dynamic masks, fields, mask filters, consistency checks and the
-- parameters of other queries.
CREATE OR REPLACE FUNCTION usp_getqueryassignedobjects(queryid int) RETURNS TABLE ("assigned object name" text) LANGUAGE sql AS $$
WITH q AS (SELECT "query name" AS name FROM "query" WHERE "pk query id" = queryid)
SELECT 'Dynamic mask ' || coalesce(d."dynamic mask name", d."pk dynamic mask id"::text) FROM "dynamic mask" d, q
    WHERE split_part(d."query name", '(', 1) = q.name
UNION ALL SELECT 'Field ' || f."field name" FROM "sollavia field" f, q WHERE split_part(f."query name", '(', 1) = q.name
UNION ALL SELECT 'Filter ' || f."dynamic mask filter name" FROM "dynamic mask filter" f, q WHERE split_part(f."query name", '(', 1) = q.name
UNION ALL SELECT 'Consistency check ' || c."pk consistency check id" FROM "consistency check" c, q WHERE split_part(c."query name", '(', 1) = q.name
UNION ALL SELECT 'Query ' || o."query name" FROM "query parameter" p JOIN "query" o ON o."pk query id" = p."fk query id"
    WHERE p."fk related query id" = queryid $$;

-- Makes the parameters of a query those that the XML names (the code sends it as a quoted SQL
-- literal): names not yet there are added with the type and order given, names not there any
-- more are removed, the others are kept as they are.
CREATE OR REPLACE FUNCTION set_query_parameters(queryid int, parametersxml text) RETURNS void LANGUAGE plpgsql AS $$
DECLARE doc xml := trim(both '''' from parametersxml)::xml;
BEGIN
    DELETE FROM "query parameter" WHERE "fk query id" = queryid AND "query parameter name" NOT IN (
        SELECT x.name FROM XMLTABLE('/Parameters/Parameter' PASSING doc COLUMNS name text PATH '@Name') x);
    INSERT INTO "query parameter" ("fk query id", "query parameter name", "fk query parameter type id", "order", "visible name")
    SELECT queryid, x.name, x.typeid, x.ord, nullif(x.visiblename, '')
    FROM XMLTABLE('/Parameters/Parameter' PASSING doc COLUMNS name text PATH '@Name', typeid int PATH '@TypeID',
        ord int PATH '@Order', visiblename text PATH '@VisibleName') x
    WHERE NOT EXISTS (SELECT 1 FROM "query parameter" p WHERE p."fk query id" = queryid AND p."query parameter name" = x.name);
END $$;

CREATE OR REPLACE FUNCTION usp_addquery(queryname text, querytext text, querytypeid int, queryparametersxml text)
RETURNS TABLE (queryid int) LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO "query" ("query name", "query text", "fk query type id") VALUES (queryname, querytext, querytypeid)
    RETURNING "pk query id" INTO queryid;
    PERFORM set_query_parameters(queryid, queryparametersxml);
    RETURN NEXT;
END $$;
-- A changed text is not compiled any more.
CREATE OR REPLACE FUNCTION usp_updatequery(queryid int, queryname text, querytext text, querytypeid int, queryparametersxml text)
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    UPDATE "query" SET "query name" = queryname, "fk query type id" = querytypeid,
        "compiled" = CASE WHEN "query text" IS DISTINCT FROM querytext THEN 0 ELSE "compiled" END, "query text" = querytext
    WHERE "pk query id" = queryid;
    PERFORM set_query_parameters(queryid, queryparametersxml);
END $$;
CREATE OR REPLACE FUNCTION usp_deletequery(queryid int) RETURNS void LANGUAGE sql AS $$ DELETE FROM "query" WHERE "pk query id" = queryid $$;
CREATE OR REPLACE FUNCTION usp_updatequery_compiled(queryid int, compiled int) RETURNS void LANGUAGE sql AS
$$ UPDATE "query" SET "compiled" = usp_updatequery_compiled.compiled WHERE "pk query id" = queryid $$;

CREATE OR REPLACE FUNCTION usp_getqueryparametersbyqueryid(queryid int) RETURNS SETOF "query parameter data" LANGUAGE sql AS
$$ SELECT * FROM "query parameter data" WHERE "fk query id" = queryid ORDER BY "order", "pk query parameter id" $$;
CREATE OR REPLACE FUNCTION usp_addqueryparameter(queryid int, queryparametername text, queryparametertypeid int, tableid int,
    relatedqueryid int, "order" int, visiblename text) RETURNS TABLE (queryparameterid int) LANGUAGE sql AS
$$ INSERT INTO "query parameter" ("fk query id", "query parameter name", "fk query parameter type id", "fk table id",
        "fk related query id", "order", "visible name")
    VALUES (queryid, queryparametername, queryparametertypeid, tableid, relatedqueryid, usp_addqueryparameter."order", visiblename)
    RETURNING "pk query parameter id" $$;
CREATE OR REPLACE FUNCTION usp_updatequeryparameter(queryparameterid int, queryparametername text, queryparametertypeid int,
    tableid int, relatedqueryid int, "order" int, visiblename text) RETURNS void LANGUAGE sql AS
$$ UPDATE "query parameter" SET "query parameter name" = queryparametername, "fk query parameter type id" = queryparametertypeid,
        "fk table id" = tableid, "fk related query id" = relatedqueryid, "order" = usp_updatequeryparameter."order",
        "visible name" = visiblename
    WHERE "pk query parameter id" = queryparameterid $$;
CREATE OR REPLACE FUNCTION usp_updatequeryparameter_order(queryparameterid int, "order" int) RETURNS void LANGUAGE sql AS
$$ UPDATE "query parameter" SET "order" = usp_updatequeryparameter_order."order" WHERE "pk query parameter id" = queryparameterid $$;
CREATE OR REPLACE FUNCTION usp_deletequeryparameter(queryparameterid int) RETURNS void LANGUAGE sql AS
$$ DELETE FROM "query parameter" WHERE "pk query parameter id" = queryparameterid $$;
