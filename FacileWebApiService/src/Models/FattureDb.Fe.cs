/*
 * Builds the FatturaPA XML of an invoice from its header, rows, customer and VAT codes, checks the
 * company's e-invoice credit with the hub and posts the XML to it. ExportToXml drives the flow and
 * records each missing datum as an export error instead of stopping. It always writes the XML into
 * xdt.xml_data. Only when no export error was counted and sending is asked does it call
 * GestCreditoFattureElettroniche and post. XmlDatiTras carries options in and error counts,
 * messages, hub number and send time out; a successful send also updates fat and its stored row
 * through the caller's command.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.ViewModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Electronic invoices: the FatturaPA XML of an invoice and its sending through the e-invoice
	/// hub (DigitHub), whose address is the Url of cfg\digithub.json.
	/// </summary>
	public partial class FattureDb
	{
		/// <summary>
		/// Shared by every hub call in the process. A request that takes longer than 60 seconds
		/// throws, and the callers' catch blocks turn that into an RsaException.
		/// </summary>
		private static readonly HttpClient HubClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

		/// <summary>
		/// Every number and date written to the XML uses this culture, so the decimal separator is
		/// always a dot whatever the server's regional settings.
		/// </summary>
		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		/// <summary>
		/// Base address of the e-invoice hub, read from cfg\digithub.json beside the program.
		/// </summary>
		public static string GetDigitHubUrl()
		{
			// The file is read again on every call, so a changed address is used by the next
			// request.
			string file = DbUtils.GetProgramPath() + "\\cfg\\digithub.json";
			if (!File.Exists(file))
				throw new RsaException(RsaException.DigitheraLoginMsg + " - Manca cfg\\digithub.json", RsaException.DigitheraLoginErr);
			JObject cfg = JObject.Parse(File.ReadAllText(file));
			// A missing Url becomes empty and throws below. A trailing slash is removed so paths
			// such as /credito/ and /invio can be appended directly.
			string url = ((string)cfg["Url"] ?? "").Trim().TrimEnd('/');
			if (string.IsNullOrWhiteSpace(url))
				throw new RsaException(RsaException.DigitheraLoginMsg + " - Url non impostato", RsaException.DigitheraLoginErr);
			return url;
		}

		/// <summary>
		/// Company identifier for the hub: the trimmed VAT number when filled, else the trimmed tax
		/// code, else empty.
		/// </summary>
		private static string CompanyVatCode()
		{
			DitteDb dit = DbUtils.GetImpoOptions();
			return string.IsNullOrWhiteSpace(dit.dit_piva) ? (dit.dit_codfis ?? "").Trim() : dit.dit_piva.Trim();
		}

		/// <summary>
		/// Asks the hub for the company's e-invoice credit. Returns the credit (bought, used,
		/// offered, left and the hub password), the transmission data with the answer's status and
		/// test flag, whether the credit covers richiesti more invoices, the HTTP status and the
		/// hub's message.
		/// </summary>
		public static async Task<(CreditoFattureElettroniche, XmlDatiTras, bool, HttpStatusCode, string)> GestCreditoFattureElettroniche(OdbcCommand cmd, XmlDatiTras xdt, int richiesti)
		{
			// A null xdt is replaced so the status and test flag can still be returned.
			if (xdt == null)
				xdt = new XmlDatiTras();
			CreditoFattureElettroniche cfe = new CreditoFattureElettroniche();

			// The identifier is escaped because it becomes a path segment.
			string url = GetDigitHubUrl() + "/credito/" + Uri.EscapeDataString(CompanyVatCode());
			HttpResponseMessage resp;
			try
			{
				resp = await HubClient.GetAsync(url).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				// Only transport failures and timeouts land here and become a login error. An
				// answer with any HTTP status is handled below.
				throw new RsaException(RsaException.DigitheraLoginMsg + " - " + ex.Message, RsaException.DigitheraLoginErr);
			}

			// The status is stored before the body is read, so the caller sees it even on a failed
			// answer.
			xdt.ath_status = resp.StatusCode;
			string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
			// A non-200 answer returns an all-zero credit, false and the raw body as the message.
			if (resp.StatusCode != HttpStatusCode.OK)
				return (cfe, xdt, false, resp.StatusCode, body);

			JObject obj = JObject.Parse(body);
			// Missing JSON fields count as zero, an empty password or a false test flag.
			cfe.credito_acq = (int?)obj["acquistati"] ?? 0;
			cfe.credito_uti = (int?)obj["utilizzati"] ?? 0;
			cfe.credito_off = (int?)obj["offerti"] ?? 0;
			cfe.password = (string)obj["password"] ?? "";
			// Residual = bought + offered - used. For example, 100 bought, 5 offered and 90 used
			// leave 15, enough for richiesti up to 15.
			cfe.credito_residuo = cfe.credito_acq + cfe.credito_off - cfe.credito_uti;
			xdt.test = (bool?)obj["test"] ?? false;

			// With richiesti 0, any residual of zero or more is sufficient.
			bool ok = cfe.credito_residuo >= richiesti;
			return (cfe, xdt, ok, resp.StatusCode, ok ? "" : "Credito fatture elettroniche insufficiente");
		}

		private static string Amount(double value)
		{
			// Two decimals, with halves rounded away from zero: 1.125 becomes 1.13 and -1.125
			// becomes -1.13.
			return Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv);
		}

		private static XElement El(string name, object value)
		{
			// Numbers passed here, such as the line counter, are formatted by XElement itself in
			// invariant form.
			return new XElement(name, value);
		}

		/// <summary>
		/// Builds the FatturaPA XML of the invoice fat into xdt.xml_data, listing what is missing
		/// in xml_export_err / xml_export_err_msg. When xdt.send (or force_send) is set and the
		/// XML is complete, the invoice is sent to the hub, if the credit allows it and it was not
		/// sent before (force_send sends again); fat_num_fe and fat_invio_hub_pa are then stored.
		/// Returns true when the XML was built and, if asked, sent.
		/// </summary>
		public static bool ExportToXml(ref OdbcCommand cmd, ref XmlDatiTras xdt, ref FattureDb fat)
		{
			// Company options supply the seller data. They also supply the country used when
			// xdt.naz is blank.
			DitteDb dit = DbUtils.GetImpoOptions();
			if (xdt.xml_export_err_msg == null) xdt.xml_export_err_msg = new List<string>();
			if (xdt.xml_send_err_msg == null) xdt.xml_send_err_msg = new List<string>();
			// Counters and lists are reset so that a reused xdt reports only this run.
			xdt.xml_export_err = 0;
			xdt.xml_send_err = 0;
			xdt.xml_export_err_msg.Clear();
			xdt.xml_send_err_msg.Clear();

			// Local copies of the ref parameters, because local functions cannot capture ref
			// parameters. They point to the same objects.
			XmlDatiTras dt = xdt;
			OdbcCommand command = cmd;

			void ExportError(string msg)
			{
				dt.xml_export_err++;
				dt.xml_export_err_msg.Add(msg);
			}

			// An unconfirmed document is still built, but this error makes the method return false
			// before any send.
			if (fat.fat_status == 0)
				ExportError("Documento non confermato");

			ClientiDb cli = new ClientiDb();
			// Unlike the checks below, a missing customer throws instead of adding an export
			// error.
			if (!ClientiDb.Search(ref cmd, fat.fat_inte, ref cli))
				throw new RsaException(RsaException.ClientiMsg + $" Cod. {fat.fat_inte}", RsaException.ClientiErr);

			// Seller country: xdt.naz when given, else IT when DbUtils.IsItalian accepts the
			// company country, else that country as stored.
			string naz = string.IsNullOrWhiteSpace(xdt.naz) ? (DbUtils.IsItalian(dit.dit_naz) ? "IT" : dit.dit_naz.Trim()) : xdt.naz.Trim();
			// Seller identifier: xdt.codfis when given, else the company VAT number or tax code.
			string codfis = string.IsNullOrWhiteSpace(xdt.codfis) ? CompanyVatCode() : xdt.codfis.Trim();
			string cliNaz = DbUtils.IsItalian(cli.cli_naz) ? "IT" : cli.cli_naz.Trim();
			// A non-blank cli_cod_ipa switches both the version attribute and the transmission
			// format to FPA12, and becomes the recipient code.
			bool pa = !string.IsNullOrWhiteSpace(cli.cli_cod_ipa);
			// Recipient code precedence is xdt.coddst, then cli_cod_ipa, then
			// cli_cod_destinatario, then 0000000 for an Italian customer or XXXXXXX for a foreign
			// one. For example, an Italian customer with neither code gets 0000000, the only code
			// with which PECDestinatario is written.
			string coddst = !string.IsNullOrWhiteSpace(xdt.coddst) ? xdt.coddst.Trim()
				: pa ? cli.cli_cod_ipa.Trim()
				: !string.IsNullOrWhiteSpace(cli.cli_cod_destinatario) ? cli.cli_cod_destinatario.Trim()
				: cliNaz == "IT" ? "0000000" : "XXXXXXX";
			// PEC address: xdt.pec when given, else the customer's.
			string pec = !string.IsNullOrWhiteSpace(xdt.pec) ? xdt.pec.Trim() : (cli.cli_pec ?? "").Trim();

			if (string.IsNullOrWhiteSpace(codfis))
				ExportError("Partita IVA / codice fiscale della ditta mancante");
			if (string.IsNullOrWhiteSpace(dit.dit_desc))
				ExportError("Ragione sociale della ditta mancante");
			if (string.IsNullOrWhiteSpace(cli.cli_piva) && string.IsNullOrWhiteSpace(cli.cli_codfis))
				ExportError("Partita IVA / codice fiscale del cliente mancante");
			if (string.IsNullOrWhiteSpace(cli.cli_indirizzo) || string.IsNullOrWhiteSpace(cli.cli_citta))
				ExportError("Indirizzo del cliente mancante");

			// Righe
			List<FatRowDb> rows = ReadRows(ref cmd, fat);
			// A document without rows is still built with an empty DatiBeniServizi, but it counts
			// as an error.
			if (rows.Count == 0)
				ExportError("Documento senza righe");

			// VAT codes are looked up once each and shared by rows and summary. A code that is not
			// found is cached too, so its error is reported only once.
			Dictionary<int, CodivaDb> ive = new Dictionary<int, CodivaDb>();
			CodivaDb GetIva(int codice)
			{
				if (!ive.TryGetValue(codice, out CodivaDb iva))
				{
					iva = new CodivaDb();
					// Uses the copied command because the local function cannot capture ref cmd.
					if (!CodivaDb.Search(ref command, codice, ref iva))
						ExportError($"Codice IVA {codice} non trovato");
					ive[codice] = iva;
				}
				return iva;
			}

			// Optional tags are passed as null, which XElement skips. Contatti appears only when a
			// phone or e-mail is given, and RegimeFiscale defaults to RF01.
			XElement cedente = new XElement("CedentePrestatore",
				new XElement("DatiAnagrafici",
					new XElement("IdFiscaleIVA", El("IdPaese", naz), El("IdCodice", codfis)),
					string.IsNullOrWhiteSpace(dit.dit_codfis) ? null : El("CodiceFiscale", dit.dit_codfis.Trim()),
					new XElement("Anagrafica", El("Denominazione", (dit.dit_desc ?? "").Trim())),
					El("RegimeFiscale", string.IsNullOrWhiteSpace(dit.dit_cod_regime) ? "RF01" : dit.dit_cod_regime.Trim())),
				new XElement("Sede",
					El("Indirizzo", (dit.dit_indirizzo ?? "").Trim()),
					El("CAP", (dit.dit_cap ?? "").Trim()),
					El("Comune", (dit.dit_citta ?? "").Trim()),
					string.IsNullOrWhiteSpace(dit.dit_prov) ? null : El("Provincia", dit.dit_prov.Trim()),
					El("Nazione", naz)),
				string.IsNullOrWhiteSpace(xdt.tel) && string.IsNullOrWhiteSpace(xdt.email) ? null
					: new XElement("Contatti",
						string.IsNullOrWhiteSpace(xdt.tel) ? null : El("Telefono", xdt.tel.Trim()),
						string.IsNullOrWhiteSpace(xdt.email) ? null : El("Email", xdt.email.Trim())));

			// Both name lines are joined by a space and trimmed, so a blank second line leaves no
			// trailing space.
			string cliDenominazione = ((cli.cli_rag_soc1 ?? "").Trim() + " " + (cli.cli_rag_soc2 ?? "").Trim()).Trim();
			// IdFiscaleIVA is written only for a customer with a VAT number. A foreign customer
			// gets CAP 00000 and no Provincia.
			XElement cessionario = new XElement("CessionarioCommittente",
				new XElement("DatiAnagrafici",
					string.IsNullOrWhiteSpace(cli.cli_piva) ? null : new XElement("IdFiscaleIVA", El("IdPaese", cliNaz), El("IdCodice", cli.cli_piva.Trim())),
					string.IsNullOrWhiteSpace(cli.cli_codfis) ? null : El("CodiceFiscale", cli.cli_codfis.Trim()),
					new XElement("Anagrafica", El("Denominazione", cliDenominazione))),
				new XElement("Sede",
					El("Indirizzo", (cli.cli_indirizzo ?? "").Trim()),
					El("CAP", cliNaz == "IT" ? (cli.cli_cap ?? "").Trim() : "00000"),
					El("Comune", (cli.cli_citta ?? "").Trim()),
					cliNaz == "IT" && !string.IsNullOrWhiteSpace(cli.cli_prov) ? El("Provincia", cli.cli_prov.Trim()) : null,
					El("Nazione", cliNaz)));

			XElement beni = new XElement("DatiBeniServizi");
			// Lines are numbered from 1 in the order ReadRows returns them.
			int linea = 0;
			foreach (FatRowDb rig in rows)
			{
				CodivaDb iva = GetIva(rig.rig_iva);
				linea++;
				// Quantity = stored quantity times both coefficients, with a zero coefficient
				// counting as 1. For example, qta 3, coef 2 and coef2 0 give 6.
				double qta = rig.rig_qta * (rig.rig_coef_mol.TestIfZero() ? 1 : rig.rig_coef_mol) * (rig.rig_coef_mol2.TestIfZero() ? 1 : rig.rig_coef_mol2);
				// Unit price = row amount / quantity, or the amount itself at zero quantity, with
				// up to eight decimals. For example, amount 10 over quantity 6 gives 1.66666667.
				// Natura is written only for a zero rate and defaults to N2.2.
				beni.Add(new XElement("DettaglioLinee",
					El("NumeroLinea", linea),
					string.IsNullOrWhiteSpace(rig.rig_art) ? null : new XElement("CodiceArticolo", El("CodiceTipo", "INTERNO"), El("CodiceValore", rig.rig_art.Trim())),
					El("Descrizione", string.IsNullOrWhiteSpace(rig.rig_newdes) ? (rig.rig_art ?? "").Trim() : rig.rig_newdes.Trim()),
					El("Quantita", qta.ToString("0.00######", Inv)),
					El("PrezzoUnitario", (qta.TestIfZero() ? rig.rig_importo : rig.rig_importo / qta).ToString("0.00######", Inv)),
					El("PrezzoTotale", Amount(rig.rig_importo)),
					El("AliquotaIVA", Amount(iva.iva_aliq)),
					iva.iva_aliq.TestIfZero() ? El("Natura", string.IsNullOrWhiteSpace(iva.iva_natura) ? "N2.2" : iva.iva_natura.Trim()) : null));
			}

			// The header holds four VAT slots, and code 0 marks an unused one. Taxable per slot =
			// importo + ripartizione, so 100 and 5 give 105.00. EsigibilitaIVA is S with split
			// payment, else I.
			int[] cod = { fat.fat_cod_iva_0, fat.fat_cod_iva_1, fat.fat_cod_iva_2, fat.fat_cod_iva_3 };
			double[] aliq = { fat.fat_aliquota_0, fat.fat_aliquota_1, fat.fat_aliquota_2, fat.fat_aliquota_3 };
			double[] impo = { fat.fat_importo_0 + fat.fat_ripartizione_0, fat.fat_importo_1 + fat.fat_ripartizione_1, fat.fat_importo_2 + fat.fat_ripartizione_2, fat.fat_importo_3 + fat.fat_ripartizione_3 };
			double[] imposta = { fat.fat_importo_iva_0, fat.fat_importo_iva_1, fat.fat_importo_iva_2, fat.fat_importo_iva_3 };
			for (int i = 0; i < 4; i++)
			{
				if (cod[i] == 0)
					continue;
				CodivaDb iva = GetIva(cod[i]);
				beni.Add(new XElement("DatiRiepilogo",
					El("AliquotaIVA", Amount(aliq[i])),
					aliq[i].TestIfZero() ? El("Natura", string.IsNullOrWhiteSpace(iva.iva_natura) ? "N2.2" : iva.iva_natura.Trim()) : null,
					El("ImponibileImporto", Amount(impo[i])),
					El("Imposta", Amount(imposta[i])),
					El("EsigibilitaIVA", fat.fat_split_payment ? "S" : "I")));
			}

			// Shown document number, a slash and the register. For example, shown number 12 in
			// register A gives 12/A.
			string numero = DbUtils.GetShowedNumDoc(fat.fat_n_doc) + "/" + fat.fat_registro;
			// Only the root is in this namespace, with prefix p. The children are created without
			// a namespace and are written unqualified.
			XNamespace ns = "http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2";
			// ProgressivoInvio is xdt.progr_invio in five digits when set, else the shown number
			// left-padded with zeros. TipoDocumento is TD04 when fat_credito is 1, else TD01.
			// DatiPagamento is omitted when fat_tot_pagare.TestIfZero(2) holds.
			XElement root = new XElement(ns + "FatturaElettronica",
				new XAttribute("versione", pa ? "FPA12" : "FPR12"),
				new XAttribute(XNamespace.Xmlns + "p", ns.NamespaceName),
				new XElement("FatturaElettronicaHeader",
					new XElement("DatiTrasmissione",
						new XElement("IdTrasmittente", El("IdPaese", naz), El("IdCodice", codfis)),
						El("ProgressivoInvio", xdt.progr_invio != 0 ? xdt.progr_invio.ToString("00000") : DbUtils.GetShowedNumDoc(fat.fat_n_doc).ToString().PadLeft(5, '0')),
						El("FormatoTrasmissione", pa ? "FPA12" : "FPR12"),
						El("CodiceDestinatario", coddst),
						string.IsNullOrWhiteSpace(pec) || coddst != "0000000" ? null : El("PECDestinatario", pec)),
					cedente,
					cessionario),
				new XElement("FatturaElettronicaBody",
					new XElement("DatiGenerali",
						new XElement("DatiGeneraliDocumento",
							El("TipoDocumento", fat.fat_credito == 1 ? "TD04" : "TD01"),
							El("Divisa", "EUR"),
							El("Data", fat.fat_d_doc.ToString("yyyy-MM-dd", Inv)),
							El("Numero", numero),
							El("ImportoTotaleDocumento", Amount(fat.fat_tot_fattura)))),
					beni,
					fat.fat_tot_pagare.TestIfZero(2) ? null : new XElement("DatiPagamento",
						El("CondizioniPagamento", "TP02"),
						new XElement("DettaglioPagamento",
							El("ModalitaPagamento", "MP05"),
							El("ImportoPagamento", Amount(fat.fat_tot_pagare))))));

			// The declaration is prepended by hand because XElement.ToString leaves it out. This
			// string is what gets base64-encoded for the hub.
			xdt.xml_data = new XDeclaration("1.0", "UTF-8", null) + Environment.NewLine + root.ToString();

			// The XML is already in xml_data here, so a caller can still show it alongside the
			// errors.
			if (xdt.xml_export_err != 0)
				return false;

			// Export-only call: nothing is sent and nothing is stored.
			if (!xdt.send && !xdt.force_send)
				return true;

			void SendError(string msg)
			{
				dt.xml_send_err++;
				dt.xml_send_err_msg.Add(msg);
			}

			// A stored send time blocks a second send unless force_send is set.
			if (fat.fat_invio_hub_pa != null && !xdt.force_send)
			{
				SendError("Fattura già inviata il " + fat.fat_invio_hub_pa.Value.ToString("dd/MM/yyyy HH:mm", Inv));
				return false;
			}

			// Waits synchronously on the credit check, asking for one invoice. A network failure
			// throws; any other problem comes back as a false flag.
			var credito = GestCreditoFattureElettroniche(cmd, xdt, 1).GetAwaiter().GetResult();
			// Same object as xdt, now carrying the hub status and the test flag used in the post.
			xdt = credito.Item2;
			if (!credito.Item3)
			{
				// Insufficient credit gives its own message. Otherwise the hub body is used, or
				// "Hub: risposta" with the numeric status when the body is empty.
				SendError(string.IsNullOrWhiteSpace(credito.Item5) ? $"Hub: risposta {(int)credito.Item4}" : credito.Item5);
				return false;
			}

			// vatCode and fileName both start with country plus identifier, and the file name adds
			// year and stored number. The XML travels as base64 of its UTF-8 bytes. test repeats
			// the hub's own flag.
			JObject post = new JObject
			{
				["vatCode"] = naz + codfis,
				["fileName"] = naz + codfis + "_" + fat.fat_anno + "_" + fat.fat_n_doc + ".xml",
				["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(xdt.xml_data)),
				["test"] = xdt.test
			};
			HttpResponseMessage resp;
			try
			{
				// The hub address is read from the file again for the post.
				resp = HubClient.PostAsync(GetDigitHubUrl() + "/invio", new StringContent(post.ToString(Formatting.None), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
			}
			catch (Exception ex)
			{
				throw new RsaException(RsaException.DigitheraUploadInvoiceMsg + " - " + ex.Message, RsaException.DigitheraUploadInvoiceErr);
			}
			string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
			// On a non-200 answer nothing is stored, and the status and body become the send
			// error.
			if (resp.StatusCode != HttpStatusCode.OK)
			{
				SendError($"Hub: risposta {(int)resp.StatusCode} {body}");
				return false;
			}

			JObject ans = JObject.Parse(body);
			// A missing numero is stored as 0. The send time is the local clock, not a value from
			// the hub.
			fat.fat_num_fe = (int?)ans["numero"] ?? 0;
			fat.fat_invio_hub_pa = DateTime.Now;
			xdt.xml_num_fe = fat.fat_num_fe;
			xdt.xml_data_invio = fat.fat_invio_hub_pa;

			// Stored through the caller's command with the header key. fat_last_update is set by
			// the database but not copied into fat, so fat must be reloaded before a later Write,
			// whose concurrency check compares that stamp.
			cmd.CommandText = DbUtils.QueryAdapt("UPDATE admin.fatture2 SET fat_num_fe = ?, fat_invio_hub_pa = ?, fat_last_update = Now() WHERE fat_anno = ? AND fat_tipo = ? AND fat_n_doc = ?");
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@numfe", OdbcType.Int).Value = fat.fat_num_fe;
			cmd.Parameters.Add("@invio", OdbcType.DateTime).Value = fat.fat_invio_hub_pa.Value;
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = fat.fat_anno;
			cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = fat.fat_tipo;
			cmd.Parameters.Add("@numdoc", OdbcType.Int).Value = fat.fat_n_doc;
			cmd.ExecuteNonQuery();
			return true;
		}
	}
}
