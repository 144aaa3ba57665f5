// Stand-in for Chilkat (chilkat-x64 / ChilkatDnCore): Chilkat.JsonObject and Chilkat.JsonArray,
// the members this project calls, over Newtonsoft.Json. As in Chilkat, an object or array taken
// from another (ObjectOf, ObjectAt, ArrayOf, ArrayAt) is a view of that part: changes show in the
// parent. Index -1 means "at the end".
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Chilkat
{
    internal static class JsonText
    {
        internal static JToken Parse(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
                return JToken.ReadFrom(reader);
        }

        internal static string Emit(JToken token, bool compact, bool crlf)
        {
            string s = token.ToString(compact ? Formatting.None : Formatting.Indented);
            if (!compact)
                s = s.Replace("\r\n", "\n").Replace("\n", crlf ? "\r\n" : "\n");
            return s;
        }

        internal static string ValueString(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null)
                return null;
            if (t is JValue v)
                return t.Type == JTokenType.Boolean ? ((bool)v ? "true" : "false") : Convert.ToString(v.Value, CultureInfo.InvariantCulture);
            return t.ToString(Formatting.None);
        }

        internal static void Insert(JObject obj, int index, string name, JToken value)
        {
            if (obj.Property(name) != null)
                obj.Remove(name);
            var prop = new JProperty(name, value);
            if (index < 0 || index >= obj.Count)
                obj.Add(prop);
            else
                obj.Properties().ElementAt(index).AddBeforeSelf(prop);
        }

        internal static void Insert(JArray arr, int index, JToken value)
        {
            if (index < 0 || index >= arr.Count)
                arr.Add(value);
            else
                arr.Insert(index, value);
        }
    }

    public class JsonObject : IDisposable
    {
        internal JObject Obj;

        public JsonObject() { Obj = new JObject(); }
        internal JsonObject(JObject obj) { Obj = obj; }

        public bool EmitCompact { get; set; } = true;
        public bool EmitCrLf { get; set; } = true;
        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; } = "";

        /// <summary>Number of members.</summary>
        public int Size => Obj.Count;

        private bool Done(bool ok, string error = "")
        {
            LastMethodSuccess = ok;
            LastErrorText = ok ? "" : error;
            return ok;
        }

        public bool Load(string json)
        {
            try
            {
                if (JsonText.Parse(json ?? "") is JObject o)
                {
                    Obj.RemoveAll();
                    foreach (var p in o.Properties())
                        Obj.Add(new JProperty(p.Name, p.Value));
                    return Done(true);
                }
                return Done(false, "Load: the text is not a JSON object.");
            }
            catch (Exception ex)
            {
                return Done(false, ex.Message);
            }
        }

        public bool LoadFile(string path)
        {
            try
            {
                return Load(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                return Done(false, ex.Message);
            }
        }

        public string Emit() => JsonText.Emit(Obj, EmitCompact, EmitCrLf);

        public bool WriteFile(string path)
        {
            try
            {
                File.WriteAllText(path, Emit());
                return Done(true);
            }
            catch (Exception ex)
            {
                return Done(false, ex.Message);
            }
        }

        public bool HasMember(string name) => Obj.Property(name) != null;

        /// <summary>Value of a member as text; null when there is no such member.</summary>
        public string StringOf(string name)
        {
            // The name is looked up as a single member name, so a dotted or indexed path such as
            // "a.b[0]" finds nothing here. The same holds for IntOf, BoolOf, ObjectOf, ArrayOf and
            // DateOf. Chilkat resolves such JSON paths in these methods.
            var t = Obj[name];
            LastMethodSuccess = t != null;
            return JsonText.ValueString(t);
        }

        public int IntOf(string name)
        {
            var t = Obj[name];
            LastMethodSuccess = t != null;
            if (t == null || t.Type == JTokenType.Null)
                return 0;
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
                return Convert.ToInt32(((JValue)t).Value, CultureInfo.InvariantCulture);
            int.TryParse(JsonText.ValueString(t), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i);
            return i;
        }

        public bool BoolOf(string name)
        {
            var t = Obj[name];
            LastMethodSuccess = t != null;
            if (t == null || t.Type == JTokenType.Null)
                return false;
            if (t.Type == JTokenType.Boolean)
                return (bool)t;
            return string.Equals(JsonText.ValueString(t), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The member object (a view of it); null when it is missing or not an object.</summary>
        public JsonObject ObjectOf(string name)
        {
            var o = Obj[name] as JObject;
            LastMethodSuccess = o != null;
            return o == null ? null : new JsonObject(o);
        }

        public JsonArray ArrayOf(string name)
        {
            var a = Obj[name] as JArray;
            LastMethodSuccess = a != null;
            return a == null ? null : new JsonArray(a);
        }

        /// <summary>The object held by the member at index; null when it is not an object.</summary>
        public JsonObject ObjectAt(int index)
        {
            var o = index >= 0 && index < Obj.Count ? Obj.Properties().ElementAt(index).Value as JObject : null;
            LastMethodSuccess = o != null;
            return o == null ? null : new JsonObject(o);
        }

        public JsonArray ArrayAt(int index)
        {
            var a = index >= 0 && index < Obj.Count ? Obj.Properties().ElementAt(index).Value as JArray : null;
            LastMethodSuccess = a != null;
            return a == null ? null : new JsonArray(a);
        }

        /// <summary>
        /// Reads a date member (ISO 8601, RFC 822 or a Unix time) into dt.
        /// </summary>
        public bool DateOf(string name, CkDateTime dt)
        {
            var t = Obj[name];
            if (t == null || t.Type == JTokenType.Null)
                return Done(false, "DateOf: no member " + name);
            if (t.Type == JTokenType.Integer)
                return Done(dt.SetFromUnixTime(false, Convert.ToInt64(((JValue)t).Value, CultureInfo.InvariantCulture)));
            return Done(dt.SetFromText(JsonText.ValueString(t)));
        }

        public bool AppendString(string name, string value)
        {
            JsonText.Insert(Obj, -1, name, new JValue(value));
            return Done(true);
        }

        public bool AddStringAt(int index, string name, string value)
        {
            JsonText.Insert(Obj, index, name, new JValue(value));
            return Done(true);
        }

        public bool AddIntAt(int index, string name, int value)
        {
            JsonText.Insert(Obj, index, name, new JValue(value));
            return Done(true);
        }

        public bool AddBoolAt(int index, string name, bool value)
        {
            JsonText.Insert(Obj, index, name, new JValue(value));
            return Done(true);
        }

        /// <summary>Adds a number given as text, written as it stands.</summary>
        public bool AddNumberAt(int index, string name, string numericStr)
        {
            if (!decimal.TryParse(numericStr, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d))
                return Done(false, "AddNumberAt: not a number: " + numericStr);
            JsonText.Insert(Obj, index, name, new JRaw(numericStr.Trim()));
            return Done(true);
        }

        public bool AddObjectAt(int index, string name)
        {
            JsonText.Insert(Obj, index, name, new JObject());
            return Done(true);
        }

        public bool AddArrayAt(int index, string name)
        {
            JsonText.Insert(Obj, index, name, new JArray());
            return Done(true);
        }

        public bool AddArrayCopyAt(int index, string name, JsonArray jarr)
        {
            JsonText.Insert(Obj, index, name, jarr.Arr.DeepClone());
            return Done(true);
        }

        public bool AppendArrayCopy(string name, JsonArray jarr)
        {
            return AddArrayCopyAt(-1, name, jarr);
        }

        public void Dispose()
        {
        }
    }

    public class JsonArray : IDisposable
    {
        internal JArray Arr;

        public JsonArray() { Arr = new JArray(); }
        internal JsonArray(JArray arr) { Arr = arr; }

        public bool EmitCompact { get; set; } = true;
        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; } = "";

        public int Size => Arr.Count;

        public bool Load(string json)
        {
            try
            {
                if (JsonText.Parse(json ?? "") is JArray a)
                {
                    Arr.RemoveAll();
                    foreach (var t in a)
                        Arr.Add(t);
                    LastMethodSuccess = true;
                    LastErrorText = "";
                    return true;
                }
                LastErrorText = "Load: the text is not a JSON array.";
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
            }
            LastMethodSuccess = false;
            return false;
        }

        public string Emit() => JsonText.Emit(Arr, EmitCompact, true);

        public JsonObject ObjectAt(int index)
        {
            var o = index >= 0 && index < Arr.Count ? Arr[index] as JObject : null;
            LastMethodSuccess = o != null;
            return o == null ? null : new JsonObject(o);
        }

        /// <summary>Item at index as text; null past the end.</summary>
        public string StringAt(int index)
        {
            var t = index >= 0 && index < Arr.Count ? Arr[index] : null;
            LastMethodSuccess = t != null;
            return JsonText.ValueString(t);
        }

        public bool AddStringAt(int index, string value)
        {
            JsonText.Insert(Arr, index, new JValue(value));
            return LastMethodSuccess = true;
        }

        public bool AddObjectCopyAt(int index, JsonObject jsonObj)
        {
            JsonText.Insert(Arr, index, jsonObj.Obj.DeepClone());
            return LastMethodSuccess = true;
        }

        public void Dispose()
        {
        }
    }
}
