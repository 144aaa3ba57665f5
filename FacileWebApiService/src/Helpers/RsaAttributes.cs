using System;

namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// Column of a model property: its name in the table and whether writes carry it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RsaDbAttribute : Attribute
    {
        public RsaDbAttribute(string name, bool writable = true, bool key = false, bool required = false)
        {
            Name = name;
            Writable = writable;
            Key = key;
            Required = required;
        }
        public string Name { get; }
        public bool Writable { get; }
        public bool Key { get; }
        public bool Required { get; }
    }

    /// <summary>
    /// A field that an insert or update must not leave empty; name is how the error calls it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RsaRequiredAttribute : Attribute
    {
        public RsaRequiredAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>
    /// Whether inserts, updates and patches write the property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RsaWritableAttribute : Attribute
    {
        public RsaWritableAttribute(bool writable) { Writable = writable; }
        public bool Writable { get; }
    }

    /// <summary>
    /// Description of a model class in the API.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class FacileWebApiAttribute : Attribute
    {
        public FacileWebApiAttribute(string description) { Description = description; }
        public string Description { get; }
    }

    /// <summary>
    /// Flags of a model property in the API: its mode and its place in the key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class FacileWebApiFlagsAttribute : Attribute
    {
        public int Mode { get; set; }
        public int KeyOrder { get; set; }
    }

    /// <summary>
    /// A model property that searches look in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class FacileWebApiSearchAttribute : Attribute
    {
    }

    /// <summary>
    /// A model property whose change increases the move checksum.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IncreaseMoveCrcAttribute : Attribute
    {
    }
}
