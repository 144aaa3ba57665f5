/*
 * Defines the data shapes for article images: ArtimagJson is built from an ArtimagDb row by
 * copying its fields in the constructor, ImageListJson carries the few fields of one list entry,
 * and SwapList holds a single format value.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Data.Odbc;
using System.Security.Policy;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using static FacileWebApiService.Helpers.DbUtils;


namespace FacileWebApiService.Models
{
	/////////////////
	// ArtimagJson //
	/////////////////
	public class ArtimagJson
	{
		// Proprieta'
		public string img_codice { get; set; }
		public short img_tipo { get; set; }
		public short img_formato { get; set; }
		public DateTime? img_file_data { get; set; }
		public int img_web_id { get; set; }
		public string img_unused { get; set; }
		public string img_user { get; set; }
		public DateTime? img_last_update { get; set; }
		/// <summary>
		/// When filled, it holds the image as base64 text, since a JSON body carries no raw bytes.
		/// </summary>
		public string img_data { get; set; } // da base64

		// Costruttore
		public ArtimagJson(ArtimagDb img)
		{
			this.img_codice = img.img_codice;
			this.img_tipo = img.img_tipo;
			this.img_formato = img.img_formato;
			this.img_file_data = img.img_file_data;
			this.img_web_id = img.img_web_id;
			this.img_user = img.img_user;
			this.img_last_update = img.img_last_update;
			// img_data starts empty, so the image travels only if a caller fills it in later;
			// img_unused is not copied and stays null.
			this.img_data = "";

			return;
		}
	}

	////////////////////
	// ImageListJson  //
	////////////////////
	public class ImageListJson
	{
		// Proprieta'
		public string img_codice { get; set; } = "";
		public short img_tipo { get; set; }
		public short img_formato { get; set; }
		public DateTime? img_last_update { get; set; }
	}

	
	////////////////////
	// SwapList       //
	////////////////////
	public class SwapList
	{
		public short img_formato;
	}
}
