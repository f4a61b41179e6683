-- Stand-in for SQL Server (see Program.cs): the SQL Server objects this project's SQL uses, made
-- in PostgreSQL at start. Every view answers for the current database (the first schema of the
-- session's search_path).
CREATE SCHEMA IF NOT EXISTS compat;
CREATE SCHEMA IF NOT EXISTS master;
CREATE TABLE IF NOT EXISTS compat.databases (name text PRIMARY KEY);
CREATE TABLE IF NOT EXISTS compat.modules (id serial PRIMARY KEY, db text NOT NULL, name text NOT NULL, type text NOT NULL, parent text, definition text NOT NULL);

CREATE OR REPLACE VIEW master.sysdatabases AS
    SELECT 'master'::varchar(128) AS name UNION ALL SELECT name::varchar(128) FROM compat.databases;

CREATE OR REPLACE FUNCTION compat.getdate() RETURNS timestamp LANGUAGE sql AS $$ SELECT localtimestamp(3)::timestamp $$;
CREATE OR REPLACE FUNCTION compat.suser_sname() RETURNS varchar LANGUAGE sql AS $$ SELECT current_setting('cdc.login', true)::varchar $$;
CREATE OR REPLACE FUNCTION compat.host_name() RETURNS varchar LANGUAGE sql AS $$ SELECT current_setting('cdc.host', true)::varchar $$;
CREATE OR REPLACE FUNCTION compat.app_name() RETURNS varchar LANGUAGE sql AS $$ SELECT current_setting('cdc.app', true)::varchar $$;
CREATE OR REPLACE FUNCTION compat.serverproperty(p text) RETURNS varchar LANGUAGE sql AS $$
    SELECT CASE lower(p) WHEN 'productversion' THEN '15.0.2000.5' WHEN 'productlevel' THEN 'RTM' WHEN 'edition' THEN 'Stand-in'
        ELSE 'localhost' END::varchar $$;
-- Every column counts as updated: 256 columns.
CREATE OR REPLACE FUNCTION compat.columns_updated() RETURNS bytea LANGUAGE sql AS $$ SELECT decode(repeat('ff', 32), 'hex') $$;
CREATE OR REPLACE FUNCTION compat.scope_identity() RETURNS bigint LANGUAGE plpgsql AS $$
BEGIN
    RETURN lastval();
EXCEPTION WHEN object_not_in_prerequisite_state THEN
    RETURN NULL;
END $$;

CREATE OR REPLACE FUNCTION compat.bytea_bigint(b bytea) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$
    SELECT ('x' || lpad(right(encode(b, 'hex'), 16), 16, '0'))::bit(64)::bigint $$;
DO $$ BEGIN
    CREATE CAST (bytea AS bigint) WITH FUNCTION compat.bytea_bigint(bytea);
EXCEPTION WHEN duplicate_object THEN NULL;
END $$;
DO $$ BEGIN
    CREATE OPERATOR compat.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
EXCEPTION WHEN duplicate_function THEN NULL;
END $$;

-- OBJECT_ID('name'), 'dbo.name', '[dbo].[name]' or 'db.dbo.name': tables and views, then
-- procedures, triggers and functions of the catalog.
CREATE OR REPLACE FUNCTION compat.object_id(n text) RETURNS integer LANGUAGE plpgsql STABLE AS $$
DECLARE
    parts text[] := string_to_array(replace(replace(n, '[', ''), ']', ''), '.');
    v_obj text := lower(parts[array_length(parts, 1)]);
    v_db text := CASE WHEN array_length(parts, 1) = 3 THEN lower(parts[1]) ELSE current_schema() END;
    result integer;
BEGIN
    SELECT c.oid::integer INTO result FROM pg_class c JOIN pg_namespace ns ON ns.oid = c.relnamespace
        WHERE ns.nspname = v_db AND c.relname = v_obj AND c.relkind IN ('r', 'v');
    IF result IS NULL THEN
        SELECT 1000000000 + m.id INTO result FROM compat.modules m WHERE lower(m.db) = v_db AND lower(m.name) = v_obj;
    END IF;
    RETURN result;
END $$;

CREATE OR REPLACE FUNCTION compat.columnproperty(id integer, col text, property text) RETURNS integer LANGUAGE sql STABLE AS $$
    SELECT attnum::integer FROM pg_attribute WHERE attrelid = id::oid AND attname = lower(col) AND NOT attisdropped
        AND lower(property) = 'columnid' $$;

CREATE OR REPLACE FUNCTION compat.tsql_type(t text) RETURNS varchar LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE t WHEN 'integer' THEN 'int' WHEN 'boolean' THEN 'bit' WHEN 'character varying' THEN 'nvarchar'
        WHEN 'text' THEN 'ntext' WHEN 'character' THEN 'nchar' WHEN 'timestamp without time zone' THEN 'datetime'
        WHEN 'numeric' THEN 'decimal' WHEN 'double precision' THEN 'float' WHEN 'uuid' THEN 'uniqueidentifier'
        WHEN 'bytea' THEN 'varbinary' ELSE t END::varchar $$;

-- Catches the rows a statement changes into the temporary tables inserted and deleted, which the
-- stand-in makes around a statement on a table that has a trigger.
CREATE OR REPLACE FUNCTION compat.capture_row() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    IF to_regclass('pg_temp.inserted') IS NULL THEN
        RETURN NULL;
    END IF;
    IF TG_OP <> 'DELETE' THEN
        EXECUTE 'INSERT INTO pg_temp.inserted SELECT ($1).*' USING NEW;
    END IF;
    IF TG_OP <> 'INSERT' THEN
        EXECUTE 'INSERT INTO pg_temp.deleted SELECT ($1).*' USING OLD;
    END IF;
    RETURN NULL;
END $$;

CREATE OR REPLACE VIEW compat.is_tables AS
    SELECT table_schema::varchar(128) AS table_catalog, 'dbo'::varchar(128) AS table_schema, table_name::varchar(128) AS table_name,
        (CASE table_type WHEN 'VIEW' THEN 'VIEW' ELSE 'BASE TABLE' END)::varchar(10) AS table_type
    FROM information_schema.tables WHERE table_schema = current_schema();

CREATE OR REPLACE VIEW compat.is_columns AS
    SELECT table_schema::varchar(128) AS table_catalog, 'dbo'::varchar(128) AS table_schema, table_name::varchar(128) AS table_name,
        column_name::varchar(128) AS column_name, ordinal_position::integer AS ordinal_position, column_default::varchar(4000) AS column_default,
        (CASE is_nullable WHEN 'YES' THEN 'YES' ELSE 'NO' END)::varchar(3) AS is_nullable, compat.tsql_type(data_type) AS data_type,
        (CASE WHEN data_type IN ('text', 'bytea') THEN -1 ELSE character_maximum_length END)::integer AS character_maximum_length,
        numeric_precision::integer AS numeric_precision, numeric_scale::integer AS numeric_scale
    FROM information_schema.columns WHERE table_schema = current_schema();

CREATE OR REPLACE VIEW compat.is_table_constraints AS
    SELECT constraint_name::varchar(128) AS constraint_name, 'dbo'::varchar(128) AS table_schema, table_name::varchar(128) AS table_name,
        constraint_type::varchar(11) AS constraint_type
    FROM information_schema.table_constraints WHERE table_schema = current_schema() AND constraint_type <> 'CHECK';

CREATE OR REPLACE VIEW compat.is_constraint_column_usage AS
    SELECT 'dbo'::varchar(128) AS table_schema, table_name::varchar(128) AS table_name, column_name::varchar(128) AS column_name,
        constraint_name::varchar(128) AS constraint_name
    FROM information_schema.key_column_usage WHERE table_schema = current_schema();

CREATE OR REPLACE VIEW compat.is_routines AS
    SELECT name::varchar(128) AS routine_name, (CASE type WHEN 'P' THEN 'PROCEDURE' ELSE 'FUNCTION' END)::varchar(20) AS routine_type
    FROM compat.modules WHERE db = (SELECT name FROM compat.databases WHERE lower(name) = current_schema()) AND type IN ('P', 'FN');

CREATE OR REPLACE VIEW compat.sys_schemas AS SELECT 1 AS schema_id, 'dbo'::varchar(128) AS name;

CREATE OR REPLACE VIEW compat.sys_objects AS
    SELECT c.relname::varchar(128) AS name, c.oid::integer AS object_id, 1 AS schema_id, 0 AS parent_object_id,
        (CASE c.relkind WHEN 'r' THEN 'U' ELSE 'V' END)::varchar(2) AS type
    FROM pg_class c JOIN pg_namespace ns ON ns.oid = c.relnamespace WHERE ns.nspname = current_schema() AND c.relkind IN ('r', 'v')
    UNION ALL
    SELECT m.name::varchar(128), 1000000000 + m.id, 1, coalesce(compat.object_id(m.parent), 0), m.type::varchar(2)
    FROM compat.modules m WHERE lower(m.db) = current_schema();

CREATE OR REPLACE VIEW compat.syscomments AS
    SELECT 1000000000 + m.id AS id, (g.i + 1)::smallint AS colid, substr(m.definition, g.i * 4000 + 1, 4000)::varchar(4000) AS text
    FROM compat.modules m, generate_series(0, (length(m.definition) - 1) / 4000) AS g(i) WHERE lower(m.db) = current_schema();
