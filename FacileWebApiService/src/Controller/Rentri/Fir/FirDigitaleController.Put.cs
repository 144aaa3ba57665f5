/*
 * Validates a single FirDigitaleDb record sent by PUT, maps it field by field into a nested
 * FirDigitaleBody, and submits it to the remote formulari API signed with the configured client
 * certificate. The submission takes two signed calls in a fixed order: a PUT of the body returns a
 * transazione_id, and a GET on that transaction's result endpoint returns the outcome. Each call
 * carries a bearer JWT and a second JWT whose signed_headers claim binds the body digest and
 * content type, with the certificate embedded in the x5c header. Only when the result reports no
 * error is the record updated in the local database and echoed back. Every failure leaves as an
 * HttpResponseException, with validation errors as 400, remote errors with the remote status code,
 * and anything else as 500.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using Chilkat;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models.Rentri.Fir;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace FacileWebApiService.Controller.Rentri.Fir
{

    // NOTA: è possibile utilizzare il comando "Rinomina" del menu "Refactoring" per modificare il nome di classe "FirDigitale" nel codice e nel file di configurazione contemporaneamente.
    public partial class FirDigitaleController : RsaApiController
    {
        // PUT api/fir/fir-digitale/put/5
        [HttpPut]
        [Route("api/fir/fir-digitale/put/{numero}")]
        public async Task<FacileJson<FirDigitaleDb>> Put(int numero, [FromBody] FacileJson<FirDigitaleDb> value)
        {
            // A missing or unparseable body binds to null, so it is rejected before any member
            // access.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            // RecordsTotal must agree with the actual list size; for example Data with 2 items and
            // RecordsTotal 3 fails here, while 2 and 2 passes this check but still fails the
            // single-record check below.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            // il token è già controllato dalla classe base apisecurity

            // Lettura dal Body

            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            // Validation failures thrown inside this block are HttpResponseExceptions, which the
            // matching catch logs and rethrows unchanged, so they still reach the client as 400
            // rather than being wrapped as 500.
            try
            {
                // Fresh response envelope; it receives the record only after both remote calls and
                // the database update succeed.
                var json = new FacileJson<FirDigitaleDb>();

                var frd = value.Data[0];

                // The route id and the record id must match; for example PUT .../put/5 with frd_id
                // 7 gives 400.
                if (frd.frd_id != numero)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "Id risorsa non corrisponde all'id dei dati");
                }

                // The certificate is reloaded from the configured path on every request, and its
                // private key signs both JWT pairs below; EphemeralKeySet keeps the key in memory
                // instead of persisting it to a key store.
                var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);

                string algo;
                // The JWT algorithm follows the certificate's public key type: RSA keys give
                // RS256, ECC keys give ES256, and any other type throws, which the generic catch
                // turns into a 500.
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

                // The URL is built before frd_numero_fir is checked, but the check below throws
                // before any request is sent, so an empty number never reaches the server.
                var api = $"{DbUtils.GetStartupOptions().RentriUrl}/formulari/v1.0/{frd.frd_numero_fir}";
                var jti = Guid.NewGuid().ToString();
                var body = new ViewModel.Rentri.FirDigitaleBody();
                body.num_iscr_sito = DbUtils.GetStartupOptions().RentriNumIscizioneSito;

                body.dati_partenza = new ViewModel.Rentri.DatiPartenza();

                if (string.IsNullOrWhiteSpace(frd.frd_numero_fir))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "Il numero FIR è obbligatorio");
                }

                body.dati_partenza.numero_fir = frd.frd_numero_fir;

                body.dati_partenza.produttore = new ViewModel.Rentri.Produttore();

                // Name and tax code use IsNullOrWhiteSpace, while the address fields below use
                // IsNullOrEmpty, so an address of only spaces passes validation.
                if (string.IsNullOrWhiteSpace(frd.cli_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "La denominazione del produttore è obbligatoria");
                }

                body.dati_partenza.produttore.denominazione = frd.cli_desc;

                if (string.IsNullOrWhiteSpace(frd.cli_codfis))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "il codice fiscale  del produttore è obbligatorio");
                }

                body.dati_partenza.produttore.codice_fiscale = frd.cli_codfis;

                if (string.IsNullOrEmpty(frd.ulo_indirizzo))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "L'indirizzo del produttore è obbligatorio");
                }

                if (string.IsNullOrEmpty(frd.ulo_cod_istat))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "Il codice del comune del produttore è obbligatorio");
                }

                if (string.IsNullOrEmpty(frd.ulo_cap))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "Il CAP del produttore è obbligatorio");
                }

                body.dati_partenza.produttore.indirizzo = new ViewModel.Rentri.Indirizzo();
                body.dati_partenza.produttore.indirizzo.citta = new ViewModel.Rentri.Citta();
                body.dati_partenza.produttore.indirizzo.indirizzo = frd.ulo_indirizzo;
                body.dati_partenza.produttore.indirizzo.citta.comune_id = frd.ulo_cod_istat;
                body.dati_partenza.produttore.indirizzo.cap = frd.ulo_cap;

                // A nonzero frd_cli_prd adds a separate production location; its prd_ fields are
                // copied without the mandatory checks applied to the main address.
                if (frd.frd_cli_prd != 0)
                {
                    body.dati_partenza.produttore.luogo_produzione = new ViewModel.Rentri.Indirizzo();
                    body.dati_partenza.produttore.luogo_produzione.citta = new ViewModel.Rentri.Citta();
                    body.dati_partenza.produttore.luogo_produzione.indirizzo = frd.prd_indirizzo;
                    body.dati_partenza.produttore.luogo_produzione.citta.comune_id = frd.prd_cod_istat;

                    body.dati_partenza.produttore.luogo_produzione.cap = frd.prd_cap;
                }

                // The check is on cli_tau being positive, while the values sent are
                // cli_num_autorizzazione and cli_tau_code, which are not themselves checked here.
                if (frd.cli_tau <= 0)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "L' autorizzazione del produttore è obbligatoria");
                }

                body.dati_partenza.produttore.autorizzazione = new ViewModel.Rentri.Autorizzazione();
                body.dati_partenza.produttore.autorizzazione.numero = frd.cli_num_autorizzazione;
                body.dati_partenza.produttore.autorizzazione.tipo = frd.cli_tau_code;

                body.dati_partenza.produttore.detentore = frd.frd_detentore;
                body.dati_partenza.produttore.numero_iscrizione_albo = frd.cli_albo_gest_amb;

                body.dati_partenza.destinatario = new ViewModel.Rentri.Destinatario();

                if (string.IsNullOrWhiteSpace(frd.dst_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "La denominazione del destinatario è obbligatoria");
                }

                body.dati_partenza.destinatario.denominazione = frd.dst_desc;

                if (string.IsNullOrWhiteSpace(frd.dst_codfis))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "Il codice fiscale del destinatario è obbligatorio");
                }

                body.dati_partenza.destinatario.codice_fiscale = frd.dst_codfis;

                if (string.IsNullOrEmpty(frd.dlo_indirizzo))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "L'indirizzo del destinatario è obbligatorio");
                }

                if (string.IsNullOrEmpty(frd.dlo_cod_istat))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "Il codice del comune del destinatario è obbligatorio");
                }

                if (string.IsNullOrEmpty(frd.dlo_cap))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "Il CAP del destinatario è obbligatorio");
                }

                body.dati_partenza.destinatario.indirizzo = new ViewModel.Rentri.Indirizzo();
                body.dati_partenza.destinatario.indirizzo.indirizzo = frd.dlo_indirizzo;
                body.dati_partenza.destinatario.indirizzo.citta = new ViewModel.Rentri.Citta();
                body.dati_partenza.destinatario.indirizzo.citta.comune_id = frd.dlo_cod_istat;
                body.dati_partenza.destinatario.indirizzo.cap = frd.dlo_cap;

                // Same rule as for the producer: dst_tau must be positive, and the number and code
                // sent come from separate fields.
                if (frd.dst_tau <= 0)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "L' autorizzazione del destinario è obbligatoria");
                }

                body.dati_partenza.destinatario.autorizzazione = new ViewModel.Rentri.Autorizzazione();
                body.dati_partenza.destinatario.autorizzazione.numero = frd.dst_num_autorizzazione;
                body.dati_partenza.destinatario.autorizzazione.tipo = frd.dst_tau_code;

                if (string.IsNullOrEmpty(frd.opr_code))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "L'attività del destinatario è obbligatoria");
                }

                body.dati_partenza.destinatario.attivita = frd.opr_code;
                body.dati_partenza.destinatario.numero_iscrizione_albo = frd.dst_albo_gest_amb;

                // At least one carrier is required; every element of fdt_list becomes one entry in
                // the trasportatori list, in list order.
                if (frd.fdt_list == null || frd.fdt_list.Count == 0)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "Deve essere presente almeno un trasportatore");
                }

                body.dati_partenza.trasportatori = new List<ViewModel.Rentri.Trasportatore>();
                foreach (var ft in frd.fdt_list)
                {
                    var tr = new ViewModel.Rentri.Trasportatore();
                    tr.codice_fiscale = ft.cli_codfis;
                    tr.denominazione = ft.cli_desc;
                    tr.numero_iscrizione_albo = ft.cli_albo_gest_amb;
                    var tt = "";
                    // Transport type codes map as 0 to Terrestre, 1 to Ferroviario and 2 to
                    // Marittimo; any other value leaves tt empty, and an empty string is sent.
                    switch (ft.fdt_tipo_trasporto)
                    {
                        case 0:
                            tt = "Terrestre";
                            break;
                        case 1:
                            tt = "Ferroviario";
                            break;
                        case 2:
                            tt = "Marittimo";
                            break;
                    }

                    tr.tipo_trasporto = tt;
                    // The local fdt_id is forwarded as trasportatore_id.
                    tr.trasportatore_id = ft.fdt_id;

                    body.dati_partenza.trasportatori.Add(tr);
                }

                // Intermediaries are optional; the list is always created, so it is sent empty
                // when fdi_list has no items.
                body.dati_partenza.intermediari = new List<ViewModel.Rentri.Intermediario>();
                foreach (var fi in frd.fdi_list)
                {
                    var tin = new ViewModel.Rentri.Intermediario();
                    tin.codice_fiscale = fi.cli_codfis;
                    tin.denominazione = fi.cli_desc;
                    tin.numero_iscrizione_albo = fi.cli_albo_gest_amb;
                    body.dati_partenza.intermediari.Add(tin);
                }

                body.dati_partenza.rifiuto = new ViewModel.Rentri.Rifiuto();

                if (string.IsNullOrWhiteSpace(frd.eer_code))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "Il codice EER del rifiuto è obbligatorio");
                }

                body.dati_partenza.rifiuto.codice_eer = frd.eer_code;

                // Codes ending in 99 require a description; for example "200199" with a blank
                // frd_desc_eer gives 400, while "200101" does not need one.
                if (frd.eer_code.EndsWith("99") && string.IsNullOrWhiteSpace(frd.frd_desc_eer))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "La descrizione del rifiuto è obbligatoria se il codice EER finisce con 99");
                }

                body.dati_partenza.rifiuto.descrizione = frd.frd_desc_eer;

                if (string.IsNullOrWhiteSpace(frd.prv_code))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "La provenienza del rifiuto è obbligatoria");
                }

                body.dati_partenza.rifiuto.provenienza = frd.prv_code;
                // The chemical-physical characteristics are always sent as an empty string.
                body.dati_partenza.rifiuto.caratteristiche_chimico_fisiche = "";
                // The hazard list is only created when there is at least one entry, so with an
                // empty fcp_list this code leaves caratteristiche_pericolo unset.
                if (frd.fcp_list.Count > 0)
                {
                    body.dati_partenza.rifiuto.caratteristiche_pericolo = new List<string>();
                }

                foreach (var fc in frd.fcp_list)
                {
                    body.dati_partenza.rifiuto.caratteristiche_pericolo.Add(fc.cap_code);
                }

                if (string.IsNullOrWhiteSpace(frd.stf_code))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "Lo stato fisico del rifiuto è obbligatorio");
                }

                body.dati_partenza.rifiuto.stato_fisico = frd.stf_code;

  
                // The quantity must be strictly positive; zero and negative values are rejected.
                if (frd.frd_quantita <= 0)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "La quantità del del rifiuto è obbligatoria");
                }

                body.dati_partenza.rifiuto.quantita = new ViewModel.Rentri.Quantita();
                body.dati_partenza.rifiuto.quantita.valore = frd.frd_quantita;

                if (string.IsNullOrWhiteSpace(frd.frd_um))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "L'unità di misura della quantità del rifiuto obbligatoria");
                }

                body.dati_partenza.rifiuto.quantita.unita_misura = frd.frd_um;

                body.dati_partenza.rifiuto.verificato_in_partenza = frd.frd_peso_verificato_in_partenza;
                body.dati_partenza.rifiuto.trasporto_adr = frd.frd_trasporto_adr;
                // ADR data is attached only when frd_trasporto_adr is true; the class, UN number
                // and note are not validated.
                if (frd.frd_trasporto_adr)
                {
                    body.dati_partenza.rifiuto.dati_adr = new ViewModel.Rentri.DatiAdr();
                    body.dati_partenza.rifiuto.dati_adr.classe = frd.frd_classe;
                    body.dati_partenza.rifiuto.dati_adr.numero_onu = frd.frd_num_onu;
                    body.dati_partenza.rifiuto.dati_adr.note = frd.frd_note;
                }
                // The classification analysis block is sent only when an analysis type is present;
                // date and number are copied as they are.
                if (string.IsNullOrWhiteSpace(frd.frd_analisi_tipo) == false)
                {
                    body.dati_partenza.rifiuto.analisi_classificazione =
                        new ViewModel.Rentri.AnalisiClassificazione();
                    body.dati_partenza.rifiuto.analisi_classificazione.data = frd.frd_analisi_data;
                    body.dati_partenza.rifiuto.analisi_classificazione.numero = frd.frd_analisi_numero;
                    body.dati_partenza.rifiuto.analisi_classificazione.tipo = frd.frd_analisi_tipo;
                }
                // The package count is sent as a string produced by ToString on frd_colli.
                body.dati_partenza.rifiuto.numero_colli = frd.frd_colli.ToString();
                body.dati_partenza.rifiuto.rinfusa = frd.frd_alla_rinfusa;
                // A partial transshipment block is added only when an origin FIR number is
                // present; it fills produttore_originario from the trp_ fields.
                if (string.IsNullOrWhiteSpace(frd.frd_num_fir_origine) == false)
                {
                    body.dati_partenza.trasbordo_parziale_origine =
                        new ViewModel.Rentri.TrasbordoParzialeOrigine();
                    body.dati_partenza.trasbordo_parziale_origine.numero_fir_origine = frd.frd_num_fir_origine;
                    body.dati_partenza.trasbordo_parziale_origine.produttore_originario.denominazione =
                        frd.trp_cli_desc;
                    body.dati_partenza.trasbordo_parziale_origine.produttore_originario.codice_fiscale =
                        frd.trp_cli_codfis;
                    body.dati_partenza.trasbordo_parziale_origine.causale = frd.frd_causale;
                }

                body.dati_partenza.annotazioni = frd.frd_annotazioni;
                body.dati_trasporto_partenza = new ViewModel.Rentri.DatiTrasportoPartenza();
                body.dati_trasporto_partenza.conducente = new ViewModel.Rentri.Conducente();
                body.dati_trasporto_partenza.conducente.cognome = "TEST NOME CONDUCENTE";
                body.dati_trasporto_partenza.conducente.nome = "TEST COGNOME CONDUCENTE";
                body.dati_trasporto_partenza.targa_automezzo = "AA1234BB";
                // DateTime.Now is local server time, serialized as it is.
                body.dati_trasporto_partenza.data_ora_inizio_trasporto = DateTime.Now;

                // These exact serialized bytes are both hashed for the digest and sent as the PUT
                // body, so the same content object must be used for both or the signature no
                // longer matches the request.
                var json_body = System.Text.Json.JsonSerializer.Serialize(body);
                var content = new StringContent(json_body, Encoding.UTF8, "application/json");
                var token_handler = new JsonWebTokenHandler();

                // The descriptor carries the certificate in x5c, the configured audience and
                // issuer, and a fresh random jti; the same jti appears in both tokens of this
                // call.
                var token_descriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>
                    {
                        // Incorporo il certificato in formato DER dentro l'header per la firma Auth
                        { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>
                    {
                        { "jti", jti }
                    },

                    // Utilizzo l'algoritmo RS256 o ES256 in base al tipo di chiave del certificato
                    SigningCredentials = algo == "RS256"
                        ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), algo)
                        : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algo)
                };


                // The bearer token is created before signed_headers is added, so it carries only
                // jti; creating it afterwards would put the digest into the authorization token as
                // well.
                var id_auth = token_handler.CreateToken(token_descriptor);

                // Calcolo l'hash del body della request e lo inserisco nella claim "signed_headers"
                var sha256 = SHA256.Create();
                var req_payload_hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
                // The digest header value is "SHA-256=" followed by the Base64 of the body hash,
                // and the same string goes into both the Digest header and the signed claim.
                var digest = "SHA-256=" + Convert.ToBase64String(req_payload_hash);
                // The content-type recorded here is the one StringContent sets from the UTF-8
                // encoding and media type, namely application/json with a utf-8 charset, so it
                // matches the header actually sent.
                var signed_headers = new Dictionary<string, string>
                {
                    { "digest", digest },
                    { "content-type", content.Headers.ContentType?.ToString() }
                };
                // Adding to Claims mutates the descriptor, and Dictionary.Add throws on a repeated
                // key, so the result call below builds a new descriptor instead of reusing this
                // one.
                token_descriptor.Claims.Add("signed_headers", signed_headers);

                // The second token adds the signed_headers claim and is sent in the
                // Agid-JWT-Signature header.
                var rest_agid_jwt_signature = token_handler.CreateToken(token_descriptor);

                // The headers are set as the client's defaults, so this client is tied to this one
                // call; Content-Type travels on the content itself.
                var http_client = new HttpClient
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", "Bearer " + id_auth },
                        { "Digest", digest },
                        { "Agid-JWT-Signature", rest_agid_jwt_signature.ToString() },
                        { "Accept", "application/json, application/problem+json" }
                    }
                };
                // The PUT sends the validated body to the URL built from the FIR number.
                var res = await http_client.PutAsync(api, content);
                var res_body = await res.Content.ReadAsStringAsync();

                // On a non-success status the raw response body overwrites the log file and the
                // remote status code and reason are passed back to the caller.
                if (res.IsSuccessStatusCode == false)
                {
                    File.WriteAllText(DbUtils.GetProgramPath() + "\\Log\\EsitoPutFirDigitale.json", res_body);
                    throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                }

                var jsonRes = new JsonObject();
                // Load returns false when the text is not valid JSON, which is turned into an
                // RsaException and then a 500 by its catch.
                var b = jsonRes.Load(res_body);

                if (b == false)
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg,
                        RsaException.ConversioneJsonErr);
                }

                // The transaction id from the PUT response is the only link to the second call and
                // forms its URL path.
                var transazione_id = jsonRes.StringOf("transazione_id");

                // Second step: one GET on the transaction's result endpoint, signed the same way
                // but with a new jti; there is no retry or wait between the two calls.
                api = $"{DbUtils.GetStartupOptions().RentriUrl}/formulari/v1.0/{transazione_id}/result";
                jti = Guid.NewGuid().ToString();
                // GetAsync sends no body, but an empty content object is still built so the digest
                // and signed content-type describe a zero-length payload.
                content = new StringContent( "", Encoding.UTF8, "application/json");
                token_handler = new JsonWebTokenHandler();

                // A new descriptor is needed because the previous one already holds a
                // signed_headers claim.
                token_descriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>
                    {
                        // Incorporo il certificato in formato DER dentro l'header per la firma Auth
                        { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>
                    {
                        { "jti", jti }
                    },

                    // Utilizzo l'algoritmo RS256 o ES256 in base al tipo di chiave del certificato
                    SigningCredentials = algo == "RS256"
                        ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), algo)
                        : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algo)
                };


                id_auth = token_handler.CreateToken(token_descriptor);

                // Calcolo l'hash del body della request e lo inserisco nella claim "signed_headers"
                sha256 = SHA256.Create();
                req_payload_hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
                digest = "SHA-256=" + Convert.ToBase64String(req_payload_hash);
                signed_headers = new Dictionary<string, string>
                {
                    { "digest", digest },
                    { "content-type", content.Headers.ContentType?.ToString() }
                };
                token_descriptor.Claims.Add("signed_headers", signed_headers);

                rest_agid_jwt_signature = token_handler.CreateToken(token_descriptor);

                http_client = new HttpClient
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", "Bearer " + id_auth },
                        { "Digest", digest },
                        { "Agid-JWT-Signature", rest_agid_jwt_signature.ToString() },
                        { "Accept", "application/json, application/problem+json" }
                    }
                };
                // The result call uses the freshly built client and signature headers; the
                // certificate and algorithm are the ones chosen at the start.
                res = await http_client.GetAsync(api);
                res_body = await res.Content.ReadAsStringAsync();

                // A failed result call writes the same log file and passes the remote status back
                // to the caller.
                if (res.IsSuccessStatusCode == false)
                {
                    File.WriteAllText(DbUtils.GetProgramPath() + "\\Log\\EsitoPutFirDigitale.json", res_body);
                    throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                }

                jsonRes = new JsonObject();
                b = jsonRes.Load(res_body);

                if (b == false)
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg,
                        RsaException.ConversioneJsonErr);
                }


                // The parsed result is pretty-printed and overwrites the log file, so after a
                // successful run the file holds the latest result instead of an error body.
                jsonRes.EmitCompact = false;
                jsonRes.EmitCrLf = true;
                File.WriteAllText(DbUtils.GetProgramPath() + "\\Log\\EsitoPutFirDigitale.json", jsonRes.Emit());

                // A successful HTTP status can still carry errore set to true, which is reported
                // as a 500 and stops before the database update.
                if (jsonRes.BoolOf("errore") == true)
                {
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError,
                        "Sono presenti degli errori nel FIR inviato");
                }


                object obj = null;
                // The local record is updated only after both remote calls succeed with no
                // reported error; frd is passed by ref, so the record returned is whatever the
                // write leaves in it.
                DbUtils.SqlWrite<FirDigitaleDb, object>(FirDigitaleDb.Write, DbMessage.DB_UPDATE, ref frd, ref obj, true);
                // The new envelope may have no list yet, so one is created before adding the
                // single record.
                if (json.Data == null)
                {
                    json.Data = new List<FirDigitaleDb>();
                }

                json.Data.Add(frd);
                // Keeps RecordsTotal in step with Data.Count, the same pairing that is checked on
                // input.
                json.RecordsTotal++;

                return json;
            }
            catch (RsaException e)
            {
                // Application errors keep their own error code and stack trace in the response and
                // are sent as 500.
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message,
                    e.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException e)
            {
                // The first native ODBC error code is reported when present, otherwise 0.
                var error = 0;
                if (e.Errors.Count > 0)
                {
                    error = e.Errors[0].NativeError;
                }

                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, e.Message,
                    e.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException e)
            {
                // HttpResponseExceptions, both the 400 validation errors and the remote status
                // errors above, are only logged and then rethrown so their status code reaches the
                // client unchanged.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " +
                                  e.Message +
                                  "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Anything else, including certificate loading errors and the unsupported key
                // type, becomes a generic 500 with error code 0.
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message,
                    e.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

    }
}
