-- Core schema: the admin schema and the tables of the first jobs (banks).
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

