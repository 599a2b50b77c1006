-- Stand-in for the Oracle server's built-ins, as PostgreSQL objects (loaded by stubs/with-db before db/schema.sql).
-- Replaces DUAL, INSTR, NVL, SYSDATE, one-argument TO_CHAR/TO_NUMBER, TO_DATE (keeping the time),
-- WM_CONCAT (also WMSYS.WM_CONCAT), '||' treating NULL as '', and Oracle's implicit text → integer assignment.
-- Everything lives in schema oracompat, searched before pg_catalog; tables belong in public (create them as public.x).

CREATE SCHEMA IF NOT EXISTS oracompat;
CREATE SCHEMA IF NOT EXISTS wmsys;

DO $$
BEGIN
    EXECUTE format('ALTER DATABASE %I SET search_path = oracompat, pg_catalog, public', current_database());
END
$$;
SET search_path = oracompat, pg_catalog, public;

-- DUAL: one row
CREATE VIEW oracompat.dual AS SELECT 'X'::varchar(1) AS dummy;

-- SYSDATE: local time, whole seconds, fixed within one statement (the client rewrites SYSDATE to this)
CREATE FUNCTION oracompat.sysdate() RETURNS timestamp
    LANGUAGE sql STABLE
    AS $$ SELECT pg_catalog.date_trunc('second', pg_catalog.statement_timestamp())::timestamp $$;

-- INSTR(s, sub): 1-based position, 0 when absent
CREATE FUNCTION oracompat.instr(text, text) RETURNS integer
    LANGUAGE sql IMMUTABLE
    AS $$ SELECT pg_catalog.strpos($1, $2) $$;

-- NVL(a, b)
CREATE FUNCTION oracompat.nvl(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE
    AS $$ SELECT COALESCE($1, $2) $$;

-- TO_CHAR with one argument
CREATE FUNCTION oracompat.to_char(text) RETURNS text
    LANGUAGE sql IMMUTABLE
    AS $$ SELECT $1 $$;
CREATE FUNCTION oracompat.to_char(smallint) RETURNS text
    LANGUAGE sql IMMUTABLE
    AS $$ SELECT $1::text $$;
CREATE FUNCTION oracompat.to_char(integer) RETURNS text
    LANGUAGE sql IMMUTABLE
    AS $$ SELECT $1::text $$;
CREATE FUNCTION oracompat.to_char(bigint) RETURNS text
    LANGUAGE sql IMMUTABLE
    AS $$ SELECT $1::text $$;
CREATE FUNCTION oracompat.to_char(numeric) RETURNS text
    LANGUAGE sql IMMUTABLE
    AS $$ SELECT pg_catalog.trim_scale($1)::text $$;
CREATE FUNCTION oracompat.to_char(timestamp) RETURNS text
    LANGUAGE sql IMMUTABLE
    AS $$ SELECT pg_catalog.to_char($1, 'YYYY-MM-DD HH24:MI:SS') $$;

-- TO_NUMBER with one argument
CREATE FUNCTION oracompat.to_number(text) RETURNS numeric
    LANGUAGE sql IMMUTABLE
    AS $$ SELECT $1::numeric $$;
CREATE FUNCTION oracompat.to_number(numeric) RETURNS numeric
    LANGUAGE sql IMMUTABLE
    AS $$ SELECT $1 $$;

-- TO_DATE(s, fmt): Oracle DATE keeps the time of day (PostgreSQL's to_date drops it)
CREATE FUNCTION oracompat.to_date(text, text) RETURNS timestamp
    LANGUAGE sql STABLE
    AS $$ SELECT pg_catalog.to_timestamp($1, $2)::timestamp $$;

-- WM_CONCAT(x): comma-separated list, NULLs skipped
CREATE FUNCTION oracompat.wm_concat_step(text, text) RETURNS text
    LANGUAGE sql IMMUTABLE
    AS $$ SELECT CASE WHEN $2 IS NULL THEN $1 WHEN $1 IS NULL THEN $2
                      ELSE $1 OPERATOR(pg_catalog.||) ',' OPERATOR(pg_catalog.||) $2 END $$;
CREATE AGGREGATE oracompat.wm_concat(text) (SFUNC = oracompat.wm_concat_step, STYPE = text);
CREATE AGGREGATE wmsys.wm_concat(text) (SFUNC = oracompat.wm_concat_step, STYPE = text);

-- a || b: NULL counts as '' (NULL only when both are NULL)
CREATE FUNCTION oracompat.concat_null_empty(text, text) RETURNS text
    LANGUAGE sql IMMUTABLE
    AS $$ SELECT CASE WHEN $1 IS NULL AND $2 IS NULL THEN NULL
                      ELSE COALESCE($1, '') OPERATOR(pg_catalog.||) COALESCE($2, '') END $$;
CREATE OPERATOR oracompat.|| (LEFTARG = text, RIGHTARG = text, FUNCTION = oracompat.concat_null_empty);

-- Oracle converts text to a number on assignment (a Varchar2 bind into a NUMBER column)
CREATE CAST (varchar AS integer) WITH INOUT AS ASSIGNMENT;
CREATE CAST (text AS integer) WITH INOUT AS ASSIGNMENT;
