-- Operation log, monitor and long operations: the tables of OperationDb (the sync runs that
-- FacileServiceManager records), MonitorDb (import/export counters) and LongOperationsDb.

CREATE TABLE admin.operatio (
    ope_codice integer,
    ope_store integer,
    ope_cassa integer,
    ope_table integer,
    ope_desc varchar,
    ope_user varchar,
    ope_created_at timestamp,
    ope_last_update timestamp,
    ope_last_start_run timestamp,
    ope_last_end_run timestamp,
    ope_read_api_com_err integer,
    ope_write_api_com_err integer,
    ope_data_err integer,
    ope_read_rec integer,
    ope_write_rec integer,
    PRIMARY KEY (ope_codice, ope_store, ope_cassa, ope_table)
);

CREATE TABLE admin.monitor (
    mon_cli integer,
    mon_cod_pv integer,
    mon_cassa integer,
    mon_operation integer,
    mon_last_checkpoint timestamp,
    mon_read_rec integer,
    mon_write_rec integer,
    mon_read_err integer,
    mon_write_err integer,
    mon_desc varchar,
    mon_user varchar,
    mon_last_update timestamp,
    mon_http_read_err integer,
    mon_http_write_err integer,
    mon_data_err integer,
    mon_des_pv varchar,
    mon_locked boolean,
    PRIMARY KEY (mon_cli, mon_cod_pv, mon_cassa, mon_operation)
);

CREATE TABLE admin.longoperation (
    lop_codice bigint,
    lop_rec_processed integer,
    lop_rec_total integer,
    lop_perc double precision,
    lop_closed boolean,
    lop_user varchar,
    lop_crteated_at timestamp,
    lop_last_update timestamp,
    PRIMARY KEY (lop_codice)
);


-- The given SQL rounds double precision totals (ROUND(SUM(x), 2)), as FairCom does; PostgreSQL
-- rounds to n places only a numeric, so the same call on a double precision gives a double.
CREATE OR REPLACE FUNCTION public.round(double precision, integer) RETURNS double precision
    AS 'SELECT pg_catalog.round($1::numeric, $2)::double precision' LANGUAGE sql IMMUTABLE;
