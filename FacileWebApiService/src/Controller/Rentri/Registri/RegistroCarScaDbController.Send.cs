/*
 * Receives a batch of waste register movements, validates them against the database and submits
 * them in one signed POST to the remote register service configured in the startup options. The
 * flow runs in three passes. First, each posted record is reloaded through ODBC and checked by a
 * rule set chosen by its operation code rcs_cop, and a Chilkat JSON object is built for it. Next,
 * the array is posted with two JWTs made from one X.509 certificate: a bearer token, and a
 * signature token that binds the body digest and content type. Finally, each record is reloaded,
 * the response is saved to a file, and the record is rewritten with the returned transaction id.
 * All failures surface as HTTP response exceptions.
 */
using Chilkat;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri;
using FacileWebApiService.Models.Rentri.Registri;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Hosting;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller.Rentri.Registri
{
	public partial class RegistroCarScaDbController : RsaApiController
	{
		/// <summary>
		/// Invio movimenti registro
		/// </summary>
		[System.Web.Http.HttpPost, System.Web.Http.Route("api/rentri/registri/movimenti/send")]
		public async Task<FacileJson<RegistroCarScaDb>> PostMovimenti([FromBody] FacileJson<RegistroCarScaDb> value)
		{
			// Runs before any input check, so it applies even when the posted body is null or
			// malformed.
			DbUtils.RentriSetupCheck(Request);

			#region Check input data

			// The checks run in order: null body, null list, count mismatch, then empty list. For
			// example, Data with 3 items and RecordsTotal 2 fails on the count; an empty list with
			// RecordsTotal 0 passes the count and fails as empty.
			if (value == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}
			if (value.Data == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			}
			if (value.Data.Count != value.RecordsTotal)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			}
			if (value.Data.Count == 0)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "No record found");
			}

			#endregion

			try
			{
				#region Registro

				// The first record's register code picks the endpoint path, so every record in the
				// batch must carry exactly the same string. The comparison is ordinal, so case and
				// padding count.
				string registro_code = value.Data[0].rcs_registro;
				foreach (RegistroCarScaDb record in value.Data)
				{
					if (record.rcs_registro != registro_code)
					{
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di registro non corrispondente");
					}
				}

				#endregion

				#region Token

				// The certificate is loaded on every call. EphemeralKeySet keeps the private key
				// in memory instead of persisting it, and the same certificate both signs the
				// tokens and is embedded in their x5c header.
				var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
				// The JWT algorithm follows the certificate's key type: RSA gives RS256 and ECC
				// gives ES256. Any other key type aborts the request before any database work.
				string alg = cert.PublicKey.Oid.FriendlyName == "RSA"
						 ? "RS256"
						 : cert.PublicKey.Oid.FriendlyName == "ECC"
							 ? "ES256"
							 : throw new InvalidOperationException("Unsupported key algorithm");

				// For a register code ABC the endpoint becomes RentriUrl followed by
				// /dati-registri/v1.0/operatore/ABC/movimenti.
				string api = DbUtils.GetStartupOptions().RentriUrl + "/dati-registri/v1.0/operatore/" + registro_code + "/movimenti";

				// One random jti is shared by both tokens built later, because they come from the
				// same descriptor.
				string token_jti = Guid.NewGuid().ToString();

				#endregion

				#region Invio

				// Collects one JSON object per record; the whole array is sent as a single request
				// body.
				JsonArray json_data_array = new JsonArray();

				// This connection serves the validation lookups, the party lookups and the final
				// rewrites. It is closed explicitly after the update pass and disposed by the
				// using block.
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();

					// A single command object is passed by ref to every Search and Write call in
					// this method.
					OdbcCommand cmd = new OdbcCommand { Connection = connection };

					foreach (RegistroCarScaDb record in value.Data)
					{
						RegistroCarScaDb record_data = record;
						// The record is located by register, year and code taken from the posted
						// item. A missing record rejects the whole batch before anything is sent.
						if (!RegistroCarScaDb.Search(ref cmd, record_data.rcs_registro, record_data.rcs_anno, record_data.rcs_codice, ref record_data, true))
						{
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Record non trovato");
						}
						// A record that already has a transaction id may be sent again only when
						// rcs_esito is 1; any other outcome value blocks a resend.
						if (!string.IsNullOrWhiteSpace(record_data.rcs_transaction_id) && record_data.rcs_esito != 1)
						{
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Record già inviato");
						}
						// The progressive number checked here is the one emitted as
						// numero_registrazione.progressivo in the JSON.
						if (record_data.rcs_codice_rentri == 0)
						{
							throw new RsaException(RsaException.RegistroProgressivoMsg + $"({record_data.rcs_registro} - {record_data.rcs_anno} - {record_data.rcs_codice})", RsaException.RegistroProgressivoErr);
						}

						// The test is strict and the cut-off is midnight, so a record stamped
						// exactly at midnight of the minimum day passes.
						if (record_data.rcs_data < new DateTime(2025, 2, 13)) // 13/2/2025 data minima invio per registri
						{
							throw new RsaException(RsaException.InvalidDataMsg, RsaException.InvalidDataErr);
						}

						JsonObject json_record_data = new JsonObject();

						#region Validazione prima dell'invio

						if (record_data.rcs_codice_rentri == 0)
						{
							throw new RsaException(RsaException.RegistroProgressivoMsg + $"({record_data.rcs_registro} - {record_data.rcs_anno} - {record_data.rcs_codice})", RsaException.RegistroProgressivoErr);
						}

						#region Carico - Scarico - DB
						// rcs_cop picks the rule set that follows. Codes 1 to 9 and 0 (correction)
						// each have a branch. Any other code skips these checks and goes straight
						// to JSON building, where only the generic checks apply.
						if (record_data.rcs_cop == 1)
						{
							// Code 1 needs a unit, a positive quantity, a waste code, an origin
							// and a physical state.
							if (string.IsNullOrWhiteSpace(record_data.rcs_um))
							{
								throw new RsaException(RsaException.UmMsg, RsaException.UmErr);
							}
							if (record_data.rcs_quantita <= 0.0)
							{
								throw new RsaException(RsaException.QuantitaMsg, RsaException.QuantitaErr);
							}
							if (record_data.rcs_eer == 0)
							{
								throw new RsaException(RsaException.CodiciEerMsg, RsaException.CodiciEerErr);
							}
							if (record_data.rcs_prv == 0)
							{
								throw new RsaException(RsaException.ProvenienzaMsg, RsaException.ProvenienzaErr);
							}
							if (record_data.rcs_stf == 0)
							{
								throw new RsaException(RsaException.StatoFisicoMsg, RsaException.StatoFisicoErr);
							}

							// A waste code whose last two characters are 99 needs a free-text
							// description, which is later cut to 250 characters.
							if (record_data.eer_code.EndsWith("99") && string.IsNullOrWhiteSpace(record_data.rcs_desc_eer))
							{
								throw new RsaException(RsaException.DescrizioneEerMsg + " (" + record_data.eer_code + ")", RsaException.DescrizioneEerErr);
							}
						}
						#endregion

						#region Carico - Scarico - RU
						else if (record_data.rcs_cop == 2)
						{
							// Code 2 uses the same requirements as code 1, checked in a different
							// order.
							if (string.IsNullOrWhiteSpace(record_data.rcs_um))
							{
								throw new RsaException(RsaException.UmMsg, RsaException.UmErr);
							}
							if (record_data.rcs_quantita <= 0.0)
							{
								throw new RsaException(RsaException.QuantitaMsg, RsaException.QuantitaErr);
							}

							if (record_data.rcs_eer == 0)
							{
								throw new RsaException(RsaException.CodiciEerMsg, RsaException.CodiciEerErr);
							}

							if (record_data.rcs_prv == 0)
							{
								throw new RsaException(RsaException.ProvenienzaMsg, RsaException.ProvenienzaErr);
							}

							if (record_data.eer_code.EndsWith("99") && string.IsNullOrWhiteSpace(record_data.rcs_desc_eer))
							{
								throw new RsaException(RsaException.DescrizioneEerMsg + " (" + record_data.eer_code + ")", RsaException.DescrizioneEerErr);
							}

							if (record_data.rcs_stf == 0)
							{
								throw new RsaException(RsaException.StatoFisicoMsg, RsaException.StatoFisicoErr);
							}
						}
						#endregion

						#region Carico - Scarico - TR
						else if (record_data.rcs_cop == 3)
						{
							// Code 3 adds a recovery operation, a producer with tax code and
							// production site, a transporter with tax code and albo number, and
							// fully filled intermediaries.
							if (string.IsNullOrWhiteSpace(record_data.rcs_um))
							{
								throw new RsaException(RsaException.UmMsg, RsaException.UmErr);
							}
							if (record_data.rcs_quantita <= 0.0)
							{
								throw new RsaException(RsaException.QuantitaMsg, RsaException.QuantitaErr);
							}

							if (record_data.rcs_eer == 0)
							{
								throw new RsaException(RsaException.CodiciEerMsg, RsaException.CodiciEerErr);
							}

							if (record_data.rcs_prv == 0)
							{
								throw new RsaException(RsaException.ProvenienzaMsg, RsaException.ProvenienzaErr);
							}

							if (record_data.eer_code.EndsWith("99") && string.IsNullOrWhiteSpace(record_data.rcs_desc_eer))
							{
								throw new RsaException(RsaException.DescrizioneEerMsg + " (" + record_data.eer_code + ")", RsaException.DescrizioneEerErr);
							}

							if (record_data.rcs_stf == 0)
							{
								throw new RsaException(RsaException.StatoFisicoMsg, RsaException.StatoFisicoErr);
							}

							if (record_data.rcs_opr == 0)
							{
								throw new RsaException(RsaException.OperazioneRecuperoMsg, RsaException.OperazioneRecuperoErr);
							}

							// The FIR number becomes mandatory once any transport detail is
							// present. Example: cross-border true, rcs_ttt 0 and FIR number X
							// makes fir_required true; the number is present, so the check at 249
							// fails on the missing cross-border type.
							bool fir_required = !string.IsNullOrWhiteSpace(record_data.rcs_numero_fir);
							if (record_data.rcs_trasporto_transfrontaliero)
							{
								fir_required = true;
							}
							if (record_data.rcs_ttt != 0)
							{
								fir_required = true;
							}
							if (fir_required)
							{
								if (string.IsNullOrWhiteSpace(record_data.rcs_numero_fir))
								{
									throw new RsaException(RsaException.NumeroFirMsg, RsaException.NumeroFirErr);
								}

								if (record_data.rcs_trasporto_transfrontaliero && record_data.rcs_ttt == 0)
								{
									throw new RsaException(RsaException.TipoTrasportoTransfrontalieroMsg, RsaException.TipoTrasportoTransfrontalieroErr);
								}
							}

							// rcs_cli fills the producer role for this code, and the tax code is
							// read from the flattened cli_codfis field of the loaded record.
							if (record_data.rcs_cli == 0)
							{
								throw new RsaException(RsaException.ProduttoreMsg, RsaException.ProduttoreErr);
							}
							
							if (string.IsNullOrWhiteSpace(record_data.cli_codfis))
							{
								throw new RsaException(RsaException.CodfisMissedMsg + " (Produttore)", RsaException.CodfisMissedErr);
							}
							
							if (string.IsNullOrWhiteSpace(record_data.rcs_luogo_produzione))
							{
								throw new RsaException(RsaException.LuogoProduzioneMsg, RsaException.LuogoProduzioneErr);
							}

							if (record_data.rcs_vet == 0)
							{
								throw new RsaException(RsaException.TrasportatoreMsg, RsaException.TrasportatoreErr);
							}
							if (string.IsNullOrWhiteSpace(record_data.vet_codfis))
							{
								throw new RsaException(RsaException.CodfisMissedMsg + " (Trasportatore)", RsaException.CodfisMissedErr);
							}
							
							if (string.IsNullOrWhiteSpace(record_data.vet_albo_gest_amb))
							{
								throw new RsaException(RsaException.VetAlboMsg + " (Trasportatore)", RsaException.VetAlboErr);
							}

							// Intermediaries are optional, but every one listed must have a client
							// id, a tax code and an albo number.
							if (record_data.min_list != null && record_data.min_list.Count > 0)
							{
								foreach (MovIntermediariDb min in record_data.min_list)
								{
									if (min.min_cli == 0)
									{
										throw new RsaException(RsaException.IntermediarioMsg, RsaException.IntermediarioErr);
									}
									if (string.IsNullOrWhiteSpace(min.cli_codfis))
									{
										throw new RsaException(RsaException.CodfisMissedMsg + " (Intermediario -Commerciante)", RsaException.CodfisMissedErr);
									}
									if (string.IsNullOrWhiteSpace(min.cli_albo_gest_amb))
									{
										throw new RsaException(RsaException.VetAlboMsg + " (Intermediario - Commerciante)", RsaException.VetAlboErr);
									}
								}
							}
						}
						#endregion

						#region Scarico - ATT
						else if (record_data.rcs_cop == 4)
						{
							// Code 4 has the same checks as code 1.
							if (string.IsNullOrWhiteSpace(record_data.rcs_um))
							{
								throw new RsaException(RsaException.UmMsg, RsaException.UmErr);
							}

							if (record_data.rcs_quantita <= 0.0)
							{
								throw new RsaException(RsaException.QuantitaMsg, RsaException.QuantitaErr);
							}

							if (record_data.rcs_eer == 0)
							{
								throw new RsaException(RsaException.CodiciEerMsg, RsaException.CodiciEerErr);
							}

							if (record_data.rcs_prv == 0)
							{
								throw new RsaException(RsaException.ProvenienzaMsg, RsaException.ProvenienzaErr);
							}

							if (record_data.eer_code.EndsWith("99") && string.IsNullOrWhiteSpace(record_data.rcs_desc_eer))
							{
								throw new RsaException(RsaException.DescrizioneEerMsg + " (" + record_data.eer_code + ")", RsaException.DescrizioneEerErr);
							}

							if (record_data.rcs_stf == 0)
							{
								throw new RsaException(RsaException.StatoFisicoMsg, RsaException.StatoFisicoErr);
							}
						}
						#endregion

						#region Scarico - Recupero
						else if (record_data.rcs_cop == 5)
						{
							// Code 5 also requires at least one referenced operation in mri_list
							// and a recovery operation.
							if (string.IsNullOrWhiteSpace(record_data.rcs_um))
							{
								throw new RsaException(RsaException.UmMsg, RsaException.UmErr);
							}
							if (record_data.rcs_quantita <= 0.0)
							{
								throw new RsaException(RsaException.QuantitaMsg, RsaException.QuantitaErr);
							}

							if (record_data.mri_list == null || record_data.mri_list.Count == 0)
							{
								throw new RsaException(RsaException.RiferimentiOperazioniMsg, RsaException.RiferimentiOperazioniErr);
							}

							if (record_data.rcs_eer == 0)
							{
								throw new RsaException(RsaException.CodiciEerMsg, RsaException.CodiciEerErr);
							}

							if (record_data.rcs_prv == 0)
							{
								throw new RsaException(RsaException.ProvenienzaMsg, RsaException.ProvenienzaErr);
							}

							if (record_data.eer_code.EndsWith("99") && string.IsNullOrWhiteSpace(record_data.rcs_desc_eer))
							{
								throw new RsaException(RsaException.DescrizioneEerMsg + " (" + record_data.eer_code + ")", RsaException.DescrizioneEerErr);
							}

							if (record_data.rcs_stf == 0)
							{
								throw new RsaException(RsaException.StatoFisicoMsg, RsaException.StatoFisicoErr);
							}

							if (record_data.rcs_opr == 0)
							{
								throw new RsaException(RsaException.OperazioneRecuperoMsg, RsaException.OperazioneRecuperoErr);
							}
						}
						#endregion

						#region Scarico - Recupero di recupero
						else if (record_data.rcs_cop == 6)
						{
							// Code 6 combines the code 5 rules with the extended FIR rules below.
							if (string.IsNullOrWhiteSpace(record_data.rcs_um))
							{
								throw new RsaException(RsaException.UmMsg, RsaException.UmErr);
							}
							if (record_data.rcs_quantita <= 0.0)
							{
								throw new RsaException(RsaException.QuantitaMsg, RsaException.QuantitaErr);
							}

							if (record_data.mri_list == null || record_data.mri_list.Count == 0)
							{
								throw new RsaException(RsaException.RiferimentiOperazioniMsg, RsaException.RiferimentiOperazioniErr);
							}

							if (record_data.rcs_eer == 0)
							{
								throw new RsaException(RsaException.CodiciEerMsg, RsaException.CodiciEerErr);
							}

							if (record_data.rcs_prv == 0)
							{
								throw new RsaException(RsaException.ProvenienzaMsg, RsaException.ProvenienzaErr);
							}
							if (record_data.eer_code.EndsWith("99") && string.IsNullOrWhiteSpace(record_data.rcs_desc_eer))
							{
								throw new RsaException(RsaException.DescrizioneEerMsg + " (" + record_data.eer_code + ")", RsaException.DescrizioneEerErr);
							}

							if (record_data.rcs_stf == 0)
							{
								throw new RsaException(RsaException.StatoFisicoMsg, RsaException.StatoFisicoErr);
							}

							if (record_data.rcs_opr == 0)
							{
								throw new RsaException(RsaException.OperazioneRecuperoMsg, RsaException.OperazioneRecuperoErr);
							}

							// Here a transport start date also triggers the FIR rules, and once
							// they apply all three must hold: FIR number, cross-border type when
							// cross-border, and start date. Example: a start date with no FIR
							// number fails on the number.
							bool fir_required = !string.IsNullOrWhiteSpace(record_data.rcs_numero_fir);
							if (record_data.rcs_trasporto_transfrontaliero)
							{
								fir_required = true;
							}
							if (record_data.rcs_ttt != 0)
							{
								fir_required = true;
							}
							if (record_data.rcs_data_inizio_ttr != null)
							{
								fir_required = true;
							}
							if (fir_required)
							{
								if (string.IsNullOrWhiteSpace(record_data.rcs_numero_fir))
								{
									throw new RsaException(RsaException.NumeroFirMsg, RsaException.NumeroFirErr);
								}

								if (record_data.rcs_trasporto_transfrontaliero && record_data.rcs_ttt == 0)
								{
									throw new RsaException(RsaException.TipoTrasportoTransfrontalieroMsg, RsaException.TipoTrasportoTransfrontalieroErr);
								}

								if (record_data.rcs_data_inizio_ttr == null)
								{
									throw new RsaException(RsaException.DataInizioTrasportoMsg, RsaException.DataInizioTrasportoErr);
								}
							}
						}
						#endregion

						#region Scarico - Messa in riserva
						else if (record_data.rcs_cop == 7)
						{
							// Code 7 checks the material fields rcs_mat_mis and rcs_mat_quantita
							// instead of rcs_um and rcs_quantita. The unit must be Kg, compared
							// ignoring case, so kg or KG also pass.
							if (string.IsNullOrWhiteSpace(record_data.rcs_mat_mis))
							{
								throw new RsaException(RsaException.UmMsg, RsaException.UmErr);
							}
							if (string.Compare(record_data.rcs_mat_mis, "Kg", StringComparison.CurrentCultureIgnoreCase) != 0)
							{
								throw new RsaException(RsaException.UmMsg, RsaException.UmErr);
							}
							if (record_data.rcs_mat_quantita <= 0.0)
							{
								throw new RsaException(RsaException.QuantitaMsg, RsaException.QuantitaErr);
							}

							if (record_data.mri_list == null || record_data.mri_list.Count == 0)
							{
								throw new RsaException(RsaException.RiferimentiOperazioniMsg, RsaException.RiferimentiOperazioniErr);
							}

							if (record_data.rcs_mat == 0)
							{
								throw new RsaException(RsaException.MaterialiMsg, RsaException.MaterialiErr);
							}

							// Material code A needs a name, which is later cut to 50 characters
							// for descrizione_materiale.
							if (string.Compare(record_data.mat_code, "A", StringComparison.CurrentCultureIgnoreCase) == 0 &&
								string.IsNullOrWhiteSpace(record_data.rcs_mat_name))
							{
								throw new RsaException(RsaException.MaterialiDescMsg, RsaException.MaterialiDescErr);
							}
						}
						#endregion

						#region Scarico - Stoccaggio
						else if (record_data.rcs_cop == 8)
						{
							// Code 8 has the code 6 rules plus a producer, a transporter, a
							// destination with tax code and authorization number, and complete
							// intermediaries.
							if (string.IsNullOrWhiteSpace(record_data.rcs_um))
							{
								throw new RsaException(RsaException.UmMsg, RsaException.UmErr);
							}
							if (record_data.rcs_quantita <= 0.0)
							{
								throw new RsaException(RsaException.QuantitaMsg, RsaException.QuantitaErr);
							}

							if (record_data.rcs_eer == 0)
							{
								throw new RsaException(RsaException.CodiciEerMsg, RsaException.CodiciEerErr);
							}

							if (record_data.eer_code.EndsWith("99") && string.IsNullOrWhiteSpace(record_data.rcs_desc_eer))
							{
								throw new RsaException(RsaException.DescrizioneEerMsg + " (" + record_data.eer_code + ")", RsaException.DescrizioneEerErr);
							}

							if (record_data.rcs_stf == 0)
							{
								throw new RsaException(RsaException.StatoFisicoMsg, RsaException.StatoFisicoErr);
							}

							if (record_data.rcs_opr == 0)
							{
								throw new RsaException(RsaException.OperazioneRecuperoMsg, RsaException.OperazioneRecuperoErr);
							}

							bool fir_required = !string.IsNullOrWhiteSpace(record_data.rcs_numero_fir);
							if (record_data.rcs_trasporto_transfrontaliero)
							{
								fir_required = true;
							}
							if (record_data.rcs_ttt != 0)
							{
								fir_required = true;
							}
							if (record_data.rcs_data_inizio_ttr != null)
							{
								fir_required = true;
							}
							if (fir_required)
							{
								if (string.IsNullOrWhiteSpace(record_data.rcs_numero_fir))
								{
									throw new RsaException(RsaException.NumeroFirMsg, RsaException.NumeroFirErr);
								}

								if (record_data.rcs_trasporto_transfrontaliero && record_data.rcs_ttt == 0)
								{
									throw new RsaException(RsaException.TipoTrasportoTransfrontalieroMsg, RsaException.TipoTrasportoTransfrontalieroErr);
								}

								if (record_data.rcs_data_inizio_ttr == null)
								{
									throw new RsaException(RsaException.DataInizioTrasportoMsg, RsaException.DataInizioTrasportoErr);
								}
							}

							if (record_data.rcs_cli == 0)
							{
								throw new RsaException(RsaException.ProduttoreMsg, RsaException.ProduttoreErr);
							}
							if (string.IsNullOrWhiteSpace(record_data.cli_codfis))
							{
								throw new RsaException(RsaException.CodfisMissedMsg + " (Produttore)", RsaException.CodfisMissedErr);
							}
							
							if (string.IsNullOrWhiteSpace(record_data.rcs_luogo_produzione))
							{
								throw new RsaException(RsaException.LuogoProduzioneMsg, RsaException.LuogoProduzioneErr);
							}

							if (record_data.rcs_vet == 0)
							{
								throw new RsaException(RsaException.TrasportatoreMsg, RsaException.TrasportatoreErr);
							}
							if (string.IsNullOrWhiteSpace(record_data.vet_codfis))
							{
								throw new RsaException(RsaException.CodfisMissedMsg + " (Trasportatore)", RsaException.CodfisMissedErr);
							}
							
							if (string.IsNullOrWhiteSpace(record_data.vet_albo_gest_amb))
							{
								throw new RsaException(RsaException.VetAlboMsg + " (Trasportatore)", RsaException.VetAlboErr);
							}

							// The destination comes from rcs_dst for this code; the JSON builder
							// reads it only for codes 8 and 9.
							if (record_data.rcs_dst == 0)
							{
								throw new RsaException(RsaException.DestinatarioMsg, RsaException.DestinatarioErr);
							}
							if (string.IsNullOrWhiteSpace(record_data.dst_codfis))
							{
								throw new RsaException(RsaException.CodfisMissedMsg + " (Destinatario)", RsaException.CodfisMissedErr);
							}
							
							if (string.IsNullOrWhiteSpace(record_data.dst_num_autorizzazione))
							{
								throw new RsaException(RsaException.NumAutorizzazioneMsg + " (Destinatario)", RsaException.NumAutorizzazioneErr);
							}

							if (record_data.min_list != null && record_data.min_list.Count > 0)
							{
								foreach (MovIntermediariDb min in record_data.min_list)
								{
									if (min.min_cli == 0)
									{
										throw new RsaException(RsaException.IntermediarioMsg, RsaException.IntermediarioErr);
									}
									if (string.IsNullOrWhiteSpace(min.cli_codfis))
									{
										throw new RsaException(RsaException.CodfisMissedMsg + " (Intermediario -Commerciante)", RsaException.CodfisMissedErr);
									}
									if (string.IsNullOrWhiteSpace(min.cli_albo_gest_amb))
									{
										throw new RsaException(RsaException.VetAlboMsg + " (Intermediario - Commerciante)", RsaException.VetAlboErr);
									}
								}
							}
						}
						#endregion

						#region Scarico - Deposito temporaneo
						else if (record_data.rcs_cop == 9)
						{
							// Code 9 requires transport start and end dates in every case, not
							// only when the FIR rules apply.
							if (string.IsNullOrWhiteSpace(record_data.rcs_um))
							{
								throw new RsaException(RsaException.UmMsg, RsaException.UmErr);
							}
							if (record_data.rcs_quantita <= 0.0)
							{
								throw new RsaException(RsaException.QuantitaMsg, RsaException.QuantitaErr);
							}

							if (record_data.rcs_eer == 0)
							{
								throw new RsaException(RsaException.CodiciEerMsg, RsaException.CodiciEerErr);
							}

							if (record_data.eer_code.EndsWith("99") && string.IsNullOrWhiteSpace(record_data.rcs_desc_eer))
							{
								throw new RsaException(RsaException.DescrizioneEerMsg + " (" + record_data.eer_code + ")", RsaException.DescrizioneEerErr);
							}

							if (record_data.rcs_stf == 0)
							{
								throw new RsaException(RsaException.StatoFisicoMsg, RsaException.StatoFisicoErr);
							}

							if (record_data.rcs_opr == 0)
							{
								throw new RsaException(RsaException.OperazioneRecuperoMsg, RsaException.OperazioneRecuperoErr);
							}

							bool fir_required = !string.IsNullOrWhiteSpace(record_data.rcs_numero_fir);
							if (record_data.rcs_trasporto_transfrontaliero)
							{
								fir_required = true;
							}
							if (record_data.rcs_ttt != 0)
							{
								fir_required = true;
							}
							if (fir_required)
							{
								if (string.IsNullOrWhiteSpace(record_data.rcs_numero_fir))
								{
									throw new RsaException(RsaException.NumeroFirMsg, RsaException.NumeroFirErr);
								}

								if (record_data.rcs_trasporto_transfrontaliero && record_data.rcs_ttt == 0)
								{
									throw new RsaException(RsaException.TipoTrasportoTransfrontalieroMsg, RsaException.TipoTrasportoTransfrontalieroErr);
								}
							}

							if (record_data.rcs_data_inizio_ttr == null)
							{
								throw new RsaException(RsaException.DataInizioTrasportoMsg, RsaException.DataInizioTrasportoErr);
							}

							if (record_data.rcs_data_fine_trasporto == null)
							{
								throw new RsaException(RsaException.DataFineTrasportoMsg, RsaException.DataFineTrasportoErr);
							}

							if (record_data.rcs_data_inizio_ttr != null &&
							    record_data.rcs_data_fine_trasporto != null)
							{
								// Only the date parts are compared. A start at 18:00 and an end at
								// 08:00 on the same day therefore pass.
								if (record_data.rcs_data_inizio_ttr.Value.Date > record_data.rcs_data_fine_trasporto.Value.Date)
								{
									throw new RsaException(RsaException.DataInizioMaggioreDataFineMsg, RsaException.DataInizioMaggioreDataFineErr);
								}
							}
						}
						#endregion

						#region RETTIFICA

						else if (record_data.rcs_cop == 0)
						{
							// Code 0 is a correction: it needs the year and number of the movement
							// it corrects and a non-blank annotation.
							if (record_data.rcs_rettifica_anno == 0)
							{
								throw new RsaException(RsaException.AnnoMovimentoMsg, RsaException.AnnoMovimentoErr);
							}
							if (record_data.rcs_rettifica_codice == 0)
							{
								throw new RsaException(RsaException.NumeroMovimentoMsg, RsaException.NumeroMovimentoErr);
							}
							if (string.IsNullOrWhiteSpace(record_data.rcs_annotazioni))
							{
								throw new RsaException(RsaException.AnnotazioniMsg, RsaException.AnnotazioniErr);
							}
						}
						#endregion

						#endregion

						#region Costruzione json

						// Chilkat's index -1 appends a member at the end. ObjectAt(Size - 1) then
						// fetches the object just added so it can be filled in.
						JsonObject data = new JsonObject();
						data.AddObjectAt(-1, "riferimenti");
						JsonObject data2 = data.ObjectAt(data.Size - 1);
						data2.AddObjectAt(-1, "numero_registrazione");
						JsonObject data3 = data2.ObjectAt(data2.Size - 1);
						data3.AddIntAt(-1, "anno", record_data.rcs_anno);
						data3.AddIntAt(-1, "progressivo", record_data.rcs_codice_rentri);
						// The custom format copies T and Z as literal characters. The stored time
						// is written as is, with no time-zone conversion, so 14:05:09 becomes
						// T14:05:09Z.
						data2.AddStringAt(-1, "data_ora_registrazione", string.Format("{0:yyyy-MM-ddTHH:mm:ssZ}", record_data.rcs_data));
						
						// A correction carries only its own number, the corrected movement's
						// number and the annotation; no waste or party sections are added for it.
						if (record_data.rcs_cop == 0)
						{
							data2.AddObjectAt(-1, "numero_registrazione_rettifica");
							JsonObject data3r = data2.ObjectAt(data2.Size - 1);
							data3r.AddIntAt(-1, "anno", record_data.rcs_rettifica_anno);
							data3r.AddIntAt(-1, "progressivo", record_data.rcs_rettifica_codice);
							data.AddStringAt(-1, "annotazioni", record_data.rcs_annotazioni);
						}
						else
						{
							// Every non-correction movement needs an operation code. The error
							// carries rcs_codice to identify the record.
							if (string.IsNullOrWhiteSpace(record_data.cop_code))
							{
								throw new RsaException(RsaException.CausaliOperazioniMsg + $" ({record_data.rcs_codice})", RsaException.CausaliOperazioniErr);
							}
							data2.AddStringAt(-1, "causale_operazione", record_data.cop_code);
							
							if (record_data.rcs_stoccaggio_istantaneo != null)
							{
								data2.AddStringAt(-1, "stoccaggio_istantaneo", string.Format("{0:yyyy-MM-ddTHH:mm:ssZ}", record_data.rcs_stoccaggio_istantaneo.Value));
							}

							// A regular movement may still point at a corrected registration, but
							// only when both year and number are non-zero.
							if (record_data.rcs_rettifica_anno != 0 && record_data.rcs_rettifica_codice != 0)
							{
								data2.AddObjectAt(-1, "numero_registrazione_rettifica");
								JsonObject data3r = data2.ObjectAt(data2.Size - 1);
								data3r.AddIntAt(-1, "anno", record_data.rcs_rettifica_anno);
								data3r.AddIntAt(-1, "progressivo", record_data.rcs_rettifica_codice);
							}
							

							// Each reference becomes an anno/progressivo pair. AddObjectCopyAt
							// copies the object, so the array holds its own copies of the objects
							// built in the loop.
							if (record_data.mri_list != null && record_data.mri_list.Count > 0)
							{
								data2.AddArrayAt(-1, "riferimento_operazione");
								JsonArray data2r = data2.ArrayAt(data2.Size - 1);

								foreach (MovRiferimentiDb mri in record_data.mri_list)
								{
									JsonObject data3r1 = new JsonObject();
									data3r1.AddIntAt(-1, "anno", mri.mri_riferimento_anno);
									data3r1.AddIntAt(-1, "progressivo", mri.mri_riferimento_codice);
									data2r.AddObjectCopyAt(-1, data3r1);
								}
							}
							
							// Movements whose operation code is exactly M skip the waste section
							// and send materials at 862 instead. This comparison is case-sensitive
							// and does not trim the code.
							if (string.Compare(record_data.cop_code, "M", StringComparison.CurrentCulture) != 0)
							{
								if (record_data.rcs_eer == 0)
								{
									throw new RsaException(RsaException.CodiciEerMsg, RsaException.CodiciEerErr);
								}
								if (string.IsNullOrWhiteSpace(record_data.eer_code))
								{
									throw new RsaException(RsaException.CodeEerMsg + $" ({record_data.rcs_eer})", RsaException.CodeEerErr);
								}

								if (record_data.rcs_stf == 0)
								{
									throw new RsaException(RsaException.StatoFisicoMsg, RsaException.StatoFisicoErr);
								}
								if (string.IsNullOrWhiteSpace(record_data.stf_code))
								{
									throw new RsaException(RsaException.CodeStfMsg + $" ({record_data.rcs_stf})", RsaException.CodeStfErr);
								}

								if (string.IsNullOrWhiteSpace(record_data.rcs_um))
								{
									throw new RsaException(RsaException.UmMsg, RsaException.UmErr);
								}
								
								data.AddObjectAt(-1, "rifiuto");
								JsonObject data2r = data.ObjectAt(data.Size - 1);
								data2r.AddStringAt(-1, "codice_eer", record_data.eer_code);
								if (record_data.eer_code.EndsWith("99"))
								{
									if (string.IsNullOrWhiteSpace(record_data.rcs_desc_eer))
									{
										throw new RsaException(RsaException.DescrizioneEerMsg + " (" + record_data.eer_code + ")", RsaException.DescrizioneEerErr);
									}
									// A 300-character description is cut to its first 250
									// characters; shorter ones pass unchanged.
									string descrizione_eer = record_data.rcs_desc_eer.Length <= 250 ? record_data.rcs_desc_eer : record_data.rcs_desc_eer.Substring(0, 250);
									data2r.AddStringAt(-1, "descrizione_eer", descrizione_eer);
								}

								// The origin code is emitted without a blank check here; its id
								// was checked in the per-code rules above.
								data2r.AddStringAt(-1, "provenienza", record_data.prv_code);

								// Hazard characteristics become a plain array of cap_code strings,
								// added only when the list is non-empty.
								if (record_data.mcp_list != null && record_data.mcp_list.Count > 0)
								{
									JsonArray dataArr2 = new JsonArray();
									foreach (MovCarPericoloDb mcp in record_data.mcp_list)
									{
										dataArr2.AddStringAt(-1, mcp.cap_code);
									}

									data2r.AppendArrayCopy("caratteristiche_pericolo", dataArr2);
								}

								data2r.AddStringAt(-1, "stato_fisico", record_data.stf_code);
								
								data2r.AddObjectAt(-1, "quantita");
								JsonObject data2r1 = data2r.ObjectAt(data2r.Size - 1);
								// The invariant format gives a dot separator and at most four
								// decimals with no trailing zeros: 12.3456789 becomes 12.3457 and
								// 5.0 becomes 5. AddNumberAt writes it as a JSON number.
								data2r1.AddNumberAt(-1, "valore", string.Format(CultureInfo.InvariantCulture, "{0:0.####}", record_data.rcs_quantita));
								data2r1.AddStringAt(-1, "unita_misura", record_data.rcs_um);
								// destinato_attivita is emitted only when a recovery operation is
								// set; the other per-code rules require one for codes 3, 5, 6, 8
								// and 9.
								if (record_data.rcs_opr != 0)
								{
									data2r.AddStringAt(-1, "destinato_attivita", record_data.opr_code);
								}

								if (record_data.mra_list != null && record_data.mra_list.Count > 0)
								{
									JsonArray arr = new JsonArray();

									foreach (MovRaeeDb mra in record_data.mra_list)
									{
										arr.AddStringAt(-1, mra.rae_code);
									}

									data2r.AppendArrayCopy("categorie_aee", arr);
								}

								// The end-of-life vehicle flag is written only when true, so false
								// never appears in the payload.
								if (record_data.rcs_veicolo_fuori_uso)
								{
									data2r1.AddBoolAt(-1, "veicolo_fuori_uso", record_data.rcs_veicolo_fuori_uso);
								}

								// The public-security registration object is added whenever its
								// number is present; its date is optional.
								if (!string.IsNullOrWhiteSpace(record_data.rcs_veicolo_fuori_uso_reg_pubblica_sicurezza))
								{
									data2r.AddObjectAt(-1, "veicolo_fuori_uso_reg_pubblica_sicurezza");
									JsonObject data2r2 = data2r.ObjectAt(data2r.Size - 1);
									data2r2.AddStringAt(-1, "numero", record_data.rcs_veicolo_fuori_uso_reg_pubblica_sicurezza);

									if (record_data.rcs_veicolo_fuori_uso_data != null)
									{
										data2r2.AddStringAt(-1, "data", string.Format("{0:yyyy-MM-ddTHH:mm:ssZ}", record_data.rcs_veicolo_fuori_uso_data.Value));
									}
								}
								
							}

							// Materials are sent only for code M with a material id. The
							// description is cut to 50 characters and added only for material code
							// A.
							if (record_data.rcs_mat != 0 && string.Compare(record_data.cop_code, "M", StringComparison.CurrentCulture) == 0)
							{
								data.AddObjectAt(-1, "materiali");
								JsonObject data2m = data.ObjectAt(data.Size - 1);
								data2m.AddStringAt(-1, "materiale", record_data.mat_code);
								if (string.Compare(record_data.mat_code, "A", StringComparison.CurrentCultureIgnoreCase) == 0)
								{
									string descrizione_mat = record_data.rcs_mat_name.Length <= 50 ? record_data.rcs_mat_name : record_data.rcs_mat_name.Substring(0, 50);
									data2m.AddStringAt(-1, "descrizione_materiale", descrizione_mat);
								}

								data2m.AddObjectAt(-1, "quantita");
								JsonObject data2m1 = data2m.ObjectAt(data2m.Size - 1);
								data2m1.AddNumberAt(-1, "valore", string.Format(CultureInfo.InvariantCulture, "{0:0.####}", record_data.rcs_mat_quantita));
								data2m1.AddStringAt(-1, "unita_misura", record_data.rcs_mat_mis);

							}

							#region Sezione FIR

							// The code is trimmed and upper-cased for the FIR and outcome checks.
							// AT, TR, T* and T*AT count as transport codes able to carry FIR data.
							string rcs_code = record_data.cop_code.Trim().ToUpper();
							bool aco = (string.Compare(rcs_code, "AT", StringComparison.CurrentCulture) == 0 || string.Compare(rcs_code, "TR", StringComparison.CurrentCulture) == 0 ||
							            string.Compare(rcs_code, "T*", StringComparison.CurrentCulture) == 0 || string.Compare(rcs_code, "T*AT", StringComparison.CurrentCulture) == 0);
							// T*AT needs a FIR number and a transport start date whatever rcs_cop
							// is, and a missing value is answered as a 400 rather than an
							// RsaException.
							if (string.Compare(rcs_code, "T*AT", StringComparison.CurrentCulture) == 0)
							{
								if (string.IsNullOrWhiteSpace(record_data.rcs_numero_fir))
								{
									throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Numero FIR assente");
								}

								if (!string.IsNullOrWhiteSpace(record_data.rcs_numero_fir))
								{
									if (record_data.rcs_data_inizio_ttr == null)
									{
										throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data inizio trasporto assente");
									}
								}
								
							}

							// The FIR integration block is added only for those transport codes
							// and only with a FIR number. Cross-border movements add the flag and
							// type code.
							if (!string.IsNullOrWhiteSpace(record_data.rcs_numero_fir) && aco
							)
							{
								data.AddObjectAt(-1, "integrazione_fir");
								JsonObject data2fir = data.ObjectAt(data.Size - 1);
								data2fir.AddStringAt(-1, "numero_fir", record_data.rcs_numero_fir);
								if (record_data.rcs_trasporto_transfrontaliero)
								{
									data2fir.AddBoolAt(-1, "trasporto_transfrontaliero", true);
									data2fir.AddStringAt(-1, "tipo_trasporto_transfrontaliero", record_data.ttt_code);
								}

								if (record_data.rcs_data_inizio_ttr != null)
								{
									// Only the date part is sent, so the time always formats as
									// T00:00:00Z.
									data2fir.AddStringAt(-1, "data", string.Format("{0:yyyy-MM-ddTHH:mm:ssZ}", record_data.rcs_data_inizio_ttr.Value.Date));
								}
							}
							#endregion

							#region Sezione ESITO
							// AT and T*AT carry an outcome. The verified weight is always written
							// and appears as 0 when unset; the end date is optional.
							if (string.Compare(rcs_code, "AT", StringComparison.CurrentCulture) == 0 || string.Compare(rcs_code, "T*AT", StringComparison.CurrentCulture) == 0)
							{
								data.AddObjectAt(-1, "esito");
								JsonObject datae = data.ObjectAt(data.Size - 1);
								if (record_data.rcs_data_fine_trasporto != null)
								{
									datae.AddStringAt(-1, "data_fine_trasporto", string.Format("{0:yyyy-MM-ddTHH:mm:ssZ}", record_data.rcs_data_fine_trasporto.Value.Date));
								}
								datae.AddNumberAt(-1, "peso_verificato_destino", string.Format(CultureInfo.InvariantCulture, "{0:0.####}", record_data.rcs_peso_verificato));
								// A non-zero rejection type adds the rejection object with its
								// quantity and cause. Cause A also sends its free text, cut to 50
								// characters and then trimmed.
								if (record_data.rcs_trs != 0)
								{
									datae.AddObjectAt(-1, "respingimento");
									JsonObject datae_r = datae.ObjectAt(datae.Size - 1);
									datae_r.AddStringAt(-1, "tipo", record_data.trs_code);
									datae_r.AddObjectAt(-1, "quantita");
									JsonObject datae_r1 = datae_r.ObjectAt(datae_r.Size - 1);
									datae_r1.AddNumberAt(-1, "valore", string.Format(CultureInfo.InvariantCulture, "{0:0.####}", record_data.rcs_trs_qta));
									datae_r1.AddStringAt(-1, "unita_misura", record_data.rcs_trs_mis);
									datae_r.AddStringAt(-1, "causale", record_data.crs_code);
									if (string.Compare(record_data.crs_code, "A", StringComparison.CurrentCulture) == 0)
									{
										datae_r.AddStringAt(-1, "causale_altro", (record_data.crs_name.Length <= 50 ? record_data.crs_name : record_data.crs_name.Substring(0, 50)).Trim());
									}
								}
							}
							#endregion

							#region Sezione PRODUTTORE
							// rcs_cli is the producer only for codes up to 4 and for 9; for 5 to 7
							// the same field is the destination at 1043. The client is reloaded,
							// so its current tax code and address are what get sent.
							if (record_data.rcs_cli != 0)
							{
								if (record_data.rcs_cop <= 4 || record_data.rcs_cop == 9)
								{
									ClientiDb cli = new ClientiDb();
									if (!ClientiDb.Search(ref cmd, record_data.rcs_cli, ref cli, false))
									{
										throw new RsaException(RsaException.ClientiMsg + $" ({record_data.rcs_cli})", RsaException.ClientiErr);
									}
									if (string.IsNullOrWhiteSpace(cli.cli_codfis))
									{
										throw new RsaException(RsaException.CliCodfisMsg + $" ({record_data.rcs_cli})", RsaException.CliCodfisErr);
									}
									
									if (string.IsNullOrWhiteSpace(cli.cli_indirizzo))
									{
										throw new RsaException(RsaException.CliIndirizzoMsg + $" ({record_data.rcs_cli})", RsaException.CliIndirizzoErr);
									}

									data.AddObjectAt(-1, "produttore");
									JsonObject data2c = data.ObjectAt(data.Size - 1);
									data2c.AddStringAt(-1, "denominazione", cli.cli_desc);
									data2c.AddStringAt(-1, "codice_fiscale", cli.cli_codfis);
									ComuniDb cmn = new ComuniDb();
									// The city id on the client selects a municipality row, which
									// is required for Italian and foreign clients alike.
									if (!ComuniDb.Search(ref cmd, cli.cli_citta, ref cmn))
									{
										throw new RsaException(RsaException.ComuniMsg + $" ({record_data.rcs_cli})", RsaException.ComuniErr);
									}
									data2c.AddObjectAt(-1, "indirizzo");
									JsonObject data2ci = data2c.ObjectAt(data2c.Size - 1);
									data2ci.AddObjectAt(-1, "citta");
									JsonObject data2cc = data2ci.ObjectAt(data2ci.Size - 1);

									// Italian clients are identified by the municipality's ISTAT
									// code. Foreign clients send the country's alpha-2 code plus
									// the municipality row's name as the city.
									if (DbUtils.IsItalian(cli.cli_naz))
									{
										if (string.IsNullOrWhiteSpace(cmn.com_cod_istat))
										{
											throw new RsaException(RsaException.ComuniIstatMsg + $" ({cmn.com_codice})", RsaException.ComuniIstatErr);
										}

										data2cc.AddStringAt(-1, "comune_id", cmn.com_cod_istat);
									}
									else
									{
										NazioniDb naz = new NazioniDb();
										if (!NazioniDb.Search(ref cmd, cli.cli_naz, ref naz, false))
										{
											throw new RsaException(RsaException.NazioniMsg + $" ({cli.cli_naz})", RsaException.NazioniErr);	
										}
										if (string.IsNullOrWhiteSpace(naz.naz_codalpha2))
										{
											throw new RsaException(RsaException.NazioniAlfa2Msg + $" ({cli.cli_naz})", RsaException.NazioniAlfa2Err);
										}
										data2cc.AddStringAt(-1, "nazione_id", naz.naz_codalpha2);
										data2cc.AddStringAt(-1, "nome_citta", cmn.com_desc);

									}
									data2ci.AddStringAt(-1, "indirizzo", cli.cli_indirizzo);
									// The postal code is optional and omitted when blank.
									if (!string.IsNullOrWhiteSpace(cli.cli_cap))
									{
										data2ci.AddStringAt(-1, "cap", cli.cli_cap);
									}
								}
							}

							#endregion

							#region Sezione TRASPORTATORE
							// The transporter is added for any operation code when rcs_vet is set,
							// and needs a tax code and an albo number on the client row.
							if (record_data.rcs_vet != 0)
							{
								ClientiDb vet = new ClientiDb();
								if (!ClientiDb.Search(ref cmd, record_data.rcs_vet, ref vet, false))
								{
									throw new RsaException(RsaException.ClientiMsg + $" ({record_data.rcs_vet})", RsaException.ClientiErr);
								}
								if (string.IsNullOrWhiteSpace(vet.cli_codfis))
								{
									throw new RsaException(RsaException.CliCodfisMsg + $" ({record_data.rcs_vet})", RsaException.CliCodfisErr);
								}
								
								if (string.IsNullOrWhiteSpace(vet.cli_albo_gest_amb))
								{
									throw new RsaException(RsaException.CliAlboMsg + $" ({record_data.rcs_vet})", RsaException.CliAlboErr);
								}
								data.AddObjectAt(-1, "trasportatore");
								JsonObject data2v = data.ObjectAt(data.Size - 1);
								data2v.AddStringAt(-1, "denominazione", vet.cli_desc);
								data2v.AddStringAt(-1, "codice_fiscale", vet.cli_codfis);
								data2v.AddStringAt(-1, "num_iscrizione_albo", vet.cli_albo_gest_amb);
							}
							#endregion

							#region Sezione DESTINATARIO
							if (record_data.rcs_cli != 0)
							{
								// For codes 5 to 7 the destination is taken from rcs_cli. The
								// authorization number is required and sent only for Italian
								// clients.
								if (record_data.rcs_cop >= 5 && record_data.rcs_cop <= 7)
								{
									ClientiDb dst = new ClientiDb();
									if (!ClientiDb.Search(ref cmd, record_data.rcs_cli, ref dst, false))
									{
										throw new RsaException(RsaException.ClientiMsg + $" ({record_data.rcs_cli})", RsaException.ClientiErr);
									}
									if (string.IsNullOrWhiteSpace(dst.cli_codfis))
									{
										throw new RsaException(RsaException.CliCodfisMsg + $" ({record_data.rcs_cli})", RsaException.CliCodfisErr);
									}
									if (DbUtils.IsItalian(dst.cli_naz) && string.IsNullOrWhiteSpace(dst.cli_num_autorizzazione))
									{
										throw new RsaException(RsaException.CliAutorizzazioneMsg + $" ({record_data.rcs_cli})", RsaException.CliAlboErr);
									}
									data.AddObjectAt(-1, "destinatario");
									JsonObject data2c = data.ObjectAt(data.Size - 1);
									data2c.AddStringAt(-1, "denominazione", dst.cli_desc);
									data2c.AddStringAt(-1, "codice_fiscale", dst.cli_codfis);
									if (DbUtils.IsItalian(dst.cli_naz))
									{
										data2c.AddStringAt(-1, "num_autorizzazione", dst.cli_num_autorizzazione);
									}
								}
							}

							if (record_data.rcs_dst != 0)
							{
								// Codes 8 and 9 take the destination from rcs_dst instead. The two
								// destination blocks never both run because their code ranges do
								// not overlap.
								if (record_data.rcs_cop == 9 || record_data.rcs_cop == 8)
								{
									ClientiDb dst = new ClientiDb();
									if (!ClientiDb.Search(ref cmd, record_data.rcs_dst, ref dst, false))
									{
										throw new RsaException(RsaException.ClientiMsg + $" ({record_data.rcs_dst})", RsaException.ClientiErr);
									}
									if (string.IsNullOrWhiteSpace(dst.cli_codfis))
									{
										throw new RsaException(RsaException.CliCodfisMsg + $" ({record_data.rcs_dst})", RsaException.CliCodfisErr);
									}
									if (DbUtils.IsItalian(dst.cli_naz) && string.IsNullOrWhiteSpace(dst.cli_num_autorizzazione))
									{
										throw new RsaException(RsaException.CliAutorizzazioneMsg + $" ({record_data.rcs_dst})", RsaException.CliAlboErr);
									}

									data.AddObjectAt(-1, "destinatario");
									JsonObject data2r = data.ObjectAt(data.Size - 1);
									data2r.AddStringAt(-1, "denominazione", dst.cli_desc);
									data2r.AddStringAt(-1, "codice_fiscale", dst.cli_codfis);
									if (DbUtils.IsItalian(dst.cli_naz))
									{
										data2r.AddStringAt(-1, "num_autorizzazione", dst.cli_num_autorizzazione);
									}
								}
							}
							#endregion

							#region Sezione INTERMEDIARIO
							// Each intermediary is reloaded from the client table. Missing tax
							// code or albo aborts the batch, and the built array is copied into
							// the movement as intermediari.
							if (record_data.min_list != null && record_data.min_list.Count != 0)
							{
								JsonArray arr_list = new JsonArray();

								foreach (MovIntermediariDb min in record_data.min_list)
								{
									JsonObject data2m = new JsonObject();
									ClientiDb cli_int = new ClientiDb();
									if (!ClientiDb.Search(ref cmd, min.min_cli, ref cli_int, false))
									{
										throw new RsaException(RsaException.ClientiMsg + $" ({min.min_cli})", RsaException.ClientiErr);
									}
									if (string.IsNullOrWhiteSpace(cli_int.cli_codfis))
									{
										throw new RsaException(RsaException.CliCodfisMsg + $" ({min.min_cli})", RsaException.CliCodfisErr);
									}
									
									if (string.IsNullOrWhiteSpace(cli_int.cli_albo_gest_amb))
									{
										throw new RsaException(RsaException.CliAlboMsg + $" ({min.min_cli})", RsaException.CliAlboErr);
									}
									data2m.AddStringAt(-1, "denominazione", cli_int.cli_desc);
									data2m.AddStringAt(-1, "codice_fiscale", cli_int.cli_codfis);
									data2m.AddStringAt(-1, "num_iscrizione_albo", cli_int.cli_albo_gest_amb);
									arr_list.AddObjectCopyAt(-1, data2m);
								}

								data.AddArrayCopyAt(-1, "intermediari", arr_list);
							}
							#endregion

							#region annotazioni
							// Non-correction movements carry annotations only when present;
							// corrections add theirs at 731.
							if (!string.IsNullOrWhiteSpace(record_data.rcs_annotazioni))
							{
								data.AddStringAt(-1, "annotazioni", record_data.rcs_annotazioni);
							}
							#endregion

						}

						// The movement is copied into the batch array, so later changes to data
						// would not reach it.
						json_data_array.AddObjectCopyAt(-1, data);

						#endregion

					}

					// Pretty printing stays on for the body emitted below. The logged text and the
					// sent body are therefore the same, and the digest covers exactly what is
					// sent.
					json_data_array.EmitCompact = false;
					Log.Information(json_data_array.Emit());

					// StringContent sets the content type with the UTF-8 charset. That full header
					// value is what gets signed at 1173.
					var content = new StringContent(json_data_array.Emit(), Encoding.UTF8, "application/json");
					var token_handler = new JsonWebTokenHandler();

					// The x5c header holds the DER form of the certificate in base64. Audience and
					// issuer come from the startup options, and the key type chosen at 79 decides
					// between RSA and ECDsa signing.
					SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
					{
						AdditionalHeaderClaims = new Dictionary<string, object>
						{
							{ "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } }
						},
						Audience = DbUtils.GetStartupOptions().RentriAud,
						Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
						Claims = new Dictionary<string, object>
						{
							{ "jti", token_jti }
						},
						SigningCredentials = alg == "RS256" ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
					};
					// The bearer token is created before signed_headers is added, so it carries
					// only the jti and the standard claims.
					string id_auth = token_handler.CreateToken(token_descriptor);

					SHA256 sha256 = SHA256.Create();
					// The digest is the base64 SHA-256 of the exact body bytes with the prefix
					// SHA-256=. It is sent both as the Digest header and inside the signature
					// token.
					string disg = $"SHA-256={Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync()))}";

					// Adding to the shared Claims dictionary makes the second token carry jti plus
					// the digest and content type. Both tokens therefore share one jti.
					var signed_headers = new Dictionary<string, string>
					{
						{ "digest", disg },
						{ "content-type", content.Headers.ContentType?.ToString() }
					};
					((IDictionary<string, object>)token_descriptor.Claims).Add("signed_headers", signed_headers);
					string signature = token_handler.CreateToken(token_descriptor);

					// Send the request
					var http_client = new HttpClient
					{
						DefaultRequestHeaders =
						{
							{ "Authorization", "Bearer " + id_auth },
							{ "Digest", disg },
							{ "Agid-JWT-Signature", signature },
							{ "Accept", "application/json, application/problem+json" }
						}
					};

					// The bearer token, digest, signature token and Accept header are set as the
					// client's default headers. The body is the same content object whose bytes
					// were hashed.
					var res = await http_client.PostAsync(api, content);
					if (!res.IsSuccessStatusCode)
					{
						string body_msg = "";
						// Only a 400 response has its body read into the error message; other
						// failures report the status and reason phrase alone.
						if (res.StatusCode == HttpStatusCode.BadRequest)
						{
							body_msg = await res.Content.ReadAsStringAsync();
						}
						throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase + " " + body_msg);
					}

					string result = await res.Content.ReadAsStringAsync();
					JsonObject jsonData = new JsonObject();
					// A response that Chilkat cannot parse aborts before any record is updated.
					if (!jsonData.Load(result))
					{
						throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
					}
					
					// The single transaction id from the response is stored on every record of the
					// batch.
					string transazione_id = jsonData.StringOf("transazione_id").Trim();

					#endregion

					#region Aggiorna registri

					// The remote service has already accepted the batch by now. Records rewritten
					// before an exception in this loop keep their update, and later records keep
					// their previous state.
					FacileJson<RegistroCarScaDb> res_send = new FacileJson<RegistroCarScaDb>();
					foreach (RegistroCarScaDb record in value.Data)
					{
						RegistroCarScaDb record_data = record;
						// Each record is reloaded so the rewrite starts from its stored values
						// instead of the posted ones.
						if (!RegistroCarScaDb.Search(ref cmd, record_data.rcs_registro, record_data.rcs_anno, record_data.rcs_codice, ref record_data, true))
						{
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Record non trovato");
						}

						// Salvo il json in file
						string base_dir = Assembly.GetExecutingAssembly().Location;
						// Files go under the assembly's folder. If GetDirectoryName returns null,
						// the hosting root is used instead.
						base_dir = Path.GetDirectoryName(base_dir);
						if (base_dir != null)
						{
							base_dir += "/Rentri";
						}
						else
						{
							base_dir = HostingEnvironment.MapPath("/") + "/Rentri";
						}

						// The folders are Rentri/RegistriCarSca/<trimmed register>/<year>.
						// CreateDirectory does nothing for folders that already exist.
						Directory.CreateDirectory(base_dir);
						base_dir += "/RegistriCarSca";
						Directory.CreateDirectory(base_dir);
						base_dir = base_dir + "/" + record_data.rcs_registro.Trim();
						Directory.CreateDirectory(base_dir);
						base_dir += $"/{record_data.rcs_anno}";
						Directory.CreateDirectory(base_dir);
						// The code is padded to six digits, so 42 becomes 000042_invio_ followed
						// by the transaction id suffix.
						base_dir += $"/{record_data.rcs_codice:000000}_invio_{record_data.rcs_transaction_id.Trim()}.json";

						jsonData.EmitCompact = false;
						// The whole response, not this record's payload, is written, so every
						// record of the batch gets the same content.
						jsonData.WriteFile(base_dir);

						// Aggiorno il record di invio
						object dbError = null;
						// The rewrite stamps the local send time and the new transaction id, sets
						// rcs_esito to 0 and clears rcs_conservazione_invio.
						record_data.rcs_data_invio_rentri = DateTime.Now;
						record_data.rcs_transaction_id = transazione_id;
						record_data.rcs_esito = 0;
						record_data.rcs_conservazione_invio = false;
						RegistroCarScaDb.Write(ref cmd, DbMessage.DB_REWRITE, ref record_data, ref dbError, true);

						// The result list is created on the first record, and RecordsTotal counts
						// the rows added, matching the input count when all succeed.
						if (res_send.Data == null)
						{
							res_send.Data = new List<RegistroCarScaDb>();
						}

						res_send.Data.Add(record_data);
						res_send.RecordsTotal++;
					}

					connection.Close();
					#endregion

					return res_send;
				}
			}
			catch (RsaException e)
			{
				// Domain validation errors become a 500 whose body carries the RsaException code
				// and message.
				var rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException e)
			{
				// The native code of the first ODBC error is reported, or 0 when the exception
				// lists none.
				int error_code = 0;
				if (e.Errors.Count > 0)
				{
					error_code = e.Errors[0].NativeError;
				}
				var rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error_code, e.Message, e.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (CryptographicException)
			{
				// Certificate and key errors pass through unchanged instead of being wrapped by
				// the general handler.
				throw;
			}
			catch (HttpException)
			{
				throw;
			}
			catch (HttpResponseException ex)
			{
				// Rethrowing keeps the original status of an HttpResponseException, such as the
				// 400s raised above. Without this clause the general handler below would turn it
				// into a 500.
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception e)
			{
				// Any other failure becomes a 500 with error code 0.
				var rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
		}
	}
}
