/*
 * Duplicates one stored document: it checks the single-record request, normalizes registers and
 * years, then copies the header, its header-level integration records, every row and each row's
 * integration records from the source year's database into the target year's database. Two ODBC
 * connections are opened, one per year; cmd_fat reads from the source and cmd_new reads and writes
 * the target, and each command is reused with its text and parameters replaced before every query.
 * The new header must be written and re-read before rows are copied, because rows and integrations
 * take their year, type and number from recFat. On request the source header is deleted, and the
 * re-read new header is returned as the only record.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Net;
using System.Web.Http;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;
using Serilog;

namespace FacileWebApiService.Controller
{
    public partial class DocumentiController : RsaApiController
    {
        /// <summary>
        /// Duplica un documento
        /// </summary>
        /// <remarks>
        /// 
        /// Obbligatori: start_reg, start_num, start_anno, start_tipo, end_reg, end_anno, end_tipo
        /// 
        /// Opzionali: end_num, cod_cli, end_iva_forzata, cod_dep, cod_val, cod_pag, nota_credito, start_remove
        /// 
        /// </remarks>
        [ HttpPost ]
        public FacileJson<FattureDb> Duplica ( [FromBody] FacileJson<DuplicaDocumenti> value )
        {
            // Holds only the text of the row query built further down.
            String sWhere;

            // These checks run before the try block, so their BadRequest responses reach the
            // client without passing through the catch handlers below.
            if ( value == null )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );

            if ( value.Data == null )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );

            // Data.Count must equal RecordsTotal and both must be exactly 1. For example, two
            // entries with RecordsTotal 2 pass this check but fail the next one.
            if ( value.Data.Count != value.RecordsTotal )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );

            if ( value.RecordsTotal != 1 )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Deve essere presente solo un record" );

            // A zero source number is rejected, while a zero end_num later means that no target
            // number was given.
            if ( value.Data[ 0 ].start_num == 0 )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Numero documento da duplicare non valido" );

            // Registers are normalized here so the length and letter checks and every later
            // comparison see the same value, e.g. " ab " becomes "AB".
            value.Data[ 0 ].start_reg = value.Data[ 0 ].start_reg.Trim( ).ToUpper( );
            value.Data[ 0 ].end_reg = value.Data[ 0 ].end_reg.Trim( ).ToUpper( );

            // A zero year falls back to dit_anno from the options, and the source and target years
            // default independently.
            if ( value.Data[ 0 ].start_anno == 0 )
                value.Data[ 0 ].start_anno = DbUtils.GetImpoOptions( ).dit_anno;

            if ( value.Data[ 0 ].end_anno == 0 )
                value.Data[ 0 ].end_anno = DbUtils.GetImpoOptions( ).dit_anno;

            // Inside this block an RsaException becomes an HTTP 500 response that carries its
            // error code and message.
            try
            {
                // TEST sul registro del documento da duplicare
                if ( String.IsNullOrWhiteSpace( value.Data[ 0 ].start_reg ) || value.Data[ 0 ].start_reg.Trim( ).Length > 2 )
                    throw new RsaException( RsaException.InvalidRegistroMsg + " Registro documento da duplicare non valido"
                                            , RsaException.InvalidRegistroErr );

                // TEST sul registro del documento duplicato
                if ( String.IsNullOrWhiteSpace( value.Data[ 0 ].end_reg ) || value.Data[ 0 ].end_reg.Trim( ).Length > 2 )
                    throw new RsaException( RsaException.InvalidRegistroMsg + " Registro documento duplicato non valido"
                                            , RsaException.InvalidRegistroErr );

                // TEST sul registro del documento da duplicare
                if ( !value.Data[ 0 ].start_reg.All( char.IsLetter ) )
                    throw new RsaException( RsaException.InvalidRegistroMsg + " Registro documento da duplicare non valido",
                                            RsaException.InvalidRegistroErr );

                // TEST sul registro del documento duplicato
                if ( !value.Data[ 0 ].end_reg.All( char.IsLetter ) )
                    throw new RsaException( RsaException.InvalidRegistroMsg + " Registro documento duplicato non valido",
                                            RsaException.InvalidRegistroErr );

                // Turns the requested number and register into the stored number used by every
                // later query on the source document; end_num gets the same conversion further
                // down.
                Int32 start_num = DbUtils.GetStoredNumDoc( value.Data[ 0 ].start_num, value.Data[ 0 ].start_reg.ToUpper( ).Trim( ) );

                // The connection string is chosen by year, so the source and target can be
                // different databases; two connections are opened even when both years are equal.
                using ( OdbcConnection conn_fat = new OdbcConnection( DbUtils.GetConnectionString( value.Data[ 0 ].start_anno, false ) ) )
                    using ( OdbcConnection conn_new = new OdbcConnection( DbUtils.GetConnectionString( value.Data[ 0 ].end_anno, false ) ) )
                    {
                        conn_fat.Open( );

                        OdbcCommand cmd_fat = new OdbcCommand { Connection = conn_fat };

                        conn_new.Open( );

                        OdbcCommand cmd_new = new OdbcCommand { Connection = conn_new };

                        // Lettura del deposito
                        DepositiDb deposito = null;
                        // A cod_dep of 0 skips this check; a non-zero code must exist in the
                        // target year's database or the call fails with DepositoErr.
                        if ( value.Data[ 0 ].cod_dep != 0 )
                            if ( !DepositiDb.Search( ref cmd_new, value.Data[ 0 ].cod_dep, ref deposito, false, false ) )
                                throw new RsaException( RsaException.DepositoMsg + " - Documento da Duplicare",
                                                        RsaException.DepositoErr );

                        // Lettura documento fonte
                        FattureDb recFat = new FattureDb( );

                        // If the source is missing the call fails with NotFoundErr; otherwise
                        // recFat is filled and becomes the template for the new header.
                        if ( !FattureDb.Search( ref cmd_fat, value.Data[ 0 ].start_anno, value.Data[ 0 ].start_tipo, start_num, ref recFat, false, false ) )
                            throw new RsaException( RsaException.NotFoundMsg + " - Documento da Duplicare",
                                                    RsaException.NotFoundErr );

                        // Lettura documento sorgente
                        DateTime sourceData = recFat.fat_d_doc;

                        // Lettura documento target
                        Int32? targetNum = null;
                        // recNew serves only to get the target year, number and register from
                        // Blank; later it is reused as a buffer for deleting the source.
                        FattureDb recNew = new FattureDb( );

                        // With an explicit target number, a document already stored under that
                        // number in the target year fails with DuplicateErr.
                        if ( value.Data[ 0 ].end_num != 0 )
                        {
                            targetNum = DbUtils.GetStoredNumDoc( value.Data[ 0 ].end_num, value.Data[ 0 ].end_reg.ToUpper( ).Trim( ) );

                            if ( FattureDb.Search( ref cmd_new, value.Data[ 0 ].end_anno, value.Data[ 0 ].end_tipo, (Int32) targetNum, ref recNew, false, false ) )
                                throw new RsaException( RsaException.DuplicateMsg,
                                                        RsaException.DuplicateErr );

                            // The register is set before Blank is called, so Blank receives the
                            // target register in recNew.
                            recNew.fat_registro = value.Data[ 0 ].end_reg.ToUpper( ).Trim( );
                            FattureDb.Blank( ref cmd_new, ref recNew, value.Data[ 0 ].end_tipo, value.Data[ 0 ].end_anno );
                            // The explicit number is assigned after Blank, so it replaces whatever
                            // number Blank put in recNew.
                            recNew.fat_n_doc = (Int32) targetNum;
                        }
                        else
                        {
                            recNew.fat_registro = value.Data[ 0 ].end_reg.ToUpper( ).Trim( );
                            // Without an explicit number, the target number is whatever Blank
                            // leaves in recNew.
                            FattureDb.Blank( ref cmd_new, ref recNew, value.Data[ 0 ].end_tipo, value.Data[ 0 ].end_anno );
                        }

                        Int16 result;

                        result = 0;

                        // recFat keeps every source header field except those changed below. Date
                        // clamping example with end_anno 2024: a date of 10/05/2022 becomes today
                        // if the current year is 2024, or 01/01/2024 otherwise; a date in 2025
                        // becomes 31/12/2024.
                        recFat.fat_tipo = value.Data[ 0 ].end_tipo;

                        // Se è una duplicazione da ordine in generazione a interno, imposta la data di emissione a oggi
                        if ( value.Data[ 0 ].start_tipo == 13 && value.Data[ 0 ].end_tipo == 0 )
                            recFat.fat_d_doc = DateTime.Now;

                        // Se la data è minore della data d'inizio esercizio, forza alla data di adesso
                        if ( recFat.fat_d_doc.Year < value.Data[ 0 ].end_anno )
                            if ( DateTime.Now.Year == value.Data[ 0 ].end_anno )
                                recFat.fat_d_doc = DateTime.Now;
                            else
                                recFat.fat_d_doc = new DateTime( value.Data[ 0 ].end_anno, 1, 1 );

                        // Se la data cade durante l'esercizio successivo, la forza all'ultimo giorno dell'anno in essere
                        if ( recFat.fat_d_doc.Year > value.Data[ 0 ].end_anno )
                            recFat.fat_d_doc = new DateTime( value.Data[ 0 ].end_anno, 12, 31 );

                        // The identity comes from recNew, and the status, posting and e-invoice
                        // fields are reset so the copy does not inherit the source's processing
                        // state.
                        recFat.fat_anno = recNew.fat_anno;
                        recFat.fat_n_doc = recNew.fat_n_doc;
                        recFat.fat_registro = recNew.fat_registro;
                        recFat.fat_status = 0;
                        recFat.fat_invio_hub_pa = null;
                        recFat.fat_status_pa = 0;
                        recFat.fat_status_dt = null;
                        recFat.fat_num_pnota = 0;
                        recFat.fat_num_fe = 0;
                        // This runs after the clamping but before the credit-note branch, so for a
                        // credit note fat_d_diversa keeps the clamped date while fat_d_doc becomes
                        // now.
                        recFat.fat_d_diversa = recFat.fat_d_doc;

                        // Se è una nota di credito su reso da vendita, recupera i depositi per il materiale rientrato
                        if ( value.Data[ 0 ].start_tipo == 0 && value.Data[ 0 ].end_tipo == 0 && value.Data[ 0 ].nota_credito )
                        {
                            recFat.fat_d_doc = DateTime.Now;
                            // fat_mag is replaced before the warehouse causal lookup below, so a
                            // credit note uses the returns causal from the options.
                            recFat.fat_mag = DbUtils.GetImpoOptions( ).dit_mag_resi;
                            recFat.fat_con = DbUtils.GetImpoOptions( ).dit_con_resi;
                            recFat.fat_credito = 1;
                        }

                        // Recupera il record della causale magazzino per verificare se bisogna duplicare gli abbinati
                        CauMagaDb cauMag = new CauMagaDb( );
                        // The return value is not checked; if nothing is found, cauMag keeps its
                        // default values, and its cau_gest_seriali still goes into every row's
                        // SerialParam.
                        CauMagaDb.Search( ref cmd_new, recFat.fat_mag, ref cauMag, false, false );

                        // Scrive la testata del nuovo documento
                        DbUtils.SqlWrite( ref cmd_new, FattureDb.Write, 0, ref recFat, ref result, false, false );

                        // Recupera la nuova testata in modo da avere tutti i campi valorizzati, auto attributo rowversion
                        if ( !FattureDb.Search( ref cmd_new, recFat.fat_anno, recFat.fat_tipo, recFat.fat_n_doc, ref recFat, true, false ) )
                            throw new RsaException( RsaException.DeletedMsg, RsaException.DeletedErr );

                        // Legge e duplica l'abbinato di intestazione
                        List<FatIntegrazioniDb> integNew = null;

                        // Header-level integrations are the rows with a zero insertion time on
                        // PostgreSQL; on other databases the next statement replaces this text
                        // with a check for null insertion date and time.
                        cmd_fat.CommandText = DbUtils.QueryAdapt(@"
                            SELECT * 
                            FROM admin.fatinteg
                            WHERE itg_anno = ? AND itg_tipo = ? AND itg_n_doc = ? AND itg_t_ins = '00:00:00'
                            " );

                        if ( DbUtils.GetStartupOptions( ).DbType != (int)RsaDbType.POSTGRESQL_DB )
                            cmd_fat.CommandText = DbUtils.QueryAdapt(@"
                                SELECT * 
                                FROM admin.fatinteg
                                WHERE itg_anno = ? AND itg_tipo = ? AND itg_n_doc = ? AND itg_t_ins IS NULL AND itg_d_ins IS NULL
                                " );

                        // OdbcCommand binds '?' placeholders by position, so the parameters must
                        // be added in the order anno, tipo, num.
                        cmd_fat.Parameters.Clear( );
                        cmd_fat.Parameters.Add( "anno", OdbcType.Int ).Value = value.Data[ 0 ].start_anno;
                        cmd_fat.Parameters.Add( "tipo", OdbcType.SmallInt ).Value = value.Data[ 0 ].start_tipo;
                        cmd_fat.Parameters.Add( "num", OdbcType.Int ).Value = start_num;

                        // Each reader is closed before cmd_fat is reused, because the connection
                        // cannot run another command while a reader is open.
                        OdbcDataReader rdrFat = cmd_fat.ExecuteReader( );

                        // The list is created only when a record is read, so integNew stays null
                        // when the source has no header integrations.
                        while ( rdrFat.Read( ) )
                        {
                            FatIntegrazioniDb integFat = new FatIntegrazioniDb( );
                            DbUtils.SqlRead( ref rdrFat, ref integFat );

                            if ( integNew == null )
                                integNew = new List<FatIntegrazioniDb>( );

                            integNew.Add( integFat );
                        }

                        rdrFat.Close( );

                        if ( integNew != null )
                        {
                            // New codes continue from the highest itg_codice in the target year.
                            // For example, a maximum of 57 gives 58 and then 59; COALESCE turns an
                            // empty table into 0, so the first code is 1.
                            Int32 newInteg = 1;
                            cmd_new.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(itg_codice),0) AS codice FROM admin.fatinteg WHERE itg_anno = ?" );

                            cmd_new.Parameters.Clear( );
                            cmd_new.Parameters.Add( "anno", OdbcType.Int ).Value = recFat.fat_anno;

                            newInteg += (Int32) cmd_new.ExecuteScalar( ); // Int32 perchè è esibito con valori fino a 2.147.483.647

                            foreach ( FatIntegrazioniDb item in integNew )
                            {
                                Object nullParm = null;
                                FatIntegrazioniDb integItem = item;

                                // Only the key fields are changed to point at the new header, and
                                // every other integration field is copied as read.
                                integItem.itg_codice = newInteg;
                                integItem.itg_anno = recFat.fat_anno;
                                integItem.itg_tipo = recFat.fat_tipo;
                                integItem.itg_n_doc = recFat.fat_n_doc;

                                DbUtils.SqlWrite( ref cmd_new, FatIntegrazioniDb.Write, 0, ref integItem, ref nullParm );

                                // integItem is passed by ref to SqlWrite, so the next code follows
                                // the value it holds after the write.
                                newInteg = integItem.itg_codice + 1;
                            }

                            // The list is cleared rather than set to null, so from here on
                            // integNew is non-null and the row loop reuses it.
                            integNew.Clear( );
                        }

                        // Legge e duplica le righe del documento sorgente
                        List<FatRowDb> rowsNew = null;

                        // Rows are read in order of insertion date and time, and they are written
                        // in that same order.
                        sWhere = DbUtils.QueryAdapt(@"
                            SELECT * 
                            FROM admin.fatrow2
                            WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ?
                            ORDER BY rig_anno, rig_tipo, rig_n_doc, rig_d_ins, rig_t_ins
                            " );

                        cmd_fat.CommandText = sWhere;

                        cmd_fat.Parameters.Clear( );
                        cmd_fat.Parameters.Add( "anno", OdbcType.Int ).Value = value.Data[ 0 ].start_anno;
                        cmd_fat.Parameters.Add( "tipo", OdbcType.SmallInt ).Value = value.Data[ 0 ].start_tipo;
                        cmd_fat.Parameters.Add( "num", OdbcType.Int ).Value = start_num;

                        rdrFat = cmd_fat.ExecuteReader( );

                        while ( rdrFat.Read( ) )
                        {
                            FatRowDb rowFat = new FatRowDb( );
                            // The field list from FatRowDb.GetJoinExcludeFields is passed to
                            // SqlRead for every row read from fatrow2.
                            DbUtils.SqlRead( ref rdrFat, ref rowFat, FatRowDb.GetJoinExcludeFields( ) );

                            if ( rowsNew == null )
                                rowsNew = new List<FatRowDb>( );

                            rowsNew.Add( rowFat );
                        }

                        // All rows are loaded before any write, so cmd_fat is free inside the loop
                        // for the serial and integration reads.
                        rdrFat.Close( );

                        // Salva le righe
                        if ( rowsNew != null )
                        {
                            foreach ( FatRowDb rowFat in rowsNew )
                            {
                                FatRowDb rowNew = rowFat;
                                SerialParam mParam = new SerialParam( );

                                // recupera gli abbinati dei singoli seriali
                                List<SerialEdit> arr_ser = null;
                                // The serial check uses the target type in recFat.fat_tipo. Serial
                                // entries with a non-zero deposit are moved to cod_dep when one
                                // was given, and entries with deposit 0 keep it.
                                if ( SerialsDb.TestSerialsForDoc( recFat.fat_tipo ) )
                                {
                                    // rowNew still carries the source keys here, since they are
                                    // replaced only further down, so the serials are read from the
                                    // source document.
                                    FatSerialDb.ReadSerialFat( ref cmd_fat, rowNew, ref arr_ser );

                                    if ( arr_ser != null )
                                        if ( value.Data[ 0 ].cod_dep != 0 )
                                            foreach ( SerialEdit item in arr_ser )
                                                if ( item.dep != 0 )
                                                    item.dep = value.Data[ 0 ].cod_dep;
                                }

                                // sheet and row are both 0, and the serial-management flag comes
                                // from the warehouse causal found above.
                                mParam.sheet = 0;
                                mParam.row = 0;
                                mParam.gest = cauMag.cau_gest_seriali;
                                mParam.arr_ser = arr_ser;

                                // Year, type and number are moved to the target, while rig_d_ins
                                // and rig_t_ins stay as read, because they are needed to find this
                                // row's integrations.
                                rowNew.rig_anno = recFat.fat_anno;
                                rowNew.rig_tipo = recFat.fat_tipo;
                                rowNew.rig_n_doc = recFat.fat_n_doc;

                                /* Per le bolle di consegna mette tutto in sospeso */
                                if ( rowNew.rig_tipo == 9 || rowNew.rig_tipo == 7 || rowNew.rig_tipo == 6 )
                                {
                                    rowNew.rig_qevasa = 0;
                                    rowNew.rig_colli_evasi = 0;
                                }

                                /* Se c'è comunque un magazzino di destinazione lo forza a quello passato come paramentro */
                                if ( rowNew.rig_dep != 0 )
                                    if ( value.Data[ 0 ].cod_dep != 0 )
                                        rowNew.rig_dep = value.Data[ 0 ].cod_dep;

                                // The row is written to the target with its serial parameters.
                                DbUtils.SqlWrite( ref cmd_new, FatRowDb.Write, 0, ref rowNew, ref mParam );

                                // Legge e duplica l'abbinato riga articolo se esiste
                                cmd_fat.CommandText = DbUtils.QueryAdapt(@"
                                    SELECT * 
                                    FROM admin.fatinteg
                                    WHERE itg_anno = ? AND itg_tipo = ? AND itg_n_doc = ? AND itg_d_ins = ? AND itg_t_ins = ?
                                    ORDER BY itg_anno, itg_tipo, itg_n_doc, itg_d_ins, itg_t_ins
                                    " );

                                // Clearing the list first means each row copies only its own
                                // integrations, never the header's or an earlier row's.
                                if ( integNew != null )
                                    integNew.Clear( );

                                cmd_fat.Parameters.Clear( );
                                // The source keys come from the request and start_num, because
                                // rowNew now holds target keys; only the insertion date and time
                                // are taken from the row.
                                cmd_fat.Parameters.Add( "anno", OdbcType.Int ).Value = value.Data[ 0 ].start_anno;
                                cmd_fat.Parameters.Add( "tipo", OdbcType.SmallInt ).Value = value.Data[ 0 ].start_tipo;
                                cmd_fat.Parameters.Add( "num", OdbcType.Int ).Value = start_num;
                                cmd_fat.Parameters.Add( "@dins", OdbcType.Date ).Value = rowNew.rig_d_ins;
                                cmd_fat.Parameters.Add( "@tins", OdbcType.Time ).Value = rowNew.rig_t_ins;

                                rdrFat = cmd_fat.ExecuteReader( );

                                while ( rdrFat.Read( ) )
                                {
                                    FatIntegrazioniDb integFat = new FatIntegrazioniDb( );
                                    DbUtils.SqlRead( ref rdrFat, ref integFat );

                                    if ( integNew == null )
                                        integNew = new List<FatIntegrazioniDb>( );

                                    integNew.Add( integFat );
                                }

                                rdrFat.Close( );

                                if ( integNew != null )
                                {
                                    Int32 newInteg = 1;
                                    // The maximum is read again for every row, so codes written
                                    // for the header and earlier rows are counted, and new codes
                                    // never repeat within the target year.
                                    cmd_new.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(itg_codice),0) AS codice FROM admin.fatinteg WHERE itg_anno = ?" );

                                    cmd_new.Parameters.Clear( );
                                    cmd_new.Parameters.Add( "anno", OdbcType.Int ).Value = recFat.fat_anno;

                                    newInteg += (Int32) cmd_new.ExecuteScalar( );

                                    foreach ( FatIntegrazioniDb item in integNew )
                                    {
                                        Object nullParm = null;
                                        FatIntegrazioniDb integItem = item;

                                        integItem.itg_codice = newInteg;
                                        // Each integration takes the full key of its new row,
                                        // including the insertion date and time.
                                        integItem.itg_anno = rowNew.rig_anno;
                                        integItem.itg_tipo = rowNew.rig_tipo;
                                        integItem.itg_n_doc = rowNew.rig_n_doc;
                                        integItem.itg_d_ins = rowNew.rig_d_ins;
                                        integItem.itg_t_ins = rowNew.rig_t_ins;

                                        DbUtils.SqlWrite( ref cmd_new, FatIntegrazioniDb.Write, 0, ref integItem, ref nullParm );

                                        newInteg = integItem.itg_codice + 1;
                                    }

                                    integNew.Clear( );
                                }
                            }
                        }

                        // Per le note di credito su reso inserisce gli estremi del docuemnto riferimento
                        if ( value.Data[ 0 ].start_tipo == 0 && value.Data[ 0 ].end_tipo == 0 && value.Data[ 0 ].nota_credito )
                        {
                            // The reference row is added after every copied row, in the same
                            // target document as the credit note.
                            FatRowDb rifRow = new FatRowDb( );

                            FatRowDb.Blank( ref cmd_new, ref rifRow, recFat.fat_tipo, recFat.fat_anno, recFat.fat_n_doc );

                            rifRow.rig_dep = 0;
                            rifRow.rig_art = "";
                            rifRow.rig_qta = 0.0;
                            rifRow.rig_mis = 0;
                            // rig_iva is taken from fat_cod_iva_0 of the re-read new header.
                            rifRow.rig_iva = recFat.fat_cod_iva_0;
                            // GetShowedNumDoc gets the requested source number, not the stored
                            // one, and sourceData is the source date captured before any changes.
                            // Example: register A dated 10/05/2024 gives "... /A Del 10/05/2024".
                            rifRow.rig_newdes = $"Riferimento Fattura N. {DbUtils.GetShowedNumDoc( value.Data[0].start_num )}/{value.Data[0].start_reg} Del {sourceData:dd/MM/yyyy}";

                            SerialParam nullParam = null;
                            DbUtils.SqlWrite( ref cmd_new, FatRowDb.Write, 0, ref rifRow, ref nullParam, false, false );
                        }

                        // Se richiesto, rimuove il documento originale
                        if ( value.Data[ 0 ].start_remove )
                            // Recupera il documento sorgente per la cancellazione
                            if ( FattureDb.Search( ref cmd_fat, value.Data[ 0 ].start_anno, value.Data[ 0 ].start_tipo, start_num, ref recNew, false, false ) )
                            {
                                // The source header is read again with cmd_fat into recNew and
                                // deleted through the source connection only if it is found; if it
                                // is missing, nothing is done.
                                result = 0;
                                DbUtils.SqlWrite( ref cmd_fat, FattureDb.Write, DbMessage.DB_DELETE, ref recNew, ref result, false, false );
                            }

                        // The target connection is closed first, then the source one; the using
                        // blocks dispose both in any case.
                        conn_new.Close( );

                        conn_fat.Close( );

                        // Legge il responso della creazione della nuova testata
                        FacileJson<FattureDb> response = new FacileJson<FattureDb>( );

                        // Data is checked for null because the new FacileJson's initial state is
                        // not set here.
                        if ( response.Data == null )
                            response.Data = new List<FattureDb>( );

                        // recFat is the header as re-read from the target after the write, so the
                        // response contains the values that were stored.
                        response.Data.Add( recFat ); /* Always one record */
                        response.RecordsTotal++;

                        return response;
                    }
            }
            catch ( RsaException exc ) // Eccezione applicativa
            {
                // The application error code, message and stack trace go into the 500 response
                // body.
                RsaResponse exception = new RsaResponse( ExceptionsType.RSA_EXCEPTION, exc.GetError( ), exc.Message, exc.GetStackTrace( ) );

                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exception );
            }
            catch ( OdbcException exc )
            {
                // The native code of the first ODBC error is used, or 0 when the exception lists
                // no errors.
                Int32 err = 0;

                if ( exc.Errors.Count > 0 )
                    err = exc.Errors[ 0 ].NativeError;

                RsaResponse exception = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, err, exc.Message, exc.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exception );
            }
            catch ( HttpResponseException exc )
            {
                // An HttpResponseException raised inside the try block is logged and rethrown
                // unchanged, so its original status code is kept.
                Log.Error( "Generata HttpResponseException non gestita : " + exc.GetType( ).FullName + ": " + exc.Message + "\n" +
                           exc.StackTrace + "\n\n" );

                throw;
            }
            catch ( Exception exc )
            {
                // Any other exception becomes a 500 response with error code 0.
                RsaResponse exception = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exception );
            }
        }
    }
}
