// Stand-in for Jayrock's JsonConvert (Jayrock is not served by NuGet).
// Only the member this project calls: Import(Type, string), handed on to Newtonsoft.Json,
// which maps JSON objects onto public fields and arrays onto arrays.
using System;

namespace Jayrock.Json.Conversion
{
    public static class JsonConvert
    {
        public static object Import(Type type, string text)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject(text, type);
        }
    }
}
