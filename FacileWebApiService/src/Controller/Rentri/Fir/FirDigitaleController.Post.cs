/*
 * Validates a batch of digital waste-form records and submits each one to the remote formulari
 * API, signing every call with a client certificate named in the startup options. For each record,
 * the checked fields are copied into a FirDigitaleBody and POSTed with the given block code. The
 * returned transazione_id is used to GET the transaction result, and on success the form is
 * fetched by its numero_fir. Records run in order and the first failure ends the batch. Errors
 * leave as HttpResponseException; library, ODBC and other exceptions are wrapped in an RsaResponse
 * with status 500.
 */
using Chilkat;
using FacileWebApiService.Helpers;
using FacileWebApiService.ViewModel.Rentri;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web.Http;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace FacileWebApiService.Controller.Rentri.Fir
{
    public partial class FirDigitaleController : RsaApiController
    {

		/// <summary>
		/// Returns a FacileJson holding only the input records that passed all three remote calls,
		/// echoed back as received rather than as the server returned them. codice_blocco comes
		/// from the route and is passed unchanged into the POST query string.
		/// </summary>
		[Route("api/fir/fir-digitale/post/{codice_blocco}")]
		[HttpPost]
		public async Task<FacileJson<FirDigitaleGetById>> Post([FromBody] FacileJson<FirDigitaleGetById> value, string codice_blocco)
		{
			// These four checks sit before the try block, so their exceptions reach the caller
			// directly, without the HttpResponseException logging below.
			if (value == null)
			{
				throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}
			if (value.Data == null)
			{
                throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
			// RecordsTotal must equal the list length; for example three records sent with
			// RecordsTotal 2 are rejected before any remote call is made.
			if(value.Data.Count != value.RecordsTotal)
			{
				throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			}
			if (String.IsNullOrWhiteSpace(codice_blocco))
			{
				throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice blocco è obbligatorio");
			}
			try
			{
				// Result accumulator. A record is added only after its final lookup reports no
				// error, and any exception leaves the method, so a failure midway returns no
				// partial list even though earlier records were already submitted remotely.
				var json = new FacileJson<FirDigitaleGetById>();
				foreach (var frd in value.Data)
				{
					// The certificate is loaded again for each record. EphemeralKeySet keeps the
					// private key in memory only, and this one instance signs all three calls made
					// for the record.
					var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
					string algo;
					// The public key's OID friendly name selects the JWS algorithm: an RSA key
					// gives RS256 and an EC key, reported as ECC, gives ES256. Any other key type
					// throws, and the general catch turns that into a 500.
					if (cert.PublicKey.Oid.FriendlyName == "RSA")
					{
						algo = "RS256";
					}
					else if (cert.PublicKey.Oid.FriendlyName == "ECC")
					{
						algo = "ES256";
					}
					else
					{
						throw new InvalidOperationException("Unsupported key algorithm");
					}
					// The block code is appended as-is to the query string of the submission
					// endpoint.
					string api = DbUtils.GetStartupOptions().RentriUrl + "/formulari/v1.0/?codice_blocco=" + codice_blocco;

					// Each token gets its own random jti; every later call below generates a fresh
					// one.
					string jti = Guid.NewGuid().ToString();

					// The outgoing body takes num_iscr_sito from the startup options, never from
					// the caller, and starts with an empty DatiPartenza that the checks below fill
					// section by section.
					FirDigitaleBody adr = new FirDigitaleBody { num_iscr_sito = DbUtils.GetStartupOptions().RentriNumIscizioneSito, dati_partenza = new DatiPartenza() };
					// Validation stops at the first missing field, so the caller sees one message
					// at a time. Whitespace-only text counts as missing for most fields, but
					// comune_id, cap and attivita use IsNullOrEmpty, so a value made only of
					// spaces passes those three.
					if(frd.dati_partenza == null)
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "I dati di partenza sono obbligatori");
					}
					if (frd.dati_partenza.produttore == null)
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "I dati del produttore sono obbligatori");
					}
					if (String.IsNullOrWhiteSpace(frd.dati_partenza.produttore.denominazione))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "La denominazione del produttore è obbligatoria");
					}
					if (String.IsNullOrWhiteSpace(frd.dati_partenza.produttore.codice_fiscale))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "il codice fiscale  del produttore è obbligatorio");
					}
					if (frd.dati_partenza.produttore.indirizzo == null)
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "I dati dell'indirizzo del produttore sono obbligatori");
					}
					if (String.IsNullOrWhiteSpace(frd.dati_partenza.produttore.indirizzo.indirizzo))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "L'indirizzo del produttore è obbligatorio");
					}
					if (frd.dati_partenza.produttore.indirizzo.citta == null)
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "I dati della città del produttore sono obbligatori");
					}
					if (String.IsNullOrEmpty(frd.dati_partenza.produttore.indirizzo.citta.comune_id))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice del comune del produttore è obbligatorio");
					}
					if (String.IsNullOrEmpty(frd.dati_partenza.produttore.indirizzo.cap))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il CAP del produttore è obbligatorio");
					}
					if(frd.dati_partenza.produttore.autorizzazione == null)
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "I dati dell'autorizzazione del produttore sono obbligatori");
					}
					if(String.IsNullOrWhiteSpace(frd.dati_partenza.produttore.autorizzazione.tipo))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "L' autorizzazione del produttore è obbligatoria");
					}
					// The producer object is copied by reference only once all its required fields
					// are present; the destination below follows the same pattern.
					adr.dati_partenza.produttore = frd.dati_partenza.produttore;
					if (frd.dati_partenza.destinatario == null)
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "I dati del destinatario sono obbligatori");
					}
					if (String.IsNullOrWhiteSpace(frd.dati_partenza.destinatario.denominazione))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "La denominazione del destinatario è obbligatoria");
					}
					if (String.IsNullOrWhiteSpace(frd.dati_partenza.destinatario.codice_fiscale))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "il codice fiscale  del destinatario è obbligatorio");
					}
					if (frd.dati_partenza.destinatario.indirizzo == null)
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "I dati dell'indirizzo del destinatario sono obbligatori");
					}
					if (String.IsNullOrWhiteSpace(frd.dati_partenza.destinatario.indirizzo.indirizzo))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "L'indirizzo del destinatario è obbligatorio");
					}
					if (frd.dati_partenza.destinatario.indirizzo.citta == null)
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "I dati della città del destinatario sono obbligatori");
					}
					if (String.IsNullOrEmpty(frd.dati_partenza.destinatario.indirizzo.citta.comune_id))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice del comune del destinatario è obbligatorio");
					}
					if (String.IsNullOrEmpty(frd.dati_partenza.destinatario.indirizzo.cap))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il CAP del destinatario è obbligatorio");
					}
					if (frd.dati_partenza.destinatario.autorizzazione == null)
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "I dati dell'autorizzazione del destinatario sono obbligatori");
					}
					if (String.IsNullOrWhiteSpace(frd.dati_partenza.destinatario.autorizzazione.tipo))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "L' autorizzazione del destinatario è obbligatoria");
					}
					if(String.IsNullOrEmpty(frd.dati_partenza.destinatario.attivita))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "L'attività del destinatario è obbligatoria");
					}
					adr.dati_partenza.destinatario = frd.dati_partenza.destinatario;
					// At least one carrier is required. Intermediaries are copied without checks
					// and may be null.
					if (frd.dati_partenza.trasportatori == null || frd.dati_partenza.trasportatori.Count == 0)
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Deve essere presente almeno un trasportatore");

					}
					adr.dati_partenza.trasportatori = frd.dati_partenza.trasportatori;
					adr.dati_partenza.intermediari = frd.dati_partenza.intermediari;
					if (frd.dati_partenza.rifiuto == null)
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "I dati del rifiuto sono obbligatori");
					}
					if (String.IsNullOrWhiteSpace(frd.dati_partenza.rifiuto.codice_eer))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice EER del rifiuto è obbligatorio");
					}
					// EER codes ending in 99 need a description: 160199 without descrizione is
					// rejected, while 160103 passes without one.
					if(frd.dati_partenza.rifiuto.codice_eer.EndsWith("99") && String.IsNullOrWhiteSpace(frd.dati_partenza.rifiuto.descrizione))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "La descrizione del rifiuto è obbligatoria se il codice EER finisce con 99");
					}
					if (String.IsNullOrWhiteSpace(frd.dati_partenza.rifiuto.provenienza))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "La provenienza del rifiuto è obbligatoria");
					}
					if (String.IsNullOrWhiteSpace(frd.dati_partenza.rifiuto.stato_fisico))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Lo stato fisico del rifiuto è obbligatorio");
					}
					if (frd.dati_partenza.rifiuto.quantita == null)
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "I dati della quantità del del rifiuto è obbligatoria");
					}
					// A quantity of zero or less is treated as missing.
					if (frd.dati_partenza.rifiuto.quantita.valore <= 0)
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "La quantità del rifiuto è obbligatoria");
					}
					if (String.IsNullOrWhiteSpace(frd.dati_partenza.rifiuto.quantita.unita_misura))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "L'unità di misura della quantità del rifiuto è obbligatoria");
					}
					adr.dati_partenza.rifiuto = frd.dati_partenza.rifiuto;
					adr.dati_partenza.trasbordo_parziale_origine = frd.dati_partenza.trasbordo_parziale_origine;
					adr.dati_partenza.annotazioni = frd.dati_partenza.annotazioni;
					// Only the first transport entry is validated and mapped into
					// dati_trasporto_partenza; any further entries are not used here.
					if ( frd.dati_trasporto == null|| frd.dati_trasporto.Count <= 0)
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "I dati del trasporto iniziale sono obbligatori");
					}
					if (String.IsNullOrWhiteSpace(frd.dati_trasporto[0].conducente.cognome))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il cognome del conducente è obbligatorio");
					}
					adr.dati_trasporto_partenza.conducente.cognome = frd.dati_trasporto[0].conducente.cognome;
					if (String.IsNullOrWhiteSpace(frd.dati_trasporto[0].conducente.nome))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il nome del conducente è obbligatorio");
					}
					adr.dati_trasporto_partenza.conducente.nome = frd.dati_trasporto[0].conducente.nome;
					if (String.IsNullOrWhiteSpace(frd.dati_trasporto[0].targa_automezzo))
					{
						throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "La targa dell'automezzo è obbligatoria");
					}
					adr.dati_trasporto_partenza.targa_automezzo = frd.dati_trasporto[0].targa_automezzo;
					adr.dati_trasporto_partenza.targa_rimorchio = frd.dati_trasporto[0].targa_rimorchio;
					adr.dati_trasporto_partenza.percorso = frd.dati_trasporto[0].percorso;
					adr.dati_trasporto_partenza.presa_in_carico_rimorchio_precedente = frd.dati_trasporto[0].presa_in_carico_rimorchio_precedente;
					adr.dati_trasporto_partenza.data_ora_inizio_trasporto = frd.dati_trasporto[0].data_ora_inizio_trasporto;
					// The body is serialized once. Its exact UTF-8 bytes are used for both the
					// digest and the POST, so the body must not change after this point.
					string postContent = JsonSerializer.Serialize(adr);
					var content = new StringContent(postContent, Encoding.UTF8, "application/json");				
					var token_handler = new JsonWebTokenHandler();
					// The x5c header carries the base64 DER of the certificate so the receiver can
					// check the signature. Audience and issuer come from the startup options.
					var token_descriptor = new SecurityTokenDescriptor
					{
						AdditionalHeaderClaims = new Dictionary<string, object>()
						{
							{
								"x5c",
								new[]
								{
									Convert.ToBase64String(cert.Export(X509ContentType.Cert))
								}
							}
						},
						Audience = DbUtils.GetStartupOptions().RentriAud,
						Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
						Claims = new Dictionary<string, object>()
						{
							{"jti",jti }
						},
						SigningCredentials = algo == "RS256"
						   ? new SigningCredentials(new RsaSecurityKey(RSACertificateExtensions.GetRSAPrivateKey(cert)), algo)
						   : new SigningCredentials(new ECDsaSecurityKey(ECDsaCertificateExtensions.GetECDsaPrivateKey(cert)), algo)
					};
					// The bearer token is created before signed_headers is added to the claims, so
					// it carries only jti, audience and issuer.
					string id_auth = token_handler.CreateToken(token_descriptor);

					var sha256 = SHA256.Create();
					
					byte[] hashvalue;

					hashvalue = await content.ReadAsByteArrayAsync();

					// The Digest value has the form SHA-256= followed by the base64 hash of the
					// body bytes that are actually sent.
					string digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(hashvalue));

					// content-type is read from the StringContent, which includes the charset
					// parameter, so the signed value matches the header sent with the request.
					var contains = new Dictionary<string, string>()
					{
						{"digest", digest },
						{"content-type", content.Headers.ContentType?.ToString() }
					};
					// Because this adds to the same Claims dictionary, the second token differs
					// from the bearer only by signed_headers. Each later step builds a new
					// descriptor, since adding this key twice to one dictionary would throw.
					token_descriptor.Claims.Add("signed_headers", contains);

					string agid_jwt = token_handler.CreateToken(token_descriptor);

					var clientPost = new HttpClient()
					{
						DefaultRequestHeaders =
						{
							 { "Authorization", "Bearer "+id_auth },
							 { "Digest", digest },
							 { "Agid-JWT-Signature", agid_jwt.ToString() },
							 { "Accept", "application/json, application/problem+json" }

						}
					};

					HttpResponseMessage responsePost = await clientPost.PostAsync(api, content);
					string risultatoPost = await responsePost.Content.ReadAsStringAsync();
					// On failure the raw error body is saved to the log file, and the remote
					// status and reason phrase are passed back to the caller.
					if (!responsePost.IsSuccessStatusCode)
					{
						// Each write to this path replaces the file, so it holds only the latest
						// response written by any step.
						File.WriteAllText(DbUtils.GetProgramPath() + "\\Log\\EsitoPostFirDigitale.json", risultatoPost);
						throw this.CreateHttpResponseException(responsePost.StatusCode, responsePost.ReasonPhrase);
					}
					else
					{
						// Chilkat JsonObject.Load returns false for text that is not valid JSON.
						// That case is raised as an RsaException and reaches the caller as a 500
						// through the first catch.
						JsonObject JSonObj = new JsonObject();
						if (JSonObj.Load(risultatoPost) == false)
						{
							throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
						}
						// The transaction id from the POST response names the result resource
						// queried next.
						string transazioneId = JSonObj.StringOf("transazione_id");
						api = DbUtils.GetStartupOptions().RentriUrl + "/formulari/v1.0/" + transazioneId + "/result";
						jti = Guid.NewGuid().ToString();
						// The follow-up GETs send no body, but this empty UTF-8 JSON content still
						// supplies the digest and content type that the signature header covers.
						content = new StringContent("", Encoding.UTF8, "application/json");

						token_handler = new JsonWebTokenHandler();
						token_descriptor = new SecurityTokenDescriptor
						{
							AdditionalHeaderClaims = new Dictionary<string, object>()
							{
								{
									"x5c",
									new[]
									{
										Convert.ToBase64String(cert.Export(X509ContentType.Cert))
									}
								}
							},
							Audience = DbUtils.GetStartupOptions().RentriAud,
							Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
							Claims = new Dictionary<string, object>()
							{
								{"jti",jti }
							},
							SigningCredentials = algo == "RS256"
							   ? new SigningCredentials(new RsaSecurityKey(RSACertificateExtensions.GetRSAPrivateKey(cert)), algo)
							   : new SigningCredentials(new ECDsaSecurityKey(ECDsaCertificateExtensions.GetECDsaPrivateKey(cert)), algo)
						};

						// Same two-token order as for the POST: the bearer first, then
						// signed_headers added to this step's own claims dictionary.
						id_auth = token_handler.CreateToken(token_descriptor);

						sha256 = SHA256.Create();

						hashvalue = await content.ReadAsByteArrayAsync();

						digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(hashvalue));

						contains = new Dictionary<string, string>()
						{
							{"digest", digest },
							{"content-type", content.Headers.ContentType?.ToString() }
						};
						token_descriptor.Claims.Add("signed_headers", contains);

						agid_jwt = token_handler.CreateToken(token_descriptor);

						var clientResult = new HttpClient()
						{
							DefaultRequestHeaders =
						{
							 { "Authorization", "Bearer "+id_auth },
							 { "Digest", digest },
							 { "Agid-JWT-Signature", agid_jwt.ToString() },
							 { "Accept", "application/json, application/problem+json" }

						}
						};

						HttpResponseMessage responseResult = await clientResult.GetAsync(api);
						if (!responseResult.IsSuccessStatusCode)
						{
							// A failed result query is passed back with the remote status; unlike
							// the POST, its body is not logged.
							throw this.CreateHttpResponseException(responseResult.StatusCode, responseResult.ReasonPhrase);
						}
						string risultatoResult = await responseResult.Content.ReadAsStringAsync();
						JsonObject JSonObj1 = new JsonObject();
						if (JSonObj1.Load(risultatoResult) == false)
						{
							throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
						}
						// The result response is pretty-printed with CRLF line endings before it
						// overwrites the log file.
						JSonObj1.EmitCompact = false;
						JSonObj1.EmitCrLf = true;
						File.WriteAllText(DbUtils.GetProgramPath() + "\\Log\\EsitoPostFirDigitale.json", JSonObj1.Emit());
						// A true errore flag in the result body means the submission was refused
						// even though the HTTP call itself succeeded.
						if (JSonObj1.BoolOf("errore") == true)
						{
							throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, "Sono presenti degli errori nel FIR inviato");
						}
						else
						{
							// The numero_fir inside the esito object selects the form fetched in
							// the last step.
							api = DbUtils.GetStartupOptions().RentriUrl + "/formulari/v1.0/" + JSonObj1.ObjectOf("esito").StringOf("numero_fir");
							jti = Guid.NewGuid().ToString();
							content = new StringContent("", Encoding.UTF8, "application/json");

							token_handler = new Microsoft.IdentityModel.JsonWebTokens.JsonWebTokenHandler();
							token_descriptor = new Microsoft.IdentityModel.Tokens.SecurityTokenDescriptor
							{
								AdditionalHeaderClaims = new Dictionary<string, object>()
							{
								{
									"x5c",
									new[]
									{
										Convert.ToBase64String(cert.Export(X509ContentType.Cert))
									}
								}
							},
								Audience = DbUtils.GetStartupOptions().RentriAud,
								Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
								Claims = new Dictionary<string, object>()
							{
								{"jti",jti }
							},
								SigningCredentials = algo == "RS256"
                               ? new SigningCredentials(new RsaSecurityKey(RSACertificateExtensions.GetRSAPrivateKey(cert)), algo)
                               : new SigningCredentials(new ECDsaSecurityKey(ECDsaCertificateExtensions.GetECDsaPrivateKey(cert)), algo)
							};

							id_auth = token_handler.CreateToken(token_descriptor);

							sha256 = System.Security.Cryptography.SHA256.Create();

							hashvalue = await content.ReadAsByteArrayAsync();

							digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(hashvalue));

							contains = new Dictionary<string, string>()
										{
											{"digest", digest },
											{"content-type", content.Headers.ContentType?.ToString() }
										};
							token_descriptor.Claims.Add("signed_headers", contains);

							agid_jwt = token_handler.CreateToken(token_descriptor);

							var clientPut = new HttpClient()
							{
								DefaultRequestHeaders =
										{
											 { "Authorization", "Bearer "+id_auth },
											 { "Digest", digest },
											 { "Agid-JWT-Signature", agid_jwt.ToString() },
											 { "Accept", "application/json, application/problem+json" }

										}
							};

							// This last response is parsed and logged the same way, and only its
							// errore flag decides whether the record counts as accepted.
							HttpResponseMessage responsePut = await clientPut.GetAsync(api);
							risultatoPost = await responsePut.Content.ReadAsStringAsync();
							JsonObject JSonObjResult = new JsonObject();
							if (JSonObjResult.Load(risultatoPost) == false)
							{
								throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
							}
							JSonObjResult.EmitCompact = false;
							JSonObjResult.EmitCrLf = true;
							File.WriteAllText(DbUtils.GetProgramPath() + "\\Log\\EsitoPostFirDigitale.json", JSonObjResult.Emit());
							if (JSonObjResult.BoolOf("errore") == true)
							{
								throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, "Sono presenti degli errori nel FIR inviato");
							}
							// Data is created lazily on the first accepted record. With an empty
							// input list the loop never runs, and the returned object keeps
							// whatever Data its constructor set.
							if (json.Data == null)
							{
								json.Data = new List<FirDigitaleGetById>();
							}
							json.Data.Add(frd);
							// RecordsTotal grows by one for each record added to Data.
							json.RecordsTotal++;
						}
					}
				}
				return json;
			}
			catch (RsaException mm)
			{
				// An RsaException becomes an RsaResponse carrying its own error code and stack
				// trace, returned as a 500.
				RsaResponse RP = new RsaResponse(ExceptionsType.RSA_EXCEPTION, mm.GetError(), mm.Message, mm.GetStackTrace());
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, RP);
			}
			catch (OdbcException odbcEx)
			{
				// Takes the native code of the first ODBC error, or 0 when the error list is
				// empty.
				int k = 0;
				if (odbcEx.Errors.Count > 0)
				{
					k = odbcEx.Errors[0].NativeError;
				}
				RsaResponse RP = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, k, odbcEx.Message, odbcEx.StackTrace);
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, RP);
			}
			catch (HttpResponseException ex)
			{
				// Validation and remote-status exceptions raised inside the try are logged and
				// rethrown unchanged, keeping their status. This clause must stay before the
				// general one, or every one of them would become a 500.
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				// Anything else, including the unsupported-key case and network failures, becomes
				// a 500 with error code 0.
				RsaResponse RP = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, RP);
			}
		}
	}
}
