/*
 * Turns an object into an XML string with XmlSerializer, which is picked by the object's runtime
 * type, and parses such a string back into T.
 */
using System.IO;
using System.Xml.Serialization;

namespace CalroRo.Helpers
{
    public class XmlHelper
    {
        public static string XmlSerializeToString(object objectInstance)
        {
            // A null argument throws here, at GetType, before any serializer is built.
            var serializer = new XmlSerializer(objectInstance.GetType());
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, objectInstance);
                return writer.ToString();
            }
        }

        public static T XmlDeserializeFromString<T>(string objectData)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(objectData))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
