/*
 * Anything with an end date for its trial, such as AssociatedProduct.
 */
using System;

namespace BribeRo.datacontracts.subscriptions
{
    public interface ITrial
    {
        DateTime EndDate { get; set; }
    }
}
