/*
 * Serves three HTTP GET actions that each call DbUtils.GetImpoOptions() and wrap one value in a
 * FacileJson envelope with a single-item Data list: the dit_anno year, the dit_listino value, or
 * the whole DitteDb record.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using System.Security.Cryptography;
using FacileWebApiService.Models;
using FacileWebApiService.Helpers;
using System.Web.Http.Cors;
using System.Web.Http.ModelBinding;
using RestSharp;
using Newtonsoft.Json;

namespace FacileWebApiService.Controller
{
    public class DitteController : RsaApiController
    {
        /// <summary>
        /// This action accepts cross-origin requests from any origin, header and method.
        /// </summary>
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [HttpGet]
        public FacileJson<int> GetCurrentYear()
        {
            var response = new FacileJson<int>();

            // Creates the list if the new FacileJson leaves Data null, so the Add below cannot
            // fail on a null list.
            if (response.Data == null)
            {
                response.Data = new List<int>();
            }
          

            response.Data.Add(DbUtils.GetImpoOptions().dit_anno);
            // Matches the one item just added.
            response.RecordsTotal = 1;
            return response;
        }


        [HttpGet]
        public FacileJson<int> GetListino()
        {
            var response = new FacileJson<int>();

            if (response.Data == null)
            {
                response.Data = new List<int>();
            }
          

            response.Data.Add(DbUtils.GetImpoOptions().dit_listino);
            response.RecordsTotal = 1;
            return response;
        }

        [HttpGet]
        public FacileJson<DitteDb> Get()
        {
            var response = new FacileJson<DitteDb>();
            if (response.Data == null)
            {
                response.Data = new List<DitteDb>();
            }
            // The full record also carries the dit_anno and dit_listino fields that the other two
            // actions return on their own.
            response.Data.Add(DbUtils.GetImpoOptions());
            response.RecordsTotal = 1;
            return response;
        }
    }
}
