using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using FacileWebApiService.Extensions;
using FacileWebApiService.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// RENTRI setup check and the register numbering of documents.
    /// </summary>
    public static partial class DbUtils
    {
        #region RENTRI

        /// <summary>
        /// Refuses a RENTRI call when the settings it needs are missing: the service address, the
        /// token audience and issuer, and the certificate file. It throws an HttpResponseException
        /// carrying an RsaResponse (HTTP 500), so callers may run it outside their try block.
        /// </summary>
        public static void RentriSetupCheck(HttpRequestMessage request)
        {
            Startup opt = GetStartupOptions();
            string missing = null;
            if (string.IsNullOrWhiteSpace(opt.RentriUrl))
                missing = nameof(opt.RentriUrl);
            else if (string.IsNullOrWhiteSpace(opt.RentriAud))
                missing = nameof(opt.RentriAud);
            else if (string.IsNullOrWhiteSpace(opt.RentriCertIssuer))
                missing = nameof(opt.RentriCertIssuer);
            else if (string.IsNullOrWhiteSpace(opt.RentriCertPath) || !File.Exists(opt.RentriCertPath))
                missing = nameof(opt.RentriCertPath);
            if (missing == null)
                return;
            var error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaException.CampoObbligatorioErr,
                RsaException.CampoObbligatorioMsg + " : " + missing);
            var response = request != null
                ? request.CreateResponse(HttpStatusCode.InternalServerError, error)
                : new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(error), System.Text.Encoding.UTF8, "application/json")
                };
            throw new HttpResponseException(response);
        }

        /// <summary>
        /// A Chilkat JSON object as an ExpandoObject (nested objects and arrays included).
        /// </summary>
        public static ExpandoObject ConvertToExpandoObject(Chilkat.JsonObject json)
        {
            return JsonConvert.DeserializeObject<ExpandoObject>(json.Emit(), new ExpandoObjectConverter());
        }

        #endregion

        #region Register numbering

        // A document number is stored together with its register: each register owns a range of
        // stored numbers, and the number shown to the user is the offset inside that range (the
        // first number of the range, offset 0, means "no number").
        // One-letter registers "A".."Z" take ranges of GetGapRegistro() numbers from 0 upwards;
        // two-letter registers "AA".."ZZ" follow, with ranges of GetGapInterno() numbers.
        private const int GapRegistro = 10000000;
        private const int GapInterno = 1000000;
        private const int SingleRegisters = 26;

        /// <summary>
        /// Size of the number range of a one-letter register.
        /// </summary>
        public static int GetGapRegistro()
        {
            return GapRegistro;
        }

        /// <summary>
        /// Size of the number range of a two-letter register.
        /// </summary>
        public static int GetGapInterno()
        {
            return GapInterno;
        }

        /// <summary>
        /// True for a register of one or two letters A-Z.
        /// </summary>
        public static bool IsRegistroValid(string registro)
        {
            if (string.IsNullOrEmpty(registro) || registro.Length > 2)
                return false;
            foreach (char c in registro)
                if (c < 'A' || c > 'Z')
                    return false;
            return true;
        }

        /// <summary>
        /// 0-based index of a register: "A".."Z" are 0..25, "AA".."ZZ" 26..701. Surrounding blanks
        /// and lowercase are accepted; anything else is an invalid register.
        /// </summary>
        private static int GetRegistroIndex(string registro)
        {
            string reg = registro?.Trim().ToUpper();
            if (!IsRegistroValid(reg))
                throw new RsaException(RsaException.InvalidRegistroMsg + " (" + registro + ")", RsaException.InvalidRegistroErr);
            if (reg.Length == 1)
                return reg[0] - 'A';
            return SingleRegisters + (reg[0] - 'A') * 26 + (reg[1] - 'A');
        }

        private static string GetRegistroFromIndex(int index)
        {
            if (index < 0 || index >= SingleRegisters + 26 * 26)
                throw new RsaException(RsaException.InvalidRegistroMsg + " (" + index + ")", RsaException.InvalidRegistroErr);
            if (index < SingleRegisters)
                return ((char)('A' + index)).ToString();
            index -= SingleRegisters;
            return new string(new[] { (char)('A' + index / 26), (char)('A' + index % 26) });
        }

        /// <summary>
        /// First stored number of the register at the 0-based index (its offset 0).
        /// </summary>
        public static int GetFirstRegNumber(int registro)
        {
            if (registro < 0 || registro >= SingleRegisters + 26 * 26)
                throw new RsaException(RsaException.InvalidRegistroMsg + " (" + registro + ")", RsaException.InvalidRegistroErr);
            if (registro < SingleRegisters)
                return registro * GapRegistro;
            return SingleRegisters * GapRegistro + (registro - SingleRegisters) * GapInterno;
        }

        /// <summary>
        /// First stored number of the register (its offset 0).
        /// </summary>
        public static int GetFirstRegNumber(string registro)
        {
            return GetFirstRegNumber(GetRegistroIndex(registro));
        }

        /// <summary>
        /// Last stored number of the register at the 0-based index.
        /// </summary>
        public static int GetLastRegNumber(int registro)
        {
            return GetFirstRegNumber(registro) + (registro < SingleRegisters ? GapRegistro : GapInterno) - 1;
        }

        /// <summary>
        /// Last stored number of the register.
        /// </summary>
        public static int GetLastRegNumber(string registro)
        {
            return GetLastRegNumber(GetRegistroIndex(registro));
        }

        /// <summary>
        /// Stored number of the shown number num in the register.
        /// </summary>
        public static int GetStoredNumDoc(int num, string registro)
        {
            return GetFirstRegNumber(registro) + num;
        }

        /// <summary>
        /// Register a stored number belongs to.
        /// </summary>
        public static string GetRegistroFromStoredNumDoc(int num)
        {
            if (num < SingleRegisters * GapRegistro)
                return GetRegistroFromIndex(num / GapRegistro);
            return GetRegistroFromIndex(SingleRegisters + (num - SingleRegisters * GapRegistro) / GapInterno);
        }

        /// <summary>
        /// Number shown to the user for a stored number: its offset inside its register.
        /// </summary>
        public static int GetShowedNumDoc(int num)
        {
            return num - GetFirstRegNumber(GetRegistroFromStoredNumDoc(num));
        }

        /// <summary>
        /// Printed document number (shown number, register and year as the company's
        /// dit_suffisso_doc asks).
        /// </summary>
        public static string GetDecoratedNumDoc(short tipo, int num, string registro, DateTime data)
        {
            string numdoc = "";
            FattureExtensions.GetDecoratedNumDoc(tipo, num, registro, data, ref numdoc);
            return numdoc;
        }

        #endregion
    }
}
