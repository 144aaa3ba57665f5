-- Base registries: the coded lists and their tables.

CREATE TABLE admin.agenti1 (
    age_codice integer,
    age_zon integer,
    age_citta varchar,
    age_cap varchar,
    age_prov varchar,
    age_tel varchar,
    age_da varchar,
    age_user varchar,
    age_last_update timestamp,
    age_pro_0 double precision,
    age_pro_1 double precision,
    age_pro_2 double precision,
    age_pro_3 double precision,
    age_pro_4 double precision,
    age_pro_5 double precision,
    age_pro_6 double precision,
    age_pro_7 double precision,
    age_pro_8 double precision,
    age_pro_9 double precision,
    age_pro_10 double precision,
    age_pro_11 double precision,
    age_pro_12 double precision,
    age_pro_13 double precision,
    age_pro_14 double precision,
    age_piva varchar,
    age_codfis varchar,
    age_cod_gesa varchar,
    age_password varchar,
    age_no_ftp_check integer,
    age_targa varchar,
    age_desc varchar,
    age_indirizzo varchar,
    age_email varchar,
    age_last_exp_tablet timestamp,
    age_cpr integer,
    age_maturato_al_saldo boolean,
    age_cel varchar,
    age_note varchar,
    PRIMARY KEY (age_codice)
);

CREATE TABLE admin.totage (
    toa_anno integer,
    toa_codice integer,
    toa_pro_per double precision,
    toa_fat_per double precision,
    toa_pro_annua double precision,
    toa_fat_annuo double precision,
    toa_rit real,
    toa_ena real,
    toa_massimale double precision,
    toa_provvigione double precision,
    toa_user varchar,
    toa_last_update timestamp,
    PRIMARY KEY (toa_anno, toa_codice)
);

CREATE TABLE admin.capiarea (
    cpr_codice integer,
    cpr_desc varchar,
    cpr_indirizzo varchar,
    cpr_citta varchar,
    cpr_cap varchar,
    cpr_prov varchar,
    cpr_tel varchar,
    cpr_piva varchar,
    cpr_codfis varchar,
    cpr_email varchar,
    cpr_created_at timestamp,
    cpr_user varchar,
    cpr_last_update timestamp,
    PRIMARY KEY (cpr_codice)
);

CREATE TABLE admin.zone (
    zon_codice integer,
    zon_desc varchar,
    zon_gesa varchar,
    zon_user varchar,
    zon_last_update timestamp,
    zon_deleted boolean,
    PRIMARY KEY (zon_codice)
);

CREATE TABLE admin.canali (
    can_codice integer,
    can_desc varchar,
    can_sottocanale_0 varchar,
    can_sottocanale_1 varchar,
    can_sottocanale_2 varchar,
    can_sottocanale_3 varchar,
    can_sottocanale_4 varchar,
    can_sottocanale_5 varchar,
    can_non_usato double precision,
    can_cessione smallint,
    can_canale_spec integer,
    can_ribalt_sco integer,
    can_no_agg_off integer,
    can_totale integer,
    can_globe varchar,
    can_froneri varchar,
    can_udial varchar,
    can_user varchar,
    can_last_update timestamp,
    PRIMARY KEY (can_codice)
);

CREATE TABLE admin.cateco (
    eco_codice integer,
    eco_desc varchar,
    eco_cod_gesa varchar,
    eco_rivenditore integer,
    eco_user varchar,
    eco_last_update timestamp,
    PRIMARY KEY (eco_codice)
);

CREATE TABLE admin.catmerc1 (
    mer_codice integer,
    mer_desc varchar,
    mer_abbr varchar,
    mer_sco_1 double precision,
    mer_pro_1 double precision,
    mer_sco_2 double precision,
    mer_pro_2 double precision,
    mer_sco_3 double precision,
    mer_pro_3 double precision,
    mer_sco_4 double precision,
    mer_pro_4 double precision,
    mer_sco_5 double precision,
    mer_pro_5 double precision,
    mer_last_update timestamp,
    PRIMARY KEY (mer_codice)
);

CREATE TABLE admin.nazioni1 (
    naz_codice varchar,
    naz_desc varchar,
    naz_row integer,
    naz_des_naz varchar,
    naz_codiso integer,
    naz_codalpha2 varchar,
    naz_codschps varchar,
    naz_disabled boolean,
    naz_user varchar,
    naz_last_update timestamp,
    naz_cod_unico varchar,
    naz_fisc_privileg boolean,
    naz_ue boolean,
    PRIMARY KEY (naz_codice)
);

CREATE TABLE admin.comuni1 (
    com_codice integer,
    com_regione smallint,
    com_cod_cat varchar,
    com_desc varchar,
    com_cap varchar,
    com_prov varchar,
    com_rifiuti varchar,
    com_uff_iva varchar,
    com_uff_imposte varchar,
    com_uff_registro varchar,
    com_uff_registr1 varchar,
    com_cod_istat varchar,
    com_cod_usl varchar,
    com_cod_schps varchar,
    com_user varchar,
    com_last_update timestamp,
    PRIMARY KEY (com_codice)
);

CREATE TABLE admin.vettori1 (
    vet_codice integer,
    vet_citta varchar,
    vet_pro varchar,
    vet_cap varchar,
    vet_free_old_piva varchar,
    vet_tel varchar,
    vet_fax varchar,
    vet_targa varchar,
    vet_albo varchar,
    vet_last_update timestamp,
    vet_user varchar,
    vet_desc varchar,
    vet_indirizzo varchar,
    vet_rag_soc1 varchar,
    vet_rag_soc2 varchar,
    vet_pers varchar,
    vet_codfis varchar,
    vet_naz varchar,
    vet_piva varchar,
    vet_albo_gest_amb varchar,
    PRIMARY KEY (vet_codice)
);

CREATE TABLE admin.trasport (
    tra_codice integer,
    tra_desc varchar,
    tra_nofat integer,
    tra_user varchar,
    tra_last_update timestamp,
    PRIMARY KEY (tra_codice)
);

CREATE TABLE admin.spedizio (
    spd_flag smallint,
    spd_codice integer,
    spd_data timestamp,
    spd_tab_ope smallint,
    spd_cod_ope integer,
    spd_doc_tipo smallint,
    spd_doc_num integer,
    spd_doc_data timestamp,
    spd_ddt_num varchar,
    spd_ddt_data timestamp,
    spd_ddt_colli integer,
    spd_ddt_mancanti integer,
    spd_note varchar,
    spd_aspetto varchar,
    spd_vettore varchar,
    spd_created_at timestamp,
    spd_last_update timestamp,
    spd_user varchar,
    spd_unused varchar,
    PRIMARY KEY (spd_codice)
);

CREATE TABLE admin.pagament (
    pag_codice integer,
    pag_desc varchar,
    pag_rate integer,
    pag_inizio integer,
    pag_periodicita integer,
    pag_tipo_scadenza varchar,
    pag_mese1 varchar,
    pag_mese2 varchar,
    pag_mese3 varchar,
    pag_tratta_0 integer,
    pag_tratta_1 integer,
    pag_tratta_2 integer,
    pag_bolli integer,
    pag_tot_bolli double precision,
    pag_banche integer,
    pag_tot_banche double precision,
    pag_tipo_pag integer,
    pag_cod_gesa varchar,
    pag_user varchar,
    pag_last_update timestamp,
    pag_aggancio varchar,
    pag_nota_alimentari boolean,
    pag_tipo varchar,
    pag_cod_teamsys varchar,
    PRIMARY KEY (pag_codice)
);

CREATE TABLE admin.descriz1 (
    des_codice integer,
    des_user varchar,
    des_last_update timestamp,
    des_newdes varchar,
    PRIMARY KEY (des_codice)
);

CREATE TABLE admin.misure (
    mis_codice integer,
    mis_desc varchar,
    mis_abbr varchar,
    mis_coef_mol double precision,
    mis_cod_gesa varchar,
    mis_ripcolli integer,
    mis_user varchar,
    mis_last_update timestamp,
    PRIMARY KEY (mis_codice)
);

CREATE TABLE admin.stagioni (
    sta_codice integer,
    sta_desc varchar,
    sta_codgesa varchar,
    sta_last_update timestamp,
    sta_codidra varchar,
    sta_user varchar,
    sta_web_id integer,
    sta_last_web_update timestamp,
    PRIMARY KEY (sta_codice)
);

CREATE TABLE admin.reparti (
    rep_codice integer,
    rep_desc varchar,
    rep_sconto double precision,
    rep_cod_gesa varchar,
    rep_cassa integer,
    rep_non_fiscale integer,
    rep_user varchar,
    rep_last_update timestamp,
    rep_cassa2 integer,
    rep_web_id integer,
    rep_last_web_update timestamp,
    PRIMARY KEY (rep_codice)
);

CREATE TABLE admin.codiva (
    iva_codice integer,
    iva_desc varchar,
    iva_tip integer,
    iva_aliq double precision,
    iva_inded double precision,
    iva_rif_norma varchar,
    iva_freespace varchar,
    iva_cod_gesa varchar,
    iva_rep_cassa integer,
    iva_noriv integer,
    iva_aggancio varchar,
    iva_omaggi integer,
    iva_ritenuta double precision,
    iva_cassa double precision,
    iva_last_update timestamp,
    iva_ritenuta_perc real,
    iva_user varchar,
    iva_escludi_iva integer,
    iva_enasarco boolean,
    iva_anno_enasarco_pre boolean,
    iva_aliq_default boolean,
    iva_natura varchar,
    iva_escludi_vp2 boolean,
    iva_escludi_vp3 boolean,
    PRIMARY KEY (iva_codice)
);

CREATE TABLE admin.cencosto (
    cco_codice integer,
    cco_desc varchar,
    cco_last_update timestamp,
    cco_user varchar,
    PRIMARY KEY (cco_codice)
);

CREATE TABLE admin.commesse (
    cms_codice integer,
    cms_desc varchar,
    cms_last_update timestamp,
    cms_user varchar,
    cms_created_at timestamp,
    cms_data timestamp,
    cms_cli integer,
    cms_data_fine timestamp,
    cms_txt integer,
    cms_valore double precision,
    PRIMARY KEY (cms_codice)
);

CREATE TABLE admin.riclass (
    ric_flag smallint,
    ric_cod1 varchar,
    ric_cod2 varchar,
    ric_cod3 varchar,
    ric_cod4 varchar,
    ric_cod5 varchar,
    ric_desc varchar,
    ric_dare double precision,
    ric_avere double precision,
    ric_saldo double precision,
    ric_user varchar,
    ric_last_update timestamp,
    ric_unused varchar,
    PRIMARY KEY (ric_cod1, ric_cod2, ric_cod3, ric_cod4, ric_cod5)
);

CREATE TABLE admin.depositi (
    dep_codice integer,
    dep_desc varchar,
    dep_tel1 varchar,
    dep_tel2 varchar,
    dep_dst integer,
    dep_cod_ente varchar,
    dep_solosma boolean,
    dep_noweb boolean,
    dep_user varchar,
    dep_last_update timestamp,
    dep_last_send_sez1 timestamp,
    dep_noexport boolean,
    dep_last_send_sez2 timestamp,
    dep_last_send_sez3 timestamp,
    dep_last_send_sez4 timestamp,
    dep_noweb_query boolean,
    dep_forn integer,
    dep_registro varchar,
    dep_escludi_da_inventario boolean,
    dep_escludi_da_magazzino boolean,
    PRIMARY KEY (dep_codice)
);

CREATE TABLE admin.depimpo (
    dim_codice integer,
    dim_reg_prt varchar,
    dim_reg_sco varchar,
    dim_reg_car varchar,
    dim_reg_fat varchar,
    dim_reg_ddt varchar,
    dim_reg_bol varchar,
    dim_reg_buo varchar,
    dim_reg_acc varchar,
    dim_reg_ric varchar,
    dim_reg_ord varchar,
    dim_reg_pre varchar,
    dim_reg_ofo varchar,
    dim_reg_auf varchar,
    dim_reg_fpf varchar,
    dim_reg_oro varchar,
    dim_reg_fat_pa varchar,
    dim_reg_cre_pa varchar,
    dim_reg_ano varchar,
    dim_user varchar,
    dim_last_update timestamp,
    dim_created_at timestamp,
    PRIMARY KEY (dim_codice)
);

CREATE TABLE admin.imballi (
    imb_codice integer,
    imb_desc varchar,
    imb_user varchar,
    imb_last_update timestamp,
    PRIMARY KEY (imb_codice)
);

CREATE TABLE admin.panieri (
    pan_tab smallint,
    pan_codice integer,
    pan_ana varchar,
    pan_user varchar,
    pan_created_at timestamp,
    pan_last_update timestamp,
    PRIMARY KEY (pan_tab, pan_codice, pan_ana)
);

CREATE TABLE admin.marchi (
    mar_codice integer,
    mar_desc varchar,
    mar_codgesa varchar,
    mar_last_update timestamp,
    mar_codidra varchar,
    mar_user varchar,
    mar_web_id integer,
    mar_web_prd_brand integer,
    mar_last_web_update timestamp,
    mar_no_web_stock boolean,
    PRIMARY KEY (mar_codice)
);

CREATE TABLE admin.tabelle (
    tab_tipo smallint,
    tab_codice integer,
    tab_desc varchar,
    tab_last_update timestamp,
    PRIMARY KEY (tab_tipo, tab_codice)
);


-- Tables no base registry model owns, read by the deletes' reference counts (only the columns
-- the code uses).
CREATE TABLE admin.associaz (
    asg_age integer,
    asg_dst integer,
    asg_pag integer,
    asg_vet integer
);

CREATE TABLE admin.fatpro (
    fpr_age integer
);

CREATE TABLE admin.fatricor (
    fri_codice integer,
    fri_age integer,
    fri_dst integer,
    fri_enabled boolean,
    PRIMARY KEY (fri_codice)
);

CREATE TABLE admin.contrfor (
    cfo_can integer
);

CREATE TABLE admin.textnote (
    txt_codice integer,
    PRIMARY KEY (txt_codice)
);

CREATE TABLE admin.movdis (
    mdi_dep integer
);

CREATE TABLE admin.produzio (
    apr_dep integer,
    apr_sez integer
);
