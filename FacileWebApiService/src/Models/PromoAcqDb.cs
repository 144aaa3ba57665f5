/*
 * Holds one record of pra_ fields as plain properties, with no query or write code of its own. Its
 * only behaviour is in the constructor, which passes the new instance by reference to
 * DbUtils.Initialize.
 */
using FacileWebApiService.Helpers;
using System;

namespace FacileWebApiService.Models {
	public class PromoAcqDb {
		public short pra_flag {
            get;
            set;
        }
		public int pra_codice {
            get;
            set;
        }
		public DateTime? pra_start {
            get;
            set;
        }
		public DateTime? pra_stop {
            get;
            set;
        }
		public DateTime? pra_start_ces {
            get;
            set;
        }
		public DateTime? pra_stop_ces {
            get;
            set;
        }
		public int pra_forn {
            get;
            set;
        }
		public string pra_art {
            get;
            set;
        }
		public double pra_prezzo {
            get;
            set;
        }
		public int pra_prt {
            get;
            set;
        }
		public int pra_alldep {
            get;
            set;
        }
		public string pra_user {
            get;
            set;
        }
		public DateTime? pra_last_update {
            get;
            set;
        }
		public int pra_pah {
            get;
            set;
        }
		public float pra_sco1 {
            get;
            set;
        }
		public float pra_sco2 {
            get;
            set;
        }
		public float pra_sco3 {
            get;
            set;
        }
		public float pra_sco4 {
            get;
            set;
        }
		public float pra_sco5 {
            get;
            set;
        }
		public float pra_sco6 {
            get;
            set;
        }
		public float pra_sco7 {
            get;
            set;
        }
		public double pra_scoval {
            get;
            set;
        }
		public double pra_scomer {
            get;
            set;
        }
		public string pra_unused {
            get;
            set;
        }
		/// <summary>
		/// The instance goes through a local because this cannot be passed by ref in a class. The
		/// call runs before any object initializer the caller writes, so values the caller sets are
		/// applied after it.
		/// </summary>
		public PromoAcqDb() {
            PromoAcqDb self = this;
            DbUtils.Initialize(ref self, false);
		}
	}
}
