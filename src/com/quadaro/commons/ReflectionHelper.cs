/*
 * Turns objects into XML text with XmlSerializer and back, filling an existing instance rather
 * than returning a new one.
 */
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace com.quadaro.commons
{
    public class ReflectionHelper
    {
        public static string SerializeObject(object obj)
        {
            // Uses the runtime type, so a derived object writes its own members too; a null obj
            // throws here.
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Reads the XML as the type of the given instance and copies its public fields and
        /// writable properties into that instance.
        /// </summary>
        public static void DeserializeObject(ref object obj, string xml)
        {
            object read;
            using (StringReader reader = new StringReader(xml))
            {
                read = new XmlSerializer(obj.GetType()).Deserialize(reader);
            }
            // Every public field is copied, so one absent from the XML overwrites the target with
            // the serializer's default for it.
            foreach (FieldInfo field in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                field.SetValue(obj, field.GetValue(read));
            }
            foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Read-only, write-only and indexed properties are skipped, since getting or
                // setting them this way would fail.
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                {
                    property.SetValue(obj, property.GetValue(read, null), null);
                }
            }
        }
    }
}
