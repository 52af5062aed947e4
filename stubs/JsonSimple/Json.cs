// Stand-in for JsonSimple, which no registry serves: the members AppUpdateLib calls, handed on
// to Newtonsoft.Json.
namespace JsonSimple
{
    public static class Json
    {
        public static class JsonConvert
        {
            public static T DeserializeObject<T>(string value)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(value);
            }
        }
    }
}
