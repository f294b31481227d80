-- STAND-IN for the SOLLAVIA database: supported languages (keyed by LCID), the texts of each context
-- and their translations, and the help texts of the menu in each language. A language is named
-- in translations by its English name.
SET client_min_messages = warning;
SET search_path = dbo, public;

CREATE TABLE IF NOT EXISTS "supported language" (
    "pk supported language id" int PRIMARY KEY, "supported language name" text NOT NULL,
    "supported language english name" text NOT NULL UNIQUE, "right to left" boolean NOT NULL DEFAULT false);
INSERT INTO "supported language" VALUES (2057, 'English (United Kingdom)', 'English (United Kingdom)', false) ON CONFLICT DO NOTHING;

-- A text of a context in its source language, and its translations.
CREATE TABLE IF NOT EXISTS "translation" (
    "pk translation id" serial PRIMARY KEY, "fk context id" int NOT NULL REFERENCES "context" ON DELETE CASCADE,
    "source language" text NOT NULL, "source text" text NOT NULL, UNIQUE ("fk context id", "source language", "source text"));
CREATE TABLE IF NOT EXISTS "translated text" (
    "fk translation id" int NOT NULL REFERENCES "translation" ON DELETE CASCADE, "target language" text NOT NULL,
    "translated text" text, PRIMARY KEY ("fk translation id", "target language"));

CREATE TABLE IF NOT EXISTS "help" (
    "fk supported language id" int NOT NULL REFERENCES "supported language" ON DELETE CASCADE, "fk category id" int NOT NULL,
    "fk subcategory id" int NOT NULL, "fk mask id" int NOT NULL, "fk dynamic mask id" int, "help text" text);

-- The English name of a language given by its English or its own name.
CREATE OR REPLACE FUNCTION language_english_name(language text) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT coalesce((SELECT "supported language english name" FROM "supported language"
    WHERE language IN ("supported language english name", "supported language name") LIMIT 1), language) $$;

-- The translation of a text of a context. A text met for the first time is kept under its context,
-- so that it is listed for translation; no row comes back while it has no translation.
CREATE OR REPLACE FUNCTION usp_gettranslation(context text, texttotranslate text, sourcelanguage text, targetlanguage text)
RETURNS TABLE ("TranslatedText" text) LANGUAGE plpgsql AS $$
DECLARE contextid int; translationid int;
BEGIN
    INSERT INTO "context" ("context name") VALUES (usp_gettranslation.context) ON CONFLICT DO NOTHING;
    contextid := (SELECT "pk context id" FROM "context" WHERE "context name" = usp_gettranslation.context);
    INSERT INTO "translation" ("fk context id", "source language", "source text")
    VALUES (contextid, language_english_name(sourcelanguage), texttotranslate) ON CONFLICT DO NOTHING;
    RETURN QUERY SELECT t."translated text" FROM "translation" s JOIN "translated text" t ON t."fk translation id" = s."pk translation id"
        WHERE s."fk context id" = contextid AND s."source language" = language_english_name(sourcelanguage)
            AND s."source text" = texttotranslate AND t."target language" = language_english_name(targetlanguage)
            AND coalesce(t."translated text", '') <> '';
END $$;

CREATE OR REPLACE FUNCTION usp_getsupportedlanguages() RETURNS SETOF "supported language" LANGUAGE sql AS
$$ SELECT * FROM "supported language" ORDER BY "supported language english name" $$;
CREATE OR REPLACE FUNCTION usp_addsupportedlanguage(supportedlanguageid int, supportedlanguagename text, supportedlanguageenglishname text)
RETURNS void LANGUAGE sql AS
$$ INSERT INTO "supported language" VALUES (supportedlanguageid, supportedlanguagename, supportedlanguageenglishname) $$;
CREATE OR REPLACE FUNCTION usp_updatesupportedlanguage(supportedlanguageid int, righttoleft int) RETURNS void LANGUAGE sql AS
$$ UPDATE "supported language" SET "right to left" = righttoleft <> 0 WHERE "pk supported language id" = supportedlanguageid $$;
CREATE OR REPLACE FUNCTION usp_deletesupportedlanguage(supportedlanguageid int) RETURNS void LANGUAGE plpgsql AS $$
DECLARE english text := (SELECT "supported language english name" FROM "supported language" WHERE "pk supported language id" = supportedlanguageid);
BEGIN
    DELETE FROM "translated text" WHERE "target language" = english;
    DELETE FROM "supported language" WHERE "pk supported language id" = supportedlanguageid;
END $$;

CREATE OR REPLACE FUNCTION usp_getcontexts() RETURNS SETOF "context" LANGUAGE sql AS $$ SELECT * FROM "context" ORDER BY "context name" $$;

-- The texts in a source language (of one context, or all) with their translation into the target
-- language, the untranslated ones only when asked, sorted by a column of the result.
CREATE OR REPLACE FUNCTION usp_gettranslations(sourcelanguage text, targetlanguage text, contextid int DEFAULT NULL,
    untranslated int DEFAULT 0, sortcolumn text DEFAULT NULL, sortdirection text DEFAULT NULL)
RETURNS TABLE ("pk translation id" int, "pk context id" int, "context name" text, "context visible name" text,
    "SourceText" text, "TargetText" text) LANGUAGE sql AS $$
SELECT * FROM (
    SELECT s."pk translation id", c."pk context id", c."context name", c."context visible name", s."source text", t."translated text"
    FROM "translation" s JOIN "context" c ON c."pk context id" = s."fk context id"
    LEFT JOIN "translated text" t ON t."fk translation id" = s."pk translation id" AND t."target language" = language_english_name(targetlanguage)
    WHERE s."source language" = language_english_name(sourcelanguage) AND (contextid IS NULL OR s."fk context id" = contextid)
        AND (untranslated = 0 OR coalesce(t."translated text", '') = '')) r
ORDER BY CASE WHEN upper(coalesce(sortdirection, '')) <> 'DESC' THEN
        CASE lower(coalesce(sortcolumn, '')) WHEN 'targettext' THEN r."translated text" WHEN 'contextname' THEN r."context name"
            ELSE r."source text" END END,
    CASE WHEN upper(coalesce(sortdirection, '')) = 'DESC' THEN
        CASE lower(coalesce(sortcolumn, '')) WHEN 'targettext' THEN r."translated text" WHEN 'contextname' THEN r."context name"
            ELSE r."source text" END END DESC,
    r."pk translation id" $$;

CREATE OR REPLACE FUNCTION usp_updatetranslation(translationid int, targetlanguage text, translatedtext text) RETURNS void LANGUAGE sql AS
$$ INSERT INTO "translated text" VALUES (translationid, language_english_name(targetlanguage), translatedtext)
    ON CONFLICT ("fk translation id", "target language") DO UPDATE SET "translated text" = excluded."translated text" $$;

-- The help text of a category, subcategory, mask and dynamic mask (NULL: the mask itself) in a
-- language; empty when there is none.
CREATE OR REPLACE FUNCTION usp_gethelp(supportedlanguageid int, categoryid int, subcategoryid int, maskid int, dynamicmaskid int DEFAULT NULL)
RETURNS TABLE ("help text" text) LANGUAGE sql AS
$$ SELECT coalesce((SELECT "help text" FROM "help" WHERE "fk supported language id" = supportedlanguageid AND "fk category id" = categoryid
    AND "fk subcategory id" = subcategoryid AND "fk mask id" = maskid AND "fk dynamic mask id" IS NOT DISTINCT FROM dynamicmaskid), '') $$;
CREATE OR REPLACE FUNCTION usp_updatehelp(supportedlanguageid int, categoryid int, subcategoryid int, maskid int, helptext text,
    dynamicmaskid int DEFAULT NULL) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    UPDATE "help" SET "help text" = helptext WHERE "fk supported language id" = supportedlanguageid AND "fk category id" = categoryid
        AND "fk subcategory id" = subcategoryid AND "fk mask id" = maskid AND "fk dynamic mask id" IS NOT DISTINCT FROM dynamicmaskid;
    IF NOT FOUND THEN
        INSERT INTO "help" VALUES (supportedlanguageid, categoryid, subcategoryid, maskid, dynamicmaskid, helptext);
    END IF;
END $$;
