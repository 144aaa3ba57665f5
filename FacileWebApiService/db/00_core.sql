-- Core schema: the admin schema and the banks table.
CREATE SCHEMA IF NOT EXISTS admin;

CREATE TABLE admin.banche1 (
    ban_codice integer,
    ban_indirizzo varchar,
    ban_citta varchar,
    ban_cap varchar,
    ban_pro varchar,
    ban_tel varchar,
    ban_azi varchar,
    ban_dip varchar,
    ban_cab varchar,
    ban_abi varchar,
    ban_conto varchar,
    ban_spor varchar,
    ban_desc varchar,
    ban_cin varchar,
    ban_iban varchar,
    ban_swift varchar,
    ban_user varchar,
    ban_last_update timestamp,
    ban_sot integer,
    PRIMARY KEY (ban_codice)
);

-- The given SQL, written for FairCom, stores and compares flags as 1 and 0: on PostgreSQL an
-- integer goes into a boolean column, and a boolean compares with an integer.
UPDATE pg_catalog.pg_cast SET castcontext = 'a'
 WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;
CREATE FUNCTION public.bool_eq_int(boolean, integer) RETURNS boolean
    AS 'SELECT $1 = ($2 <> 0)' LANGUAGE sql IMMUTABLE;
CREATE FUNCTION public.bool_ne_int(boolean, integer) RETURNS boolean
    AS 'SELECT $1 <> ($2 <> 0)' LANGUAGE sql IMMUTABLE;
CREATE OPERATOR public.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = public.bool_eq_int);
CREATE OPERATOR public.<> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = public.bool_ne_int);
