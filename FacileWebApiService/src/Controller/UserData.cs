/*
 * Defines UserData, which holds user, token, operator, agent and table data, and Credentials, the
 * login input. The UserData constructor sets empty or zero defaults for the user, token, operator
 * and agent fields and leaves the list fields null. It fills the three article table codes and
 * their full, singular and short names from DbUtils.GetImpoOptions through TabelleDb.GetTableName.
 */
using FacileWebApiService.Models;
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;

namespace FacileWebApiService.Controller
{
  public class UserData
  {
    /// <summary>
    /// Each new instance calls DbUtils and TabelleDb, so creating one depends on those calls
    /// succeeding. userEmail and start_token are not set and stay null.
    /// </summary>
    public UserData()
    {
      userId = 0;
      userName = "";
      userDesc = "";
      expiresIn = 0;
      token = "";
      login_id = 0;
      web_admin = false;
      // permessi, appType and depositi start as null rather than empty, so readers must check for
      // null until the lists are assigned.
      permessi = null;
      appType = null;
      depositi = null;
      tab_ope = 0;
      cod_ope = 0;
      des_ope = "";
      cod_age = 0;
      des_age = "";
      img_data = null;
      ditta = new DitteDb();

      // tabelle articoli
      tab_ta1 = DbUtils.GetImpoOptions().dit_ta1;
      // The second argument selects the name form: 1 fills des_full, 0 fills des_sin and 2 fills
      // des_short, and all three tables follow the same pattern.
      des_full_ta1 = TabelleDb.GetTableName(DbUtils.GetImpoOptions().dit_ta1, 1);
      des_sin_ta1 = TabelleDb.GetTableName(DbUtils.GetImpoOptions().dit_ta1, 0);
      des_short_ta1 = TabelleDb.GetTableName(DbUtils.GetImpoOptions().dit_ta1, 2);
      tab_ta2 = DbUtils.GetImpoOptions().dit_ta2;
      des_full_ta2 = TabelleDb.GetTableName(DbUtils.GetImpoOptions().dit_ta2, 1);
      des_sin_ta2 = TabelleDb.GetTableName(DbUtils.GetImpoOptions().dit_ta2, 0);
      des_short_ta2 = TabelleDb.GetTableName(DbUtils.GetImpoOptions().dit_ta2, 2);
      tab_ta3 = DbUtils.GetImpoOptions().dit_ta3;
      des_full_ta3 = TabelleDb.GetTableName(DbUtils.GetImpoOptions().dit_ta3, 1);
      des_sin_ta3 = TabelleDb.GetTableName(DbUtils.GetImpoOptions().dit_ta3, 0);
      des_short_ta3 = TabelleDb.GetTableName(DbUtils.GetImpoOptions().dit_ta3, 2);
    }

    public int userId { get; set; }
    public string userName { get; set; }
    public string userDesc { get; set; }
    public string userEmail { get; set; }
    public DateTime? start_token { get; set; }
    public Int32 expiresIn { get; set; }
    public string token { get; set; }
    public Int32 login_id { get; set; }
    public bool web_admin { get; set; }

    // tabelle articoli
    public Int16 tab_ta1 { get; set; }
    public Int16 tab_ta2 { get; set; }
    public Int16 tab_ta3 { get; set; }
    public string des_full_ta1 { get; set; }
    public string des_full_ta2 { get; set; }
    public string des_full_ta3 { get; set; }
    public string des_sin_ta1 { get; set; }
    public string des_sin_ta2 { get; set; }
    public string des_sin_ta3 { get; set; }

    // operatore
    public Int16 tab_ope { get; set; }
    public Int32 cod_ope { get; set; }
    public string des_ope { get; set; }
    public string des_short_ta1 { get; set; }
    public string des_short_ta2 { get; set; }
    public string des_short_ta3 { get; set; }

    // agente
    public Int32 cod_age { get; set; }
    public string des_age { get; set; }

    // immagine
    public string img_data { get; set; }

    // dati associati
    public DitteDb ditta { get; set; }
    public IList<Permessi> permessi { get; set; }
    public IList<DepositiDb> depositi { get; set; }
    public IList<string> appType { get; set; }
  }

  /// <summary>
  /// user and password default to empty strings, so a fresh instance never holds null for them.
  /// lic_codice and dev_mode default to 0 and false.
  /// </summary>
  public class Credentials
  {
    public string user { get; set; } = "";
    public string password { get; set; } = "";
    public Int32 lic_codice { get; set; }
    public bool dev_mode { get; set; }
  }
}
