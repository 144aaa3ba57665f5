/*
 * Turns the boxes picked for an order into new documents. Write checks the order named by a
 * PrelieviInfo, reads its picked lines from admin.prelebox and opens new documents of the
 * requested type, one in all or one per box. It moves each picked line into them while updating
 * the order row it came from, then updates and may close the order, deletes the picked lines and
 * recalculates the new documents. DocBoxInfo ties each new document to the box it was opened for,
 * and the new numbers are returned in info.doc_desc. A failed lookup or check throws RsaException
 * at that point.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;

namespace FacileWebApiService.Controller {
	/// <summary>
	/// Key of a document opened by Write, with the box of the picked line that opened it, so later
	/// lines of the same box find it.
	/// </summary>
	public class DocBoxInfo {
		public int doc_anno {
			get;
			set;
		}
		public short doc_tipo {
			get;
			set;
		}
		public int doc_num {
			get;
			set;
		}
		public int doc_box {
			get;
			set;
		}
	}

	/// <summary>
	/// Request and result of Write: doc_anno, doc_tipo and doc_num name the order, doc_chiudi 1
	/// asks to close it, doc_desc is filled with the documents made.
	/// </summary>
	public class PrelieviInfo {
		public int doc_anno {
			get;
			set;
		}
		public short doc_tipo {
			get;
			set;
		}
		public int doc_num {
			get;
			set;
		}
		public DateTime? doc_data {
			get;
			set;
		}
		public short doc_chiudi {
			get;
			set;
		}
		public List<String> doc_desc {
			get;
			set;
		}
		/// <summary>
		/// True puts every picked line into the first document opened; false opens one document per
		/// distinct box.
		/// </summary>
		public bool doc_unico { get; set; } = true;

		/// <summary>
		/// tipo is the type of the documents to open. joined is not read in this method.
		/// </summary>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref PrelieviInfo info, ref short tipo, bool joined = false) {
			if(info.doc_num == 0) {
				throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
			}

			// Year 0 means the company year from the current options.
			if(info.doc_anno == 0) {
				info.doc_anno = DbUtils.GetImpoOptions().dit_anno;
			}

			FattureDb head = new FattureDb();

			if(!FattureDb.Search(ref cmd, info.doc_anno, info.doc_tipo, info.doc_num, ref head)) {
				throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
			}

			// Only orders with status 1 or 4 can be picked; any other status throws before
			// anything is written.
			if(head.fat_status != 1 && head.fat_status != 4) {
				throw new RsaException(RsaException.StatusMsg, RsaException.StatusErr);
			}

			// The order is written twice with option 2, read again in between so the second write
			// starts from the stored record.
			short o = 2;
			FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref head, ref o);

			if(!FattureDb.Search(ref cmd, info.doc_anno, info.doc_tipo, info.doc_num, ref head)) {
				throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
			}

			o = 2;
			FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref head, ref o);

			List<PrelieviBoxDb> list = new List<PrelieviBoxDb>();

			// Picked records with the same order row, article, box, lot, expiry, batch, origin,
			// description and substitution flag become one line, with quantities, packs and
			// packaging tare summed and the records counted.
			cmd.CommandText = DbUtils.QueryAdapt(@"
			SELECT prl_tipo, prl_n_doc, prl_d_ins, prl_t_ins, prl_art, prl_box, prl_lotto, prl_scadenza, prl_partita, prl_origine, prl_desc, prl_sostituzione, SUM(prl_qta) AS prl_qta, SUM(prl_colli) AS prl_colli, COUNT(*) AS numrec, SUM(prl_tara_imballo) AS prl_tara_imballo
			FROM admin.prelebox WHERE prl_anno IN (0, ?) AND  prl_tipo = ? AND prl_n_doc = ?
			GROUP BY prl_tipo, prl_n_doc, prl_d_ins, prl_t_ins, prl_art, prl_box, prl_lotto, prl_scadenza, prl_partita, prl_origine, prl_desc, prl_sostituzione");

			cmd.Parameters.Clear();
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = info.doc_anno;
			cmd.Parameters.Add("@type", OdbcType.SmallInt).Value = info.doc_tipo;
			cmd.Parameters.Add("@ndoc", OdbcType.Int).Value = info.doc_num;
			OdbcDataReader dtrd = cmd.ExecuteReader();
			while(dtrd.Read()) {
				PrelieviBoxDb row = new PrelieviBoxDb() {
					prl_tipo = dtrd.GetInt16(dtrd.GetOrdinal("prl_tipo")),
					prl_n_doc = dtrd.GetInt32(dtrd.GetOrdinal("prl_n_doc")),
					prl_t_ins = dtrd.IsDBNull(dtrd.GetOrdinal("prl_t_ins")) ? (TimeSpan?) null : dtrd.GetTime(dtrd.GetOrdinal("prl_t_ins")),
					prl_d_ins = dtrd.IsDBNull(dtrd.GetOrdinal("prl_d_ins")) ? (DateTime?) null : dtrd.GetDate(dtrd.GetOrdinal("prl_d_ins")),
					prl_art = dtrd.GetString(dtrd.GetOrdinal("prl_art")).Trim(),
					prl_desc = dtrd.GetString(dtrd.GetOrdinal("prl_desc")).Trim(),
					prl_box = dtrd.GetInt32(dtrd.GetOrdinal("prl_box")),
					prl_lotto = dtrd.GetString(dtrd.GetOrdinal("prl_lotto")).Trim(),
					prl_scadenza = dtrd.IsDBNull(dtrd.GetOrdinal("prl_scadenza")) ? (DateTime?) null : dtrd.GetDate(dtrd.GetOrdinal("prl_scadenza")),
					prl_partita = dtrd.GetInt32(dtrd.GetOrdinal("prl_partita")),
					prl_origine = dtrd.GetInt32(dtrd.GetOrdinal("prl_origine")),
					prl_qta = dtrd.GetDouble(dtrd.GetOrdinal("prl_qta")),
					prl_colli = Convert.ToInt32(dtrd.GetValue(dtrd.GetOrdinal("prl_colli"))),
					prl_tara_imballo = dtrd.GetFloat(dtrd.GetOrdinal("prl_tara_imballo"))
				};

				// The summed tare becomes an average per record, e.g. 0.5 + 0.5 + 0.6 over 3
				// records gives 0.533, stored as 0.53.
				int num = Convert.ToInt32(dtrd.GetValue(dtrd.GetOrdinal("numrec")));

				if (num > 0) {
					row.prl_tara_imballo = (float) Math.Round(row.prl_tara_imballo / num, 2, MidpointRounding.AwayFromZero);
				}

				row.prl_sostituzione = false;

				// The substitution column is read as Int16 (nonzero is true) or Boolean; any other
				// type leaves it false.
				Type t = dtrd.GetFieldType(dtrd.GetOrdinal("prl_sostituzione"));
				if(t != null) {
					switch(t.Name) {
						case "Int16": {
								row.prl_sostituzione = dtrd.GetInt16(dtrd.GetOrdinal("prl_sostituzione")) != 0;
								break;
							}
						case "Boolean": {
								row.prl_sostituzione = dtrd.GetBoolean(dtrd.GetOrdinal("prl_sostituzione"));
								break;
							}
					}
				}

				list.Add(row);
			}

			dtrd.Close();

			// An order with no picked lines throws, so no document is opened for it.
			if(list.Count == 0) {
				throw new RsaException(RsaException.NessunPrelievoMsg, RsaException.NessunPrelievoErr);
			}

			List<FattureDb> doca = new List<FattureDb>();
			List<DocBoxInfo> docb = new List<DocBoxInfo>();

			// found true means a new document is needed. With doc_unico false and boxes 1, 2, 1,
			// the lines go to two documents and the third line joins the first; with doc_unico
			// true all three go to one.
			foreach(var row in list) {
				short type = 0;
				int ndoc = 0;
				bool found = true;
				foreach(var x in docb) {
					if(x.doc_box == row.prl_box || info.doc_unico) {
						type = x.doc_tipo;
						ndoc = x.doc_num;
						found = false;
						break;
					}
				}

				if(found) {
					o = 0;
					FattureDb doc = new FattureDb();
					ClientiDb cli = new ClientiDb();
					FattureDb.Blank(ref cmd, ref doc, tipo);
					if (!ClientiDb.Search(ref cmd, head.fat_inte, ref cli)) {
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					}

					// For a DDT the client's causal, when set, replaces the one Blank gave.
					if (tipo == (short)DocTipo.TIPO_DDT && cli.cli_cau != 0) {
						doc.fat_mag = cli.cli_cau;
					}

					doc.fat_rel = 0;
					doc.fat_inte = head.fat_inte;
					doc.fat_dest = head.fat_dest;
					doc.fat_d_doc = DateTime.Now;
					doc.fat_prot_ord = "" + DbUtils.GetShowedNumDoc(head.fat_n_doc) + "/" + DbUtils.GetRegistroFromStoredNumDoc(head.fat_n_doc);
					doc.fat_d_ord = head.fat_d_doc;
					doc.fat_sez = head.fat_sez;
					doc.fat_pag = head.fat_pag;
					doc.fat_ban = head.fat_ban;
					doc.fat_cms = head.fat_cms;
					doc.fat_cco = head.fat_cco;
					doc.fat_sconto = head.fat_sconto;
					doc.fat_listino = head.fat_listino;

					doc.fat_spese = cli.cli_spese;
					doc.fat_bolli = cli.cli_bolli;
					// The order's carrier wins over the client's; with a carrier and no packaging
					// or transport, the records searched by code 1 fill them.
					doc.fat_vet_0 = (head.fat_vet_0 != 0) ? head.fat_vet_0 : cli.cli_vet;
					doc.fat_imb = head.fat_imb;
                    doc.fat_tra = head.fat_tra;
                    if (doc.fat_vet_0 != 0 && doc.fat_imb == 0) {
                        ImballiDb imb = new ImballiDb();
                        ImballiDb.Search(ref cmd, 1, ref imb);
                        doc.fat_imb = imb.imb_codice;
                    }
                    if (doc.fat_vet_0 != 0 && doc.fat_tra == 0) {
                        TrasportiDb tra = new TrasportiDb();
                        TrasportiDb.Search(ref cmd, 1, ref tra);
                        doc.fat_tra = tra.tra_codice;
                    }
                    if (doc.fat_tipo != 0 && doc.fat_tipo != 7 && doc.fat_tipo != 6 && doc.fat_tipo != 3) {
						doc.fat_rag = cli.cli_ragg;
					}

					if (DbUtils.GetOperatore() != null) {
						doc.fat_tab_ope = DbUtils.GetOperatore().tab_tipo;
						doc.fat_cod_ope = DbUtils.GetOperatore().tab_codice;
					}
					else {
						doc.fat_tab_ope = 0;
						doc.fat_cod_ope = 0;
					}

					// The new document is dated now, so when the current year differs from the
					// company year it throws before inserting.
					if (DbUtils.GetImpoOptions().dit_anno != doc.fat_d_doc.Year) {
						throw new RsaException(RsaException.InvalidAnnoMsg, RsaException.InvalidAnnoErr);
					}
					
					FattureDb.Write(ref cmd, DbMessage.DB_INSERT, ref doc, ref o);

					doca.Add(doc);

					DocBoxInfo bi = new DocBoxInfo();
					bi.doc_anno = doc.fat_anno;
					bi.doc_tipo = doc.fat_tipo;
					bi.doc_num = doc.fat_n_doc;
					bi.doc_box = row.prl_box;
					docb.Add(bi);

					type = doc.fat_tipo;
					ndoc = doc.fat_n_doc;
				}

				SerialParam serial = null;

				FatRowDb rowdoc = new FatRowDb();

				// Each picked line must match an order row by year, type, number and insertion
				// date and time; the line's own year is used when set, else the order's.
				if (!FatRowDb.Search(ref cmd, (row.prl_anno != 0) ? row.prl_anno : info.doc_anno, row.prl_tipo, row.prl_n_doc, row.prl_d_ins, row.prl_t_ins, ref rowdoc)) {
					throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
				}

				// A different article is accepted only on a line marked as substitution.
				if (rowdoc.rig_art.Trim() != row.prl_art.Trim() && !row.prl_sostituzione) {
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
				}

				// Same article: the order row is rewritten with the picked quantity, packs and
				// tare added to what it has already fulfilled.
				if (rowdoc.rig_art.Trim() == row.prl_art.Trim()) {
					rowdoc.rig_qevasa += row.prl_qta;
					rowdoc.rig_colli_evasi += row.prl_colli;
					rowdoc.rig_tara_imballo = row.prl_tara_imballo;

					FatRowDb.Write(ref cmd, DbMessage.DB_REWRITE, ref rowdoc, ref serial);
				}
				else {
					// Substituted article: the order row is not rewritten; the new row takes price
					// and discounts from the order's price list (or the default one), zero when
					// the article is not listed.
					ListiniDb lis = new ListiniDb();
					if (ListiniDb.Search(ref cmd, row.prl_art, (head.fat_listino != 0) ? head.fat_listino : DbUtils.GetImpoOptions().dit_listino, ref lis)) {

						rowdoc.rig_prezzo = lis.lis_prezzo;
						rowdoc.rig_sconto1 = lis.lis_sco1;
						rowdoc.rig_sconto2 = lis.lis_sco2;
						rowdoc.rig_sconto3 = lis.lis_sco3;
						rowdoc.rig_sconto4 = lis.lis_sco4;
						rowdoc.rig_sconto5 = lis.lis_sco5;
						rowdoc.rig_sconto6 = lis.lis_sco6;
						rowdoc.rig_sconto7 = lis.lis_sco7;
						rowdoc.rig_scomerce = 0;
						rowdoc.rig_scovalore = 0;
					}
					else {
						rowdoc.rig_prezzo = 0;
						rowdoc.rig_sconto1 = 0;
						rowdoc.rig_sconto2 = 0;
						rowdoc.rig_sconto3 = 0;
						rowdoc.rig_sconto4 = 0;
						rowdoc.rig_sconto5 = 0;
						rowdoc.rig_sconto6 = 0;
						rowdoc.rig_sconto7 = 0;
						rowdoc.rig_scomerce = 0;
						rowdoc.rig_scovalore = 0;
					}

					rowdoc.rig_art = row.prl_art;
					rowdoc.rig_newdes = row.prl_desc;
				}

				// The same row object is then retargeted to the new document, with the picked
				// quantity and nothing fulfilled, and inserted as a new row.
				rowdoc.rig_tipo = type;
				rowdoc.rig_n_doc = ndoc;
				rowdoc.rig_qevasa = 0;
				rowdoc.rig_tara_altre = 0;
				rowdoc.rig_qta = row.prl_qta;
				rowdoc.rig_colli = row.prl_colli;
				rowdoc.rig_box = row.prl_box;
				rowdoc.rig_num_car = row.prl_partita;
				rowdoc.rig_lotto = row.prl_lotto;
				rowdoc.rig_scadenza = row.prl_scadenza;
				if(row.prl_origine != 0) {
					rowdoc.rig_tab_col = 16;
					rowdoc.rig_cod_col = row.prl_origine;
				}

				rowdoc.Recalc(ref cmd);

				FatRowDb.Write(ref cmd, DbMessage.DB_INSERT, ref rowdoc, ref serial);
			}


			// The status from CheckOrderStatus is written with DB_REWRITE after an update with
			// option 1, the order being read again before each write.
			short prog = FattureDb.CheckOrderStatus(ref cmd, head);
			if (!FattureDb.Search(ref cmd, head.fat_anno, head.fat_tipo, head.fat_n_doc, ref head)) {
				throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
			}
			o = 1;
			FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref head, ref o);

			if (!FattureDb.Search(ref cmd, info.doc_anno, info.doc_tipo, info.doc_num, ref head)) {
				throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
			}
			o = prog;
			FattureDb.Write(ref cmd, DbMessage.DB_REWRITE, ref head, ref o);

			// The order is closed when asked, or always when its fat_rag is 0.
			if (info.doc_chiudi == 1 || head.fat_rag == 0) {
				o = 0;
				if (!FattureDb.Search(ref cmd, info.doc_anno, info.doc_tipo, info.doc_num, ref head)) {
					throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
				}
				FattureDb.Write(ref cmd, DbMessage.DB_CHIUDI, ref head, ref o);
			}


			list.Clear();

			// All picked records of the order, ungrouped, are read again so each one can be
			// deleted.
			cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.prelebox WHERE prl_anno IN (0, ?) AND prl_tipo = ? AND prl_n_doc = ?");
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = info.doc_anno;
			cmd.Parameters.Add("@type", OdbcType.SmallInt).Value = info.doc_tipo;
			cmd.Parameters.Add("@nudoc", OdbcType.Int).Value = info.doc_num;
			dtrd = cmd.ExecuteReader();
			while(dtrd.Read()) {
				PrelieviBoxDb row = new PrelieviBoxDb();
				DbUtils.SqlRead(ref dtrd, ref row);
				list.Add(row);
			}
			dtrd.Close();
			foreach(var row in list) {
				object par = null;
				PrelieviBoxDb rec = row;
				PrelieviBoxDb.Write(ref cmd, DbMessage.DB_DELETE, ref rec, ref par);
			}

			// Only new documents still found with status 0 get their totals recalculated and
			// written.
			foreach(var doc in doca) {
				if(!FattureDb.Search(ref cmd, doc.fat_anno, doc.fat_tipo, doc.fat_n_doc, ref head) || head.fat_status != 0) {
					continue;
				}

				o = 1;
				head.FatCalcola(cmd);
				FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref head, ref o);

			}

			// One line per document opened, as shown number/register - Cassa box; with doc_unico
			// it is a single line with the first line's box.
			foreach(var row in docb) {
				if(info.doc_desc == null) {
					info.doc_desc = new List<string>();
				}
				info.doc_desc.Add(string.Format("{0}/{1} - Cassa {2}", DbUtils.GetShowedNumDoc(row.doc_num), DbUtils.GetRegistroFromStoredNumDoc(row.doc_num), row.doc_box));
			}
		}
	}
}
