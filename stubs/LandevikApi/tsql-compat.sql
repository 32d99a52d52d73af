-- T-SQL helpers so that the app's T-SQL texts run unchanged on PostgreSQL 15 (what SQL cannot define, the API rewrites:
-- EXEC, CONVERT(type, x) and [NAME]). Loaded once per database, as postgres; functions are EXECUTE-able by PUBLIC.

-- Dates are sent as 'dd/MM/yyyy'.
DO $$ BEGIN EXECUTE format('ALTER DATABASE %I SET DateStyle = ''ISO, DMY''', current_database()); END $$;

-- 'a' + 'b'. textcat is STRICT, so NULL + 'x' is NULL as in T-SQL; + binds tighter than LIKE, as in T-SQL.
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);

-- ISNULL(a, b); the text form keeps ISNULL(NULL, 'x') unique, the boolean one takes ISNULL(bit_col, 0).
CREATE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE FUNCTION isnull(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE FUNCTION isnull(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2 <> 0)';

-- bit columns are boolean: bit = 1, bit <> 0 and the other way round.
CREATE FUNCTION tsql_bool_eq_int(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
CREATE FUNCTION tsql_bool_ne_int(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
CREATE FUNCTION tsql_int_eq_bool(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) = $2';
CREATE FUNCTION tsql_int_ne_bool(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) <> $2';
CREATE OPERATOR =  (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql_bool_eq_int, COMMUTATOR = =,  NEGATOR = <>);
CREATE OPERATOR <> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql_bool_ne_int, COMMUTATOR = <>, NEGATOR = =);
CREATE OPERATOR =  (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = tsql_int_eq_bool, COMMUTATOR = =,  NEGATOR = <>);
CREATE OPERATOR <> (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = tsql_int_ne_bool, COMMUTATOR = <>, NEGATOR = =);

-- IIF(cond, a, b): both branches are evaluated, unlike T-SQL.
CREATE FUNCTION iif(boolean, anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS 'SELECT CASE WHEN $1 THEN $2 ELSE $3 END';

CREATE FUNCTION db_name() RETURNS text LANGUAGE sql STABLE AS 'SELECT current_database()::text';
CREATE FUNCTION getdate() RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT localtimestamp';

-- CONVERT(Bit, x), rewritten by the API to convert_bit(x).
CREATE FUNCTION convert_bit(integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> 0';
CREATE FUNCTION convert_bit(boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1';
CREATE FUNCTION convert_bit(text) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT upper($1) IN (''TRUE'', ''1'')';
