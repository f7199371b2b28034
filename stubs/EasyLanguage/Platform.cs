// STAND-IN: the trading platform's EasyLanguage interop. The platform is a host program that is
// not here; this plain replacement lets the back end run. Its warehouse is one XML file,
// <InstallDirectory>/Warehouse.xml: <Warehouse><Components><Component name=".." whType=".."
// ProgId=".." (recorded values as further attributes) /></Components></Warehouse>. Every
// component in it came from a Strategy Network package, so all of them are network items.
//
// Its .eld files are plain text, one component a line: whType|name|ProgId. Blank lines and lines
// that start with # are skipped.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace QuadaRoNetworkLibrary.EasyLanguage
{
    public class Interop
    {
        /// <summary>
        /// The platform's EL version: the ELVersion setting.
        /// </summary>
        public static string GetELVersion()
        {
            return ConfigurationManager.AppSettings["ELVersion"];
        }
    }

    public class Import
    {
        public class IMPEXPITEM
        {
            public string Name { get; set; }
            public int WHType { get; set; }
            public string ProgId { get; set; }
        }

        public class ImportResult
        {
            public bool Success { get; set; }
            public List<IMPEXPITEM> items { get; set; }
        }

        /// <summary>
        /// Reads the .eld file and adds its components to the warehouse. A component already there
        /// is replaced, unless skipExisting is set. A file with no component or a line it can't read
        /// imports nothing and fails.
        /// </summary>
        public ImportResult ImportELIS(string fileName, bool skipExisting)
        {
            ImportResult result = new ImportResult { Success = false, items = new List<IMPEXPITEM>() };
            foreach (string line in File.ReadAllLines(fileName).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] fields = line.Split('|');
                int whType;
                if (fields.Length != 3 || !int.TryParse(fields[0], out whType) || fields[1].Length == 0)
                {
                    result.items.Clear();
                    return result;
                }
                result.items.Add(new IMPEXPITEM { WHType = whType, Name = fields[1], ProgId = fields[2] });
            }
            if (result.items.Count == 0)
            {
                return result;
            }
            lock (Warehouse.Lock)
            {
                XDocument warehouse = Warehouse.Load();
                XElement components = Warehouse.Table(warehouse, "Components");
                foreach (IMPEXPITEM item in result.items)
                {
                    XElement stored = Warehouse.Find(components, "whType", "name", item.WHType.ToString(), item.Name);
                    if (stored != null && skipExisting)
                    {
                        continue;
                    }
                    if (stored != null)
                    {
                        stored.Remove();
                    }
                    components.Add(new XElement("Component", new XAttribute("name", item.Name),
                        new XAttribute("whType", item.WHType), new XAttribute("ProgId", item.ProgId)));
                }
                Warehouse.Save(warehouse);
            }
            result.Success = true;
            return result;
        }
    }

    public class Services
    {
        /// <summary>
        /// Answers, in the same XML, the given components (elements whose typeField and nameField
        /// children name them) that the warehouse table lacks, or "" when none. With expireAll the
        /// table is emptied of network items first.
        /// </summary>
        public void SynchronizeStrategyNetworkItemsELIS(string xmlComponents, out string missingComponents,
            string table, string typeField, string nameField, bool expireAll)
        {
            lock (Warehouse.Lock)
            {
                XDocument warehouse = Warehouse.Load();
                XElement stored = Warehouse.Table(warehouse, table);
                if (expireAll)
                {
                    stored.RemoveNodes();
                    Warehouse.Save(warehouse);
                }
                XDocument given = XDocument.Parse(xmlComponents);
                given.Root.Elements()
                    .Where(e => Warehouse.Find(stored, typeField, nameField, (string)e.Element(typeField), (string)e.Element(nameField)) != null)
                    .ToList().ForEach(e => e.Remove());
                missingComponents = given.Root.HasElements ? given.Root.ToString() : "";
            }
        }

        /// <summary>
        /// Records a value on a warehouse component; without overwrite, only where it has none. A
        /// component the warehouse lacks is left alone.
        /// </summary>
        public void SetItemProperty(string name, int whType, string property, string value, bool overwrite)
        {
            lock (Warehouse.Lock)
            {
                XDocument warehouse = Warehouse.Load();
                XElement component = Warehouse.Find(Warehouse.Table(warehouse, "Components"), "whType", "name", whType.ToString(), name);
                if (component != null && (overwrite || component.Attribute(property) == null))
                {
                    component.SetAttributeValue(property, value);
                    Warehouse.Save(warehouse);
                }
            }
        }
    }

    internal static class Warehouse
    {
        internal static readonly object Lock = new object();

        private static string FilePath
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    ConfigurationManager.AppSettings["InstallDirectory"], "Warehouse.xml");
            }
        }

        internal static XDocument Load()
        {
            return File.Exists(FilePath) ? XDocument.Load(FilePath) : new XDocument(new XElement("Warehouse"));
        }

        internal static void Save(XDocument warehouse)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            warehouse.Save(FilePath);
        }

        internal static XElement Table(XDocument warehouse, string table)
        {
            XElement element = warehouse.Root.Element(table);
            if (element == null)
            {
                element = new XElement(table);
                warehouse.Root.Add(element);
            }
            return element;
        }

        internal static XElement Find(XElement table, string typeField, string nameField, string type, string name)
        {
            return table.Elements().FirstOrDefault(c => (string)c.Attribute(typeField) == type && (string)c.Attribute(nameField) == name);
        }
    }
}
