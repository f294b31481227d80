-- STAND-IN for the SQL Server catalog of the SOLLAVIA database, over pg_catalog: schema dbo,
-- sys.objects, sys.parameters, sys.types, sysobjects, OBJECT_ID and sp_helptext.
SET client_min_messages = warning;
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE SCHEMA IF NOT EXISTS sys;
-- SQL Server compares names without regard to case: the catalog's names are citext.
CREATE EXTENSION IF NOT EXISTS citext SCHEMA public;
DROP VIEW IF EXISTS sys.objects, sys.parameters, sys.types CASCADE;
DROP FUNCTION IF EXISTS dbo.bare_object_name(text) CASCADE;
-- The procedures are made anew by the files that follow, so that a changed signature leaves no twin.
DO $$ DECLARE f regprocedure; BEGIN
    FOR f IN SELECT oid FROM pg_proc WHERE pronamespace = 'dbo'::regnamespace AND (proname LIKE 'usp\_%' OR proname LIKE 'asp\_%') LOOP
        EXECUTE 'DROP FUNCTION ' || f || ' CASCADE';
    END LOOP;
END $$;

-- Functions of dbo (procedures P, table-valued TF, scalar FN), its tables (U) and views (V). A function
-- made from T-SQL keeps that text as its comment.
CREATE OR REPLACE VIEW sys.objects AS
SELECT p.proname::citext AS name, p.oid::int AS object_id,
    CASE WHEN obj_description(p.oid, 'pg_proc') ~* '^\s*(/\*.*?\*/)?\s*CREATE\s+Procedure' THEN 'P' WHEN p.proretset THEN 'TF' ELSE 'FN' END AS type
FROM pg_proc p WHERE p.pronamespace = 'dbo'::regnamespace
UNION ALL
SELECT c.relname::citext, c.oid::int, CASE c.relkind WHEN 'v' THEN 'V' ELSE 'U' END
FROM pg_class c WHERE c.relnamespace = 'dbo'::regnamespace AND c.relkind IN ('r', 'v');

CREATE OR REPLACE VIEW dbo.sysobjects AS SELECT name, object_id AS id, type, type AS xtype FROM sys.objects;

-- The input parameters of the dbo functions, named with their leading @ and numbered from 1.
CREATE OR REPLACE VIEW sys.parameters AS
SELECT p.oid::int AS object_id, ('@' || a.name)::text AS name, a.n::int AS parameter_id, a.type::int AS user_type_id
FROM pg_proc p
CROSS JOIN LATERAL (
    SELECT t.name, t.type, row_number() OVER (ORDER BY t.ord) AS n
    FROM unnest(p.proargnames, coalesce(p.proallargtypes, p.proargtypes::oid[]), p.proargmodes)
        WITH ORDINALITY AS t(name, type, mode, ord)
    WHERE t.mode IS NULL OR t.mode IN ('i', 'b')) a
WHERE p.pronamespace = 'dbo'::regnamespace;

-- The PostgreSQL types under the SQL Server names that the code compares with.
CREATE OR REPLACE VIEW sys.types AS
SELECT t.oid::int AS user_type_id,
    CASE t.typname WHEN 'int4' THEN 'int' WHEN 'text' THEN 'nvarchar' WHEN 'varchar' THEN 'nvarchar'
        WHEN 'timestamp' THEN 'datetime' WHEN 'float8' THEN 'float' WHEN 'int2' THEN 'tinyint'
        WHEN 'bool' THEN 'bit' WHEN 'numeric' THEN 'decimal' ELSE t.typname::text END::citext AS name
FROM pg_type t;

-- A name as T-SQL writes it ([dbo].[x], dbo.x or x) without schema and brackets.
CREATE OR REPLACE FUNCTION dbo.bare_object_name(objname text) RETURNS citext LANGUAGE sql IMMUTABLE AS
$$ SELECT regexp_replace(regexp_replace(objname, '^\[?dbo\]?\.', ''), '[][]', '', 'g')::citext $$;

CREATE OR REPLACE FUNCTION dbo.object_id(objname text) RETURNS int LANGUAGE sql STABLE AS
$$ SELECT object_id FROM sys.objects WHERE name = dbo.bare_object_name(objname) LIMIT 1 $$;

-- The definition of a function as rows of text ending in CR LF: the T-SQL it was made from, or else
-- in the shape of T-SQL: CREATE FUNCTION [name](arguments) / RETURNS type / AS / body.
CREATE OR REPLACE FUNCTION dbo.sp_helptext(objname text) RETURNS TABLE ("Text" text) LANGUAGE sql STABLE AS
$$ SELECT line || E'\r\n' FROM regexp_split_to_table((
    SELECT coalesce(obj_description(p.oid, 'pg_proc'), 'CREATE FUNCTION [' || p.proname || '](' || pg_get_function_arguments(p.oid)
        || E')\nRETURNS ' || pg_get_function_result(p.oid) || E'\nAS\n' || p.prosrc)
    FROM pg_proc p
    WHERE p.pronamespace = 'dbo'::regnamespace AND p.proname::citext = dbo.bare_object_name(objname) LIMIT 1), E'\r?\n') AS line $$;
