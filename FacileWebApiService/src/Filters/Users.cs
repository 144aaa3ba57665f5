/*
 * Holds a user name and password with a last_update stamp set to local creation time; the
 * parameterless constructor starts both strings empty.
 */
namespace FacileWebApiService.Filters;

using System;

public class Users
{
    public string? user_name { get; set; }
    public string? password { get; set; }
    public DateTime last_update { get; set; }
    
    public Users()
    {
        this.user_name = "";
        this.password = "";
        this.last_update = DateTime.Now;
    }
    
    public Users(string usr, string pwd)
    {
        this.user_name = usr;
        this.password = pwd;
        this.last_update = DateTime.Now;
    }
}
