namespace FacileWebApi.Helpers
{
    /// <summary>
    /// One parameter of a where clause: the field it binds and its value.
    /// </summary>
    public class SQLParams
    {
        public string field { get; set; }
        public object param { get; set; }
    }
}
