using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using BribeRo.datacontracts.subscriptions;
using QuadaRoNetworkLibrary.EasyLanguage;

namespace BribeRo.commonutils.subscriptions
{
    /// <summary>
    /// A version's component list, kept in its folder, and the values recorded for its components
    /// in the platform's warehouse.
    /// </summary>
    public class VersionUtils
    {
        private const string STR_Componentsxml = "Components.xml";

        /// <summary>
        /// Subscription passes read the lists while downloads write them.
        /// </summary>
        private static object fileLock = new object();

        /// <summary>
        /// The stored list, or an empty one when the version has none yet.
        /// </summary>
        public static List<Component> DeserializeComponents(string directory)
        {
            string path = Path.Combine(directory, STR_Componentsxml);
            lock (fileLock)
            {
                if (!File.Exists(path))
                {
                    return new List<Component>();
                }
                using (FileStream stream = File.OpenRead(path))
                {
                    return (List<Component>)new XmlSerializer(typeof(List<Component>)).Deserialize(stream);
                }
            }
        }

        public static void SerializeComponents(string directory, List<Component> components)
        {
            lock (fileLock)
            {
                using (FileStream stream = File.Create(Path.Combine(directory, STR_Componentsxml)))
                {
                    new XmlSerializer(typeof(List<Component>)).Serialize(stream, components);
                }
            }
        }

        public static void UpdateDllPath(bool overwrite, string directory, List<Component> components)
        {
            UpdateProperty("DllPath", overwrite, directory, components);
        }

        public static void UpdateBinaryVersion(bool overwrite, string number, List<Component> components)
        {
            UpdateProperty("BinaryVersion", overwrite, number, components);
        }

        public static void UpdateSubscriptionName(bool overwrite, string name, List<Component> components)
        {
            UpdateProperty("SubscriptionName", overwrite, name, components);
        }

        public static void UpdateStrategyID(bool overwrite, string strategyID, List<Component> components)
        {
            UpdateProperty("StrategyID", overwrite, strategyID, components);
        }

        /// <summary>
        /// Records the value for each component in the warehouse; without overwrite, only where the
        /// component has none yet.
        /// </summary>
        private static void UpdateProperty(string property, bool overwrite, string value, List<Component> components)
        {
            Services services = new Services();
            foreach (Component component in components)
            {
                services.SetItemProperty(component.Name, component.Type, property, value, overwrite);
            }
        }
    }
}
