/*
 * Holds one row of item data for a load operation, with descriptive fields, a movement record and
 * purchase-history arrays. The constructor fills every field with a non-null default, so code that
 * reads a new row finds no null strings, collections or arrays.
 */
using FacileWebApiService.Controller;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System;
using System.Collections.Generic;

namespace FacileWebApiService.Controller
{
    public class CaricoRow
    {
        public string ana_codice { get; set; }
        public string ana_desc1 { get; set; }
        public int mis_codice { get; set; }
        public string mis_desc { get; set; }
        public string mis_abbr { get; set; }
        public int mer_codice { get; set; }
        public string mer_desc { get; set; }
        public string mer_abbr { get; set; }
        public int iva_codice { get; set; }
        public string iva_desc { get; set; }
        public int rep_codice { get; set; }
        public string rep_desc { get; set; }
        public int mar_codice { get; set; }
        public string mar_desc { get; set; }
        public int sta_codice { get; set; }
        public string sta_desc { get; set; }
        public string ana_cod_fornitore { get; set; }
        public string ana_gruppo { get; set; }
        public string ana_sottog { get; set; }
        public bool ana_gest_lotti { get; set; }
        public bool ana_gest_seriali { get; set; }
        public string bar_barcode { get; set; }
        public MovimentiDb mov { get; set; }
        public double tot_tara { get; set; }
        public string price_label { get; set; }
        public bool ana_new { get; set; }
        //Campi aggiunti extra
        public DateTime?[] data_ult_acquisto { get; set; }
        public double[] prezzo_ult_acquisto { get; set; }

        public CaricoRow() {
            // Text fields start as empty strings and numeric codes as 0, so a new row reads as
            // blank rather than null.
            ana_codice = "";
            ana_desc1 = "";
            mis_codice = 0;
            mis_desc = "";
            mis_abbr = "";
            mer_codice = 0;
            mer_desc = "";
            mer_abbr = "";
            iva_codice = 0;
            iva_desc = "";
            rep_codice = 0;
            rep_desc = "";
            mar_codice = 0;
            mar_desc = "";
            sta_codice = 0;
            sta_desc = "";
            ana_cod_fornitore = "";
            ana_gruppo = "";
            ana_sottog = "";
            // Lot and serial tracking take their starting values from the options returned by
            // DbUtils.GetImpoOptions(), which is called once for each flag when the row is
            // created.
            ana_gest_lotti = DbUtils.GetImpoOptions().dit_usa_lotti;
            ana_gest_seriali = DbUtils.GetImpoOptions().dit_gest_seriali;
            bar_barcode = "";
            tot_tara = 0;
            // The default label names the last purchase price, matching the contents of
            // prezzo_ult_acquisto.
            price_label = "ULT. PREZZO ACQUISTO";
            ana_new = false;

            mov = new MovimentiDb();
            // Ensures mov.serials is a list, so callers can add serial numbers without checking
            // for null first.
            if (mov.serials == null) {
                mov.serials = new List<string>();
            }

            // Both history arrays have exactly four slots: dates start as null and prices as 0
            // until they are filled.
            data_ult_acquisto = new DateTime?[4];
            prezzo_ult_acquisto = new double[4];

        }
    }
}
