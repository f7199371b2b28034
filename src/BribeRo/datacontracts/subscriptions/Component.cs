using System.Runtime.Serialization;

namespace BribeRo.datacontracts.subscriptions
{
    /// <summary>
    /// A component of the platform's warehouse. The public fields are what the XML serializer
    /// writes (ArrayOfComponent/Component/name, whType, ProgId).
    /// </summary>
    [DataContract]
    public class Component
    {
        [DataMember]
        public string name;
        [DataMember]
        public int whType;
        [DataMember]
        public string ProgId;

        public string Name
        {
            get { return name; }
        }

        public int Type
        {
            get { return whType; }
        }
    }
}
