-- STAND-IN for the SOLLAVIA database: the messages of the validation workflow. A change held for
-- validation is a message about a row of the table's validation twin; account requests (03_users.sql)
-- are messages about the user table, table 0.
SET client_min_messages = warning;
SET search_path = dbo, public;

CREATE OR REPLACE VIEW "message data" AS
SELECT m.*, uf."complete name" AS "user-from name", ut."complete name" AS "user-to name",
    CASE WHEN m."fk table id" = 0 THEN 'User' ELSE t."table name" END AS "table name", mt."modification type name",
    vs."validation status name", ty."message type name"
FROM "message" m
JOIN "user" uf ON uf."pk user id" = m."fk user-from id"
LEFT JOIN "user" ut ON ut."pk user id" = m."fk user-to id"
LEFT JOIN "sollavia table" t ON t."pk table id" = m."fk table id"
JOIN "modification type" mt ON mt."pk modification type id" = m."fk modification type id"
JOIN "validation status" vs ON vs."pk validation status id" = m."fk validation status id"
JOIN "message type" ty ON ty."pk message type id" = m."fk message type id";

-- The messages to a user, of a type, in a status; a NULL argument does not restrict.
CREATE OR REPLACE FUNCTION usp_getmessagesbyusertoid(usertoid int, messagetypeid int, validationstatusid int)
RETURNS SETOF "message data" LANGUAGE sql AS
$$ SELECT * FROM "message data" WHERE (usertoid IS NULL OR "fk user-to id" = usertoid)
    AND (messagetypeid IS NULL OR "fk message type id" = messagetypeid)
    AND (validationstatusid IS NULL OR "fk validation status id" = validationstatusid)
    ORDER BY "pk message id" $$;

CREATE OR REPLACE FUNCTION usp_addmessage(userfromid int, usertoid int, tableid int, rowid int, comment text, modificationtypeid int,
    validationstatusid int, messagetypeid int) RETURNS TABLE (messageid int) LANGUAGE sql AS
$$ INSERT INTO "message" ("fk user-from id", "fk user-to id", "fk table id", "row id", "comment", "fk modification type id",
        "fk validation status id", "fk message type id")
    VALUES (userfromid, usertoid, tableid, rowid, comment, modificationtypeid, validationstatusid, messagetypeid)
    RETURNING "pk message id" $$;
CREATE OR REPLACE FUNCTION usp_updatemessage(messageid int, comment text, validationstatusid int) RETURNS void LANGUAGE sql AS
$$ UPDATE "message" SET "comment" = usp_updatemessage.comment, "fk validation status id" = validationstatusid WHERE "pk message id" = messageid $$;
CREATE OR REPLACE FUNCTION usp_updatemessagehistoryrowid(messageid int, historyrowid int) RETURNS void LANGUAGE sql AS
$$ UPDATE "message" SET "history row id" = historyrowid WHERE "pk message id" = messageid $$;
