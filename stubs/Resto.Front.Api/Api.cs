// Stand-in for the POS host's API: the members the plug-in calls, and nothing of the host itself.
#nullable enable
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api;

/// <summary>
/// Reads the host's orders, kitchen orders, clients and terminals.
/// </summary>
public interface IOperationService
{
    IEnumerable<IKitchenOrder> GetKitchenOrders();
    IOrder GetOrderById(Guid orderId);
    /// <summary>Null for an unknown id.</summary>
    IClient? TryGetClientById(Guid clientId);
    Guid GetHostTerminalId();
    /// <summary>The main terminal of the host terminal's group.</summary>
    Guid GetMainTerminalId();
}

/// <summary>
/// The host's change notifications.
/// </summary>
public interface INotificationService
{
    IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }
    IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
}

/// <summary>
/// A plug-in; the host creates it once it has set <see cref="PluginContext"/>.
/// </summary>
public interface IFrontPlugin : IDisposable
{
}

/// <summary>
/// The host's services, set by the host before it creates the plug-in.
/// </summary>
public static class PluginContext
{
    public static IOperationService Operations { get; set; } = null!;
    public static INotificationService Notifications { get; set; } = null!;
}
