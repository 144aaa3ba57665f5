/*
 * Produces a lowercase hexadecimal SHA-256 of an object's JSON form, serialized with
 * Newtonsoft.Json without indentation. When the object serializes to a JSON object, its properties
 * are first sorted by name at every level of nested objects. As a result, two objects whose
 * properties differ only in order give the same hash.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using System.Security.Cryptography;
using System.Linq;

namespace FacileWebApiService.Helpers
{
    public class HashingHelper
    {
        public static string CalculateUniqueHash(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj), "L'oggetto da cui calcolare l'hash non puo' essere nullo.");
            }

            JToken jsonToken = JToken.FromObject(obj);

            JToken jsonTokenFinal;

            // Only a top-level object is canonicalized. An array or a plain value is hashed
            // exactly as it serializes.
            if (jsonToken.Type == JTokenType.Object)
            {
                var jsonObj = (JObject)jsonToken;
                jsonTokenFinal = Canonicalize(jsonObj);
            }
            else if (jsonToken.Type == JTokenType.Array)
            {
                var jsonArray = (JArray)jsonToken;

                jsonTokenFinal = jsonArray;
            }
            else
            {
                jsonTokenFinal = jsonToken;
            }

            var jsonString = jsonTokenFinal.ToString(Formatting.None);
            var bytes = Encoding.UTF8.GetBytes(jsonString);

            using (var sha256 = SHA256.Create())
            {
                var hashBytes = sha256.ComputeHash(bytes);
                // The 32 hash bytes become 64 hex characters once the dashes that BitConverter
                // inserts are removed.
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
            }
        }

        // Canonicalizza un JObject riordinando le sue proprietà in ordine alfabetico
        private static JObject Canonicalize(JObject obj)
        {
            // OrderBy on Name uses the default string comparer, which follows the current culture.
            var properties = obj.Properties().OrderBy(p => p.Name);
            var canonicalObj = new JObject();

            foreach (var prop in properties)
            {
                if (prop.Value is JObject childObj)
                {
                    canonicalObj.Add(prop.Name, Canonicalize(childObj));
                }
                else if (prop.Value is JArray arr)
                {
                    JArray arr_numbers = (JArray)prop.Value;
                    canonicalObj.Add(prop.Name, arr_numbers);
                }
                else
                {
                    canonicalObj.Add(prop.Name, prop.Value);
                }
            }
            return canonicalObj;
        }

    }
}
