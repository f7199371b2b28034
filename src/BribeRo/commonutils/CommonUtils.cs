using BribeRo.datacontracts.subscriptions;

namespace BribeRo.commonutils
{
    public class CommonUtils
    {
        /// <summary>
        /// For example, name "Alpha" and type 3 give "Alpha||3", as ItemSingleton keys components.
        /// </summary>
        public static string getComponentSignature(Component component)
        {
            return string.Format("{0}||{1}", component.Name, component.Type);
        }
    }
}
