/*
 * Wraps one shared Newtonsoft serializer, built once with default settings, to turn JSON text or a
 * stream into objects and objects back into JSON text.
 */
using System.IO;
using Newtonsoft.Json;

namespace AlvoVex.Helpers
{
    public class JsonConvertHelper
    {
        private static readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings();
        private static readonly JsonSerializer _serializer = JsonSerializer.Create(_serializerSettings);

        public static T DeserializeObject<T>(string @string)
        {
            T result;
            using (var jsonReader = new JsonTextReader(new StringReader(@string)))
            {
                result = _serializer.Deserialize<T>(jsonReader);
            }
            return result;
        }

        public static T Deserialize<T>(Stream stream)
        {
            T result;
            // Disposing the StreamReader also closes the stream the caller passed in, so it cannot
            // be read again afterwards.
            using (var streamReader = new StreamReader(stream))
            using (var jsonReader = new JsonTextReader(streamReader))
            {
                result = _serializer.Deserialize<T>(jsonReader);
            }

            return result;
        }

        public static string SerializeObject(object @object)
        {
            // The JSON is written into an in-memory string writer, whose text is returned before
            // the writers are disposed.
            using (var stringWriter = new StringWriter())
            using (var jsonWriter = new JsonTextWriter(stringWriter))
            {
                _serializer.Serialize(jsonWriter, @object);
                stringWriter.Flush();
                return stringWriter.ToString();
            }
        }
    }
}
