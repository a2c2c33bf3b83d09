using System;
using Plugin.App.Models.ElectronicQueue;

#nullable enable
namespace Plugin.App.Interfaces.ElectronicQueue;

/// <summary>
/// Keeps the electronic queue for the guest screen and publishes it whenever it changes.
/// </summary>
public interface IEqContextService
{
    /// <summary>Raised with the context each time it changes.</summary>
    IObservable<ElectronicQueueDynamicContext> DynamicContextChanged { get; }

    /// <summary>The current context.</summary>
    ElectronicQueueDynamicContext DynamicContext { get; }
}
