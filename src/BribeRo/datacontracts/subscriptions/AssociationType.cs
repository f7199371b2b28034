/*
 * Whether a product or version is in its trial; InTrial is the default.
 */
namespace BribeRo.datacontracts.subscriptions
{
    public enum AssociationType
    {
        InTrial,
        OutOfTrial
    }
}
