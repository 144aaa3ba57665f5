-- RENTRI: codes, registries, waste forms (FIR) and registers.
-- One table per model of Models/Rentri; columns are the model properties that are written
-- (join-only fields left out), keys from the models' searches.

-- RegistriDb
CREATE TABLE admin.registri_rentri (
    rre_identificativo varchar,
    rre_descrizione varchar,
    rre_data_creazione timestamp,
    rre_data_chiusura timestamp,
    rre_data_modifica timestamp,
    rre_num_iscr_associazione varchar,
    rre_identificativo_associazione varchar,
    rre_num_iscr_sito varchar,
    rre_identificativo_operatore_sito varchar,
    rre_operatore_sito varchar,
    rre_ipa_operatore_sito varchar,
    rre_cu_aoo_sito varchar,
    rre_cuu_sito varchar,
    rre_centro_raccolta boolean,
    rre_produzione boolean,
    rre_recupero boolean,
    rre_smaltimento boolean,
    rre_trasporto boolean,
    rre_intermediazione boolean,
    rre_attivita_rec_smalt varchar,
    rre_stato varchar,
    rre_uso_locale boolean,
    rre_progressivo_inziale_locale integer,
    rre_ult_mov_cartaceo integer,
    rre_user varchar,
    rre_created_at timestamp,
    rre_last_update timestamp,
    PRIMARY KEY (rre_identificativo)
);


-- UnitaLocaliDb
CREATE TABLE admin.unita_locali (
    rul_num_iscr_sito varchar,
    rul_num_iscr_operatore varchar,
    rul_denominazione_operatore varchar,
    rul_identificativo_operatore varchar,
    rul_ipa_operatore varchar,
    rul_nome varchar,
    rul_is_sede_legale boolean,
    rul_comune_id varchar,
    rul_provincia_id varchar,
    rul_indirizzo varchar,
    rul_civico varchar,
    rul_cciaari varchar,
    rul_progressivo_ri integer,
    rul_cu_aoo varchar,
    rul_cuu varchar,
    rul_centro_raccolta boolean,
    rul_produzione boolean,
    rul_recupero boolean,
    rul_smaltimento boolean,
    rul_trasporto boolean,
    rul_intermediazione boolean,
    rul_data_iscrizione timestamp,
    rul_data_cancellazione timestamp,
    rul_user varchar,
    rul_created_at timestamp,
    rul_last_update timestamp,
    PRIMARY KEY (rul_num_iscr_sito)
);


-- CaratteristicheDb
CREATE TABLE admin.caratter (
    cap_id integer,
    cap_code varchar,
    cap_name varchar,
    cap_user varchar,
    cap_created_at timestamp,
    cap_last_update timestamp,
    PRIMARY KEY (cap_id)
);


-- CausaliOperazioniDb
CREATE TABLE admin.cauoperaz (
    cop_id integer,
    cop_code varchar,
    cop_name varchar,
    cop_user varchar,
    cop_created_at timestamp,
    cop_last_update timestamp,
    PRIMARY KEY (cop_id)
);


-- CausaliRespingimentiDb
CREATE TABLE admin.respingimenti (
    crs_id integer,
    crs_code varchar,
    crs_name varchar,
    crs_user varchar,
    crs_created_at timestamp,
    crs_last_update timestamp,
    PRIMARY KEY (crs_id)
);


-- CodiciEerDb
CREATE TABLE admin.codici_eer (
    eer_id integer,
    eer_code varchar,
    eer_name varchar,
    eer_pericoloso boolean,
    eer_user varchar,
    eer_created_at timestamp,
    eer_last_update timestamp,
    PRIMARY KEY (eer_id)
);


-- AttivitaDb
CREATE TABLE admin.attivita (
    rat_id varchar,
    rat_code varchar,
    rat_name varchar,
    rat_user varchar,
    rat_created_at timestamp,
    rat_last_update timestamp,
    PRIMARY KEY (rat_id)
);


-- ClassiAdrDb
CREATE TABLE admin.classi_adr (
    adr_id integer,
    adr_code varchar,
    adr_name varchar,
    adr_user varchar,
    adr_created_at timestamp,
    adr_last_update timestamp,
    PRIMARY KEY (adr_id)
);


-- TipiRespingimentoDb
CREATE TABLE admin.tipi_respingimento (
    trs_id integer,
    trs_code varchar,
    trs_name varchar,
    trs_user varchar,
    trs_created_at timestamp,
    trs_last_update timestamp,
    PRIMARY KEY (trs_id)
);


-- TipologiaAutorizzazioniDb
CREATE TABLE admin.tipautor (
    tau_id integer,
    tau_code varchar,
    tau_name varchar,
    tau_user varchar,
    tau_created_at timestamp,
    tau_last_update timestamp,
    PRIMARY KEY (tau_id)
);


-- FirAllegatiDb
CREATE TABLE admin.firallegati (
    fal_id integer,
    fal_tipo_fir smallint,
    fal_codice integer,
    fal_cli integer,
    fal_tipo smallint,
    fal_tratta varchar,
    fal_identificativo varchar,
    fal_merci_pericolose boolean,
    fal_presa_in_carico boolean,
    fal_cognome_nome varchar,
    fal_targa_automezzo varchar,
    fal_targa_rimorchio varchar,
    fal_data timestamp,
    fal_user varchar,
    fal_created_at timestamp,
    fal_last_update timestamp,
    PRIMARY KEY (fal_id)
);


-- FirBlocchiDb
CREATE TABLE admin.firblocchi (
    blo_blocco varchar,
    blo_descrizione varchar,
    blo_disattivato boolean,
    blo_identificativo_soggetto varchar,
    blo_denominazione_soggetto varchar,
    blo_codice_fiscale_utente varchar,
    blo_data_creazione timestamp,
    blo_numero_fir_vidimati integer,
    blo_data_ultimo_utilizzo timestamp,
    blo_num_iscrizione_sito varchar,
    blo_indirizzo varchar,
    blo_civico varchar,
    blo_comune_id varchar,
    blo_user varchar,
    blo_created_at timestamp,
    blo_last_update timestamp,
    PRIMARY KEY (blo_blocco)
);


-- FirCarPericoloDb
CREATE TABLE admin.fircarpericolo (
    fcp_id integer,
    fcp_tipo_fir smallint,
    fcp_codice integer,
    fcp_cap integer,
    fcp_user varchar,
    fcp_created_at timestamp,
    fcp_last_update timestamp,
    PRIMARY KEY (fcp_id)
);


-- FirCartaceoDb
CREATE TABLE admin.fircartaceo (
    fir_id integer,
    fir_no_rcs boolean,
    fir_anno_rcs integer,
    fir_codice_rcs integer,
    fir_registro_rcs varchar,
    fir_blocco varchar,
    fir_progressivo integer,
    fir_checksum varchar,
    fir_transaction_id varchar,
    fir_numero varchar,
    fir_identificativo varchar,
    fir_data_vidimazione timestamp,
    fir_data_emissione timestamp,
    fir_detentore boolean,
    fir_cli integer,
    fir_unita_locale varchar,
    fir_luogo_produzione varchar,
    fir_dst_cli integer,
    fir_dst_unita_locale varchar,
    fir_dst_opr integer,
    fir_vet integer,
    fir_com_cli integer,
    fir_prv integer,
    fir_eer integer,
    fir_stf integer,
    fir_desc_eer varchar,
    fir_quantita double precision,
    fir_um varchar,
    fir_peso_verificato_in_partenza boolean,
    fir_colli integer,
    fir_alla_rinfusa boolean,
    fir_analisi boolean,
    fir_classificazioni boolean,
    fir_num_doc varchar,
    fir_valida_al timestamp,
    fir_trasporto_adr_rid boolean,
    fir_classe_pericolo varchar,
    fir_num_onu varchar,
    fir_note varchar,
    fir_targa_automezzo varchar,
    fir_targa_rimorchio varchar,
    fir_percorso varchar,
    fir_microraccolta boolean,
    fir_intermodale boolean,
    fir_cognome_nome varchar,
    fir_inizio_trasporto timestamp,
    fir_stato integer,
    fir_crs integer,
    fir_quantita_accettata double precision,
    fir_quantita_respinta double precision,
    fir_motivazione varchar,
    fir_attesa_verifica boolean,
    fir_arrivo timestamp,
    fir_annotazioni_0 varchar,
    fir_annotazioni_1 varchar,
    fir_annotazioni_2 varchar,
    fir_causale varchar,
    fir_trp_vet_0 integer,
    fir_trp_vet_1 integer,
    fir_trp_vet_2 integer,
    fir_trp_numero_0 varchar,
    fir_trp_numero_1 varchar,
    fir_trp_numero_2 varchar,
    fir_trp_quantita_residua_0 double precision,
    fir_trp_quantita_residua_1 double precision,
    fir_trp_quantita_residua_2 double precision,
    fir_trt_vet integer,
    fir_trt_targa_automezzo varchar,
    fir_trt_targa_rimorchio varchar,
    fir_trt_presa_in_carico_rimorchio boolean,
    fir_trt_presa_in_carico timestamp,
    fir_trt_cognome_nome varchar,
    fir_luogo_stazionamento_0 varchar,
    fir_luogo_stazionamento_1 varchar,
    fir_luogo_stazionamento_2 varchar,
    fir_sospensione_0 timestamp,
    fir_sospensione_1 timestamp,
    fir_sospensione_2 timestamp,
    fir_ripresa_0 timestamp,
    fir_ripresa_1 timestamp,
    fir_ripresa_2 timestamp,
    fir_dst_cli_2 integer,
    fir_dst_unita_locale_2 varchar,
    fir_dst_opr_2 integer,
    fir_quantita_accettata_2 double precision,
    fir_data_arrivo timestamp,
    fir_attesa_verifica_2 boolean,
    fir_motivazione_2 varchar,
    fir_annullato boolean,
    fir_data_annullamento timestamp,
    fir_user varchar,
    fir_created_at timestamp,
    fir_last_update timestamp,
    PRIMARY KEY (fir_id)
);


-- FirDigitaleDb
CREATE TABLE admin.firdigitale (
    frd_tra integer,
    frd_id integer,
    frd_blocco varchar,
    frd_transaction_id varchar,
    frd_stato_formulario varchar,
    frd_versione integer,
    frd_codice_fiscale varchar,
    frd_denominazione varchar,
    frd_data_creazione timestamp,
    frd_num_iscr_sito varchar,
    frd_detentore boolean,
    frd_cli integer,
    frd_cli_ulo integer,
    frd_cli_prd integer,
    frd_dst_cli integer,
    frd_dst_opr integer,
    frd_eer integer,
    frd_desc_eer varchar,
    frd_prv integer,
    frd_car_chimico_fisiche varchar,
    frd_stf integer,
    frd_quantita double precision,
    frd_um varchar,
    frd_peso_verificato_in_partenza boolean,
    frd_trasporto_adr boolean,
    frd_classe varchar,
    frd_num_onu varchar,
    frd_note varchar,
    frd_analisi_tipo varchar,
    frd_analisi_numero varchar,
    frd_analisi_data timestamp,
    frd_colli integer,
    frd_alla_rinfusa boolean,
    frd_num_fir_origine varchar,
    frd_trp_cli integer,
    frd_causale varchar,
    frd_cli_denominazione_firmatario varchar,
    frd_cli_identificativo_firmatario varchar,
    frd_cli_data_firma timestamp,
    frd_cli_identificativo_utente varchar,
    frd_cli_credentials_id varchar,
    frd_cli_nome_certificato varchar,
    frd_numero_fir varchar,
    frd_annotazioni varchar,
    frd_dst_denominazione_firmatario varchar,
    frd_dst_identificativo_firmatario varchar,
    frd_dst_data_firma timestamp,
    frd_dst_identificativo_utente varchar,
    frd_dst_credentials_id varchar,
    frd_dst_nome_certificato varchar,
    frd_tipo_accettazione varchar,
    frd_qta_accettata double precision,
    frd_crs integer,
    frd_motivo_repingimento varchar,
    frd_data_ora_arrivo timestamp,
    frd_attesa_verifica_analitica boolean,
    frd_data_annullamento timestamp,
    frd_ann_denominazione_firmatario varchar,
    frd_ann_identificativo_firmatario varchar,
    frd_ann_data_firma timestamp,
    frd_ann_identificativo_utente varchar,
    frd_ann_credentials_id varchar,
    frd_ann_nome_certificato varchar,
    frd_note_annullamento varchar,
    frd_codice_fiscale_soggetto varchar,
    frd_tra_tipo_trasporto varchar,
    frd_tra_trasportatore_id integer,
    frd_tra_num_iscr_sito varchar,
    frd_car_denominazione_firmatario varchar,
    frd_car_identificativo_firmatario varchar,
    frd_car_data_firma timestamp,
    frd_car_identificativo_utente varchar,
    frd_car_credentials_id varchar,
    frd_car_nome_certificato varchar,
    frd_car_trasportatore_id integer,
    frd_car_conducente_nome varchar,
    frd_car_conducente_cognome varchar,
    frd_car_targa_automezzo varchar,
    frd_car_targa_rimorchio varchar,
    frd_car_percorso varchar,
    frd_car_presa_in_carico_rimorchio_precedente boolean,
    frd_car_data_ora_inizio_trasporto timestamp,
    frd_car_annotazioni_trasporto varchar,
    frd_trasportatore_id integer,
    frd_user varchar,
    frd_created_at timestamp,
    frd_last_update timestamp,
    PRIMARY KEY (frd_id)
);


-- FirDigitaliIntermediariDb
CREATE TABLE admin.fidintermediari (
    fdi_id integer,
    fdi_codice integer,
    fdi_cli integer,
    fdi_user varchar,
    fdi_created_at timestamp,
    fdi_last_update timestamp,
    PRIMARY KEY (fdi_id)
);


-- FirDigitaliTrasportatoriDb
CREATE TABLE admin.fidtrasportatori (
    fdt_id integer,
    fdt_codice integer,
    fdt_cli integer,
    fdt_tipo_trasporto smallint,
    fdt_user varchar,
    fdt_created_at timestamp,
    fdt_last_update timestamp,
    PRIMARY KEY (fdt_id)
);


-- FirRicevutiAllegatiDb
CREATE TABLE admin.rfiallegati (
    ral_id integer,
    ral_codice integer,
    ral_cli integer,
    ral_tipo smallint,
    ral_tratta varchar,
    ral_identificativo varchar,
    ral_merci_pericolose boolean,
    ral_presa_in_carico boolean,
    ral_cognome_nome varchar,
    ral_targa_automezzo varchar,
    ral_targa_rimorchio varchar,
    ral_data timestamp,
    ral_user varchar,
    ral_created_at timestamp,
    ral_last_update timestamp,
    PRIMARY KEY (ral_id)
);


-- FirRicevutiCarPericoloDb
CREATE TABLE admin.rficarpericolo (
    rcp_id integer,
    rcp_codice integer,
    rcp_cap integer,
    rcp_user varchar,
    rcp_created_at timestamp,
    rcp_last_update timestamp,
    PRIMARY KEY (rcp_id)
);


-- FirRicevutiDb
CREATE TABLE admin.firricevuti (
    rfi_id integer,
    rfi_no_rcs boolean,
    rfi_anno_rcs integer,
    rfi_codice_rcs integer,
    rfi_registro_rcs varchar,
    rfi_blocco varchar,
    rfi_progressivo integer,
    rfi_checksum varchar,
    rfi_transaction_id varchar,
    rfi_numero varchar,
    rfi_identificativo varchar,
    rfi_data_vidimazione timestamp,
    rfi_data_emissione timestamp,
    rfi_detentore boolean,
    rfi_cli integer,
    rfi_unita_locale varchar,
    rfi_luogo_produzione varchar,
    rfi_dst_cli integer,
    rfi_dst_unita_locale varchar,
    rfi_dst_opr integer,
    rfi_vet integer,
    rfi_com_cli integer,
    rfi_prv integer,
    rfi_eer integer,
    rfi_stf integer,
    rfi_desc_eer varchar,
    rfi_quantita double precision,
    rfi_um varchar,
    rfi_peso_verificato_in_partenza boolean,
    rfi_colli integer,
    rfi_alla_rinfusa boolean,
    rfi_analisi boolean,
    rfi_classificazioni boolean,
    rfi_num_doc varchar,
    rfi_valida_al timestamp,
    rfi_trasporto_adr_rid boolean,
    rfi_classe_pericolo varchar,
    rfi_num_onu varchar,
    rfi_note varchar,
    rfi_targa_automezzo varchar,
    rfi_targa_rimorchio varchar,
    rfi_percorso varchar,
    rfi_microraccolta boolean,
    rfi_intermodale boolean,
    rfi_cognome_nome varchar,
    rfi_inizio_trasporto timestamp,
    rfi_stato integer,
    rfi_crs integer,
    rfi_quantita_accettata double precision,
    rfi_quantita_respinta double precision,
    rfi_motivazione varchar,
    rfi_attesa_verifica boolean,
    rfi_arrivo timestamp,
    rfi_annotazioni_0 varchar,
    rfi_annotazioni_1 varchar,
    rfi_annotazioni_2 varchar,
    rfi_causale varchar,
    rfi_trp_vet_0 integer,
    rfi_trp_vet_1 integer,
    rfi_trp_vet_2 integer,
    rfi_trp_numero_0 varchar,
    rfi_trp_numero_1 varchar,
    rfi_trp_numero_2 varchar,
    rfi_trp_quantita_residua_0 double precision,
    rfi_trp_quantita_residua_1 double precision,
    rfi_trp_quantita_residua_2 double precision,
    rfi_trt_vet integer,
    rfi_trt_targa_automezzo varchar,
    rfi_trt_targa_rimorchio varchar,
    rfi_trt_presa_in_carico_rimorchio boolean,
    rfi_trt_presa_in_carico timestamp,
    rfi_trt_cognome_nome varchar,
    rfi_luogo_stazionamento_0 varchar,
    rfi_luogo_stazionamento_1 varchar,
    rfi_luogo_stazionamento_2 varchar,
    rfi_sospensione_0 timestamp,
    rfi_sospensione_1 timestamp,
    rfi_sospensione_2 timestamp,
    rfi_ripresa_0 timestamp,
    rfi_ripresa_1 timestamp,
    rfi_ripresa_2 timestamp,
    rfi_dst_cli_2 integer,
    rfi_dst_unita_locale_2 varchar,
    rfi_dst_opr_2 integer,
    rfi_quantita_accettata_2 double precision,
    rfi_data_arrivo timestamp,
    rfi_attesa_verifica_2 boolean,
    rfi_motivazione_2 varchar,
    rfi_annullato boolean,
    rfi_data_annullamento timestamp,
    rfi_user varchar,
    rfi_created_at timestamp,
    rfi_last_update timestamp,
    PRIMARY KEY (rfi_id)
);


-- MaterialiDb
CREATE TABLE admin.materiali (
    mat_id integer,
    mat_code varchar,
    mat_name varchar,
    mat_user varchar,
    mat_created_at timestamp,
    mat_last_update timestamp,
    PRIMARY KEY (mat_id)
);


-- OperazioniRecuperoDb
CREATE TABLE admin.recupero (
    opr_id integer,
    opr_code varchar,
    opr_name varchar,
    opr_user varchar,
    opr_created_at timestamp,
    opr_last_update timestamp,
    PRIMARY KEY (opr_id)
);


-- ProvenienzeDb
CREATE TABLE admin.provenienze (
    prv_id integer,
    prv_code varchar,
    prv_name varchar,
    prv_user varchar,
    prv_created_at timestamp,
    prv_last_update timestamp,
    PRIMARY KEY (prv_id)
);


-- RaeeDb
CREATE TABLE admin.raee (
    rae_id integer,
    rae_code varchar,
    rae_name varchar,
    rae_user varchar,
    rae_created_at timestamp,
    rae_last_update timestamp,
    PRIMARY KEY (rae_id)
);


-- MovCarPericoloDb
CREATE TABLE admin.movcarpericolo (
    mcp_id integer,
    mcp_registro varchar,
    mcp_anno integer,
    mcp_codice integer,
    mcp_cap integer,
    mcp_user varchar,
    mcp_created_at timestamp,
    mcp_last_update timestamp,
    PRIMARY KEY (mcp_id)
);


-- MovIntegrazioniDb
CREATE TABLE admin.movintegrazioni (
    mif_id integer,
    mif_registro varchar,
    mif_anno integer,
    mif_codice integer,
    mif_numero_fir varchar,
    mif_trasporto_transfrontaliero boolean,
    mif_ttt integer,
    mif_data_inizio_ttr timestamp,
    mif_user varchar,
    mif_created_at timestamp,
    mif_last_update timestamp,
    PRIMARY KEY (mif_id)
);


-- MovIntermediariDb
CREATE TABLE admin.movintermediari (
    min_id integer,
    min_registro varchar,
    min_anno integer,
    min_codice integer,
    min_cli integer,
    min_user varchar,
    min_created_at timestamp,
    min_last_update timestamp,
    PRIMARY KEY (min_id)
);


-- MovRaeeDb
CREATE TABLE admin.movraee (
    mra_id integer,
    mra_registro varchar,
    mra_anno integer,
    mra_codice integer,
    mra_rae integer,
    mra_user varchar,
    mra_created_at timestamp,
    mra_last_update timestamp,
    PRIMARY KEY (mra_id)
);


-- MovRiferimentiDb
CREATE TABLE admin.movriferimenti (
    mri_id integer,
    mri_registro varchar,
    mri_anno integer,
    mri_codice integer,
    mri_riferimento_anno integer,
    mri_riferimento_codice integer,
    mri_user varchar,
    mri_created_at timestamp,
    mri_last_update timestamp,
    PRIMARY KEY (mri_id)
);


-- RegistroCarScaDb
CREATE TABLE admin.regcarsca (
    rcs_registro varchar,
    rcs_anno integer,
    rcs_codice integer,
    rcs_codice_rentri integer,
    rcs_data timestamp,
    rcs_cop integer,
    rcs_stoccaggio_istantaneo timestamp,
    rcs_rettifica_anno integer,
    rcs_rettifica_codice integer,
    rcs_eer integer,
    rcs_desc_eer varchar,
    rcs_prv integer,
    rcs_stf integer,
    rcs_quantita double precision,
    rcs_um varchar,
    rcs_opr integer,
    rcs_veicolo_fuori_uso boolean,
    rcs_veicolo_fuori_uso_reg_pubblica_sicurezza varchar,
    rcs_veicolo_fuori_uso_data timestamp,
    rcs_mat integer,
    rcs_mat_name varchar,
    rcs_mat_quantita double precision,
    rcs_mat_mis varchar,
    rcs_numero_fir varchar,
    rcs_trasporto_transfrontaliero boolean,
    rcs_ttt integer,
    rcs_data_inizio_ttr timestamp,
    rcs_data_fine_trasporto timestamp,
    rcs_peso_verificato double precision,
    rcs_trs integer,
    rcs_trs_qta double precision,
    rcs_trs_mis varchar,
    rcs_crs integer,
    rcs_crs_name varchar,
    rcs_cli integer,
    rcs_luogo_produzione varchar,
    rcs_vet integer,
    rcs_dst integer,
    rcs_annotazioni varchar,
    rcs_annullato boolean,
    rcs_rettificato boolean,
    rcs_data_invio_rentri timestamp,
    rcs_transaction_id varchar,
    rcs_esito smallint,
    rcs_identificativo varchar,
    rcs_conservazione_invio boolean,
    rcs_conservazione_ricevuta boolean,
    rcs_user varchar,
    rcs_created_at timestamp,
    rcs_last_update timestamp,
    PRIMARY KEY (rcs_registro, rcs_anno, rcs_codice)
);


-- RegistroCronologicoDb
CREATE TABLE admin.regcronologico (
    rcr_codice integer,
    rcr_registro varchar,
    rcr_data timestamp,
    rcr_d_start timestamp,
    rcr_d_stop timestamp,
    rcr_n_start integer,
    rcr_n_stop integer,
    rcr_n_totali integer,
    rcr_filename varchar,
    rcr_stato smallint,
    rcr_digest varchar,
    rcr_transaction_id varchar,
    rcr_d_conservazione timestamp,
    rcr_user varchar,
    rcr_created_at timestamp,
    rcr_last_update timestamp,
    PRIMARY KEY (rcr_codice)
);


-- StatoFisicoDb
CREATE TABLE admin.stfisico (
    stf_id integer,
    stf_code varchar,
    stf_name varchar,
    stf_user varchar,
    stf_created_at timestamp,
    stf_last_update timestamp,
    PRIMARY KEY (stf_id)
);


-- TrasportiTransfrontalieriDb
CREATE TABLE admin.trasp_transf (
    ttt_id integer,
    ttt_code varchar,
    ttt_name varchar,
    ttt_user varchar,
    ttt_created_at timestamp,
    ttt_last_update timestamp,
    PRIMARY KEY (ttt_id)
);


