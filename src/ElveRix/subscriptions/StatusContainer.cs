/*
 * Serializable wrapper that carries an array of Status records as one object.
 */
using System;
using BribeRo.datacontracts.subscriptions;

namespace ElveRix.subscriptions
{
[Serializable]
public class StatusContainer
{
    public Status[] Content { get; set; }
}
}
