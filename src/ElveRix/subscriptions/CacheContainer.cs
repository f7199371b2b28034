/*
 * Serializable holder for one list of associated products, cached as a unit.
 */
using System;
using System.Collections.Generic;
using BribeRo.datacontracts.subscriptions;

namespace ElveRix.subscriptions
{    
[Serializable]
public class CacheContainer
{
    public List<AssociatedProduct> associatedProducts { get; set; }
}
}
