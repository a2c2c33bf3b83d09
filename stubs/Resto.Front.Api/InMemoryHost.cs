// Stand-in for the POS host: an in-memory front end for tests and the example.
#nullable enable
using System.Collections.Concurrent;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api;

/// <summary>
/// Holds clients, orders and kitchen orders; adding or replacing an order or kitchen order raises its notification.
/// </summary>
public sealed class InMemoryHost : IOperationService, INotificationService
{
    private readonly ConcurrentDictionary<Guid, IClient> _clients = new();
    private readonly ConcurrentDictionary<Guid, IOrder> _orders = new();
    private readonly ConcurrentDictionary<Guid, IKitchenOrder> _kitchenOrders = new();
    private readonly Subject<EntityChangedEventArgs<IKitchenOrder>> _kitchenOrderChanged = new();
    private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new();
    private readonly Guid _terminalId = Guid.NewGuid();

    /// <summary>Whether this terminal is its group's main terminal.</summary>
    public bool IsMainTerminal { get; set; } = true;

    public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => _kitchenOrderChanged;
    public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

    public IEnumerable<IKitchenOrder> GetKitchenOrders() => _kitchenOrders.Values.ToList();
    public IOrder GetOrderById(Guid orderId) => _orders[orderId];
    public IClient? TryGetClientById(Guid clientId) => _clients.TryGetValue(clientId, out var client) ? client : null;
    public Guid GetHostTerminalId() => _terminalId;
    public Guid GetMainTerminalId() => IsMainTerminal ? _terminalId : Guid.Empty;

    public void Add(IClient client) => _clients[client.Id] = client;

    public void Add(IOrder order)
    {
        _orders[order.Id] = order;
        _orderChanged.OnNext(new(order));
    }

    public void Add(IKitchenOrder kitchenOrder)
    {
        _kitchenOrders[kitchenOrder.Id] = kitchenOrder;
        _kitchenOrderChanged.OnNext(new(kitchenOrder));
    }
}

public sealed record Client(Guid Id, string Name) : IClient;

public sealed record Order(Guid Id, int Number, IReadOnlyList<Guid> CustomerIds, string? OriginName, DateTime OpenTime,
    DateTime? BillTime = null) : IOrder;

public sealed record KitchenOrder(Guid Id, int Number, Guid BaseOrderId, IReadOnlyList<IKitchenOrderItem> Items) : IKitchenOrder;

public sealed record KitchenOrderItem(KitchenOrderItemProcessingStatus ProcessingStatus,
    DateTime? Processing1BeginTime = null, DateTime? Processing2BeginTime = null, DateTime? Processing3BeginTime = null,
    DateTime? Processing4BeginTime = null, DateTime? EstimatedCookingBeginTime = null,
    DateTime? ProcessingCompleteTime = null) : IKitchenOrderItem;
