/*
 * Maintains a live electronic-queue context of kitchen orders split into "in progress" and "ready"
 * lists and publishes each change to subscribers. The constructor builds the lists from the
 * current kitchen orders, then listens to kitchen-order and order notifications, each throttled
 * per entity and handled on the main UI scheduler. Kitchen-order events add, move or drop queue
 * items, order events update the guest's client, and loyalty tags are fetched on background tasks
 * that write back into the same items. Edits to DynamicContext are made under _dynamicContextLock,
 * and NotifyChanged suppresses a publish when the serialized context has not changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Interfaces.ElectronicQueue;
using Plugin.App.Models.Config;
using Plugin.App.Models.ElectronicQueue;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using LazyCache;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Serilog;
using TerminalService.Sdk.Interfaces;

#nullable enable
namespace Plugin.App.Services;

/// <inheritdoc cref="IEqContextService"/>
public sealed class EqContextService : IEqContextService, IDisposable
{
    /// <summary>
    /// Compact JSON of the last published context, null until the first publish; NotifyChanged
    /// compares against it to skip repeated identical publishes.
    /// </summary>
    private string? _lastContextJson;
    /// <summary>
    /// SHA-256 of the indented JSON of the ElectronicQueue config section, refreshed on every
    /// config change and copied into the context before each publish.
    /// </summary>
    private string _staticContextHash;

    /// <summary>
    /// Receives the same DynamicContext instance on every publish, so subscribers see later
    /// in-place edits made to that object too.
    /// </summary>
    private readonly ISubject<ElectronicQueueDynamicContext> _dynamicContextChanged = new Subject<ElectronicQueueDynamicContext>();
    /// <summary>
    /// Guards the queue lists and item fields, which are written both by the UI-scheduler handlers
    /// and by the loyalty-tag background tasks.
    /// </summary>
    private readonly object _dynamicContextLock = new object();

    private readonly IDisposable _kitchenOrderChangedSub;
    private readonly IDisposable _orderChangedSub;
    private readonly IDisposable _configChangedSub;

    private readonly RemoteConfigurationService<GuestScreenConfig> _configurationService;
    private readonly INotificationService _notificationService;
    private readonly IOperationService _operationService;
    private readonly ILoyaltyService _loyaltyService;
    private readonly IAppCache _appCache;
    private readonly ILogger _logger;

    private readonly Guid _terminalId;

    /// <inheritdoc/>
    public IObservable<ElectronicQueueDynamicContext> DynamicContextChanged => _dynamicContextChanged.AsObservable();

    /// <inheritdoc/>
    public ElectronicQueueDynamicContext DynamicContext { get; private set; }

    /// <summary>
    /// Конструктор.
    /// </summary>
    public EqContextService(
        RemoteConfigurationService<GuestScreenConfig> configurationService,
        IGeneralConstantsService constantsService,
        INotificationService notificationService,
        IOperationService operationService,
        ILoyaltyService loyaltyService,
        IDeviceService deviceService,
        IAppCache appCache,
        ILogger logger)
    {
        _configurationService = configurationService;
        _notificationService = notificationService;
        _operationService = operationService;
        _loyaltyService = loyaltyService;
        _appCache = appCache;
        _logger = logger;

        _terminalId = deviceService.TryGetDeviceGuid();

        // The hash must exist before DynamicContext is built, because the initial context copies
        // it.
        _staticContextHash = _configurationService.Get().ElectronicQueue.ToJson(Formatting.Indented).ToSha256Hash();
        // Only the hash field is replaced here; the new value reaches subscribers with the next
        // NotifyChanged, not at the moment of the config change.
        _configChangedSub = _configurationService.Changed.Subscribe(x =>
        {
            _staticContextHash = x.ElectronicQueue.ToJson(Formatting.Indented).ToSha256Hash();
        });

        DynamicContext = new()
        {
            Queue = InitializeQueue(),
            TerminalId = _terminalId,
            ComponentKey = constantsService.ComponentKey,
            StaticContextHash = _staticContextHash
        };
        // Each order loaded at startup that already has a client gets its loyalty tag fetched in
        // the background, since InitializeQueue leaves the tag empty.
        DynamicContext.Queue.InProgress?.ForEach(x =>
        {
            if (x.ClientId.HasValue)
            {
                StartSetLoyaltyTag(x.KitchenOrderId, x.ClientId.Value);
            }
        });
        DynamicContext.Queue.Ready?.ForEach(x =>
        {
            if (x.ClientId.HasValue)
            {
                StartSetLoyaltyTag(x.KitchenOrderId, x.ClientId.Value);
            }
        });

        // Grouping by kitchen order id and throttling each group by 200 ms delivers only the last
        // event of a burst per order, while separate orders are not held back by one another.
        _kitchenOrderChangedSub = _notificationService.KitchenOrderChanged
            .GroupBy(args => args.Entity.Id)
            .SelectMany(orderStream => orderStream.Throttle(200.Milliseconds()))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnKitchenOrderChanged);

        // Same per-order 200 ms throttling as for kitchen orders, applied to base-order changes.
        _orderChangedSub = _notificationService.OrderChanged
            .GroupBy(args => args.Entity.Id)
            .SelectMany(orderStream => orderStream.Throttle(200.Milliseconds()))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnOrderChanged);

        _logger.Verbose("[{ServiceName}] Инциализирован контекст электронной очереди: \n{Context}",
            nameof(EqContextService), JsonConvert.SerializeObject(DynamicContext, Formatting.Indented));

        // Forced so the initial context is published at construction.
        NotifyChanged(true);
    }

    /// <summary>
    /// Builds the starting lists from the kitchen orders that exist now; every item is mapped
    /// through GetQueueOrderSummary, so each one costs a base-order lookup and a client lookup.
    /// </summary>
    private ElectronicQueueState InitializeQueue()
    {
        // Keeps a kitchen order only if none of its items is Idle or at or past Served, which
        // relies on the enum ordering; an order with no items passes All and is kept. Orders with
        // an empty base order id are dropped before their base order is looked up.
        var model = _operationService.GetKitchenOrders()
            .Where(x => x.Items.All(i => i.ProcessingStatus is not
                (KitchenOrderItemProcessingStatus.Idle
                    or >= KitchenOrderItemProcessingStatus.Served)))
            .Where(x => x.BaseOrderId != default)
            .Select(GetQueueOrderSummary)
            .ToList();

        // Orders that are neither in progress nor ready by these checks are loaded but appear in
        // neither list.
        return new()
        {
            InProgress = model
                .Where(x => x.IsInProgress())
                .Select(ToQueueOrderItem).ToList(),
            Ready = model
                .Where(x => x.IsReady())
                .Select(ToQueueOrderItem).ToList()
        };
    }

    /// <summary>
    /// Matches a queue item by its base order id (Id), not by kitchen order id, and only reacts to
    /// a change of the order's client.
    /// </summary>
    private void OnOrderChanged(EntityChangedEventArgs<IOrder> args)
    {
        // Only the main terminal edits and publishes the queue; on other terminals the event is
        // ignored.
        if (!TerminalHelper.IsMainTerminal(_operationService, _appCache))
        {
            return;
        }

        lock (_dynamicContextLock)
        {
            // In-progress items are searched first, so if a base order had items in both lists
            // only the in-progress one is updated.
            var queueItem = DynamicContext.Queue.InProgress.FirstOrDefault(x => x.Id == args.Entity.Id)
                ?? DynamicContext.Queue.Ready.FirstOrDefault(x => x.Id == args.Entity.Id);

            if (queueItem is null)
            {
                return;
            }

            // Takes only the first customer of the order; an order with no customers gives null
            // here, which counts as a client removal below.
            var client = GetClient(args.Entity);

            // A mismatch covers a client that was added, replaced or removed. The new client and
            // name are published at once with the old tag cleared; when a client is set, its tag
            // follows once the lookup finishes.
            if (queueItem.ClientId != client?.Id)
            {
                _logger.Fatal(
                    "В заказе {Num}:{Id} изменился клиент, Id прошлого {LastClientId}, Id нового {NewClientId}",
                    args.Entity.Number, args.Entity.Id, queueItem.ClientId, client?.Id);
                queueItem.ClientId = client?.Id;
                queueItem.GuestName = client?.Name;
                queueItem.LoyaltyTag = null;
                NotifyChanged();

                if (client is not null)
                {
                    // The tag task takes the same lock, so its write waits until this handler
                    // leaves the lock.
                    StartSetLoyaltyTag(queueItem.KitchenOrderId, client.Id);
                }
            }
        }
    }

    /// <summary>
    /// Routes a kitchen order through a small state machine: in progress to ready, either list to
    /// removal, ready back to in progress, or a new entry into one of the lists.
    /// </summary>
    private void OnKitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
    {
        if (!TerminalHelper.IsMainTerminal(_operationService, _appCache))
        {
            return;
        }

        // Logs only the ids and item statuses so the throttled event can be traced.
        _logger.Debug("[{ServiceName}] Сработало событие изменения кухонного заказа {Id}, baseOrder: {BaseNum}:{BaseId}. ProcessingStatuses: {Statuses}",
            nameof(EqContextService), args.Entity.Id, args.Entity.Number, args.Entity.BaseOrderId, args.Entity.Items.Select(x => x.ProcessingStatus));

        //заказ в очереди в работе
        if (DynamicContext.Queue.InProgress.Any(x => x.KitchenOrderId == args.Entity.Id))
        {
            //и стал не в работе
            if (!args.Entity.IsInProgress())
            {
                // в готовность
                if (args.Entity.IsReady())
                {
                    // The move keeps the item's existing fields, including any loyalty tag, and
                    // appends it to the end of the ready list.
                    lock (_dynamicContextLock)
                    {
                        MoveToReady(args.Entity.Id);
                        NotifyChanged();
                    }
                }
                // из очереди полностью
                else
                {
                    lock (_dynamicContextLock)
                    {
                        DeleteFromInProgressQueue(args.Entity.Id);
                        NotifyChanged();
                    }
                }
            }
            // An order already in progress that is still in progress produces no publish; item
            // timestamps are not refreshed here.
            return;
        }

        //заказ в очереди в готовности
        if (DynamicContext.Queue.Ready.Any(x => x.KitchenOrderId == args.Entity.Id))
        {
            //и стал в работе
            if (args.Entity.IsInProgress())
            {
                // Moving back keeps the item as it was and appends it at the end of the
                // in-progress list.
                _logger.Fatal("Статус заказа {Num}:{Id} изменился с Ready на InProgress.", args.Entity.Number, args.Entity.BaseOrderId);
                lock (_dynamicContextLock)
                {
                    MoveToInProgress(args.Entity.Id);
                    NotifyChanged();
                }
            }
            //а не в готовности
            else if (!args.Entity.IsReady())
            {
                lock (_dynamicContextLock)
                {
                    DeleteFromReadyQueue(args.Entity.Id);
                    NotifyChanged();
                }
            }
            // Returning here keeps a queued order from also being treated as new below.
            return;
        }

        // Like the initial build, a kitchen order with an empty base order id is skipped.
        if (args.Entity.BaseOrderId == default)
        {
            return;
        }

        //заказ не содержится в очереди
        if (args.Entity.IsInProgress())
        {
            // The summary is built outside the lock; only the list insertion and publish run under
            // it.
            var queueOrderSummary = GetQueueOrderSummary(args.Entity);
            var item = ToQueueOrderItem(queueOrderSummary);

            lock (_dynamicContextLock)
            {
                DynamicContext.Queue.InProgress.Add(item);
                NotifyChanged();
            }

            // The client id comes from the summary's base order, so a new item's tag is requested
            // only when that order had a client at this moment.
            if (queueOrderSummary.BaseOrder.ClientId.HasValue)
            {
                StartSetLoyaltyTag(queueOrderSummary.KitchenOrder.Id, queueOrderSummary.BaseOrder.ClientId.Value);
            }
        }
        else if (args.Entity.IsReady())
        {
            _logger.Fatal("Новый заказ на кухонном экране {Num}:{Id} сразу попал в Ready очередь.", args.Entity.Number, args.Entity.BaseOrderId);
            var queueOrderSummary = GetQueueOrderSummary(args.Entity);
            var item = ToQueueOrderItem(queueOrderSummary);

            lock (_dynamicContextLock)
            {
                DynamicContext.Queue.Ready.Add(item);
                NotifyChanged();
            }

            if (queueOrderSummary.BaseOrder.ClientId.HasValue)
            {
                StartSetLoyaltyTag(queueOrderSummary.KitchenOrder.Id, queueOrderSummary.BaseOrder.ClientId.Value);
            }
        }
    }

    /// <summary>
    /// Looks the client up synchronously, then fetches the tag on a thread-pool task; the item is
    /// searched again when the tag arrives because it may have moved lists or been removed
    /// meanwhile.
    /// </summary>
    private void StartSetLoyaltyTag(Guid kitchenOrderId, Guid clientId)
    {
        var client = _operationService.TryGetClientById(clientId);

        if (client is null)
        {
            return;
        }

        // A null tag leaves the item unchanged and publishes nothing.
        Task.Run(() =>
        {
            var newTag = _loyaltyService.GetClientTag(client.Id);

            if (newTag is null)
            {
                return;
            }

            lock (_dynamicContextLock)
            {
                // Matched by kitchen order id, so an item moved between lists still receives its
                // tag; an item already removed is skipped silently.
                var queueItem = DynamicContext.Queue.InProgress.FirstOrDefault(x => x.KitchenOrderId == kitchenOrderId)
                    ?? DynamicContext.Queue.Ready.FirstOrDefault(x => x.KitchenOrderId == kitchenOrderId);

                if (queueItem is not null)
                {
                    queueItem.LoyaltyTag = newTag;
                    NotifyChanged();
                }
            }
        });
    }

    /// <summary>
    /// Serializes the whole context on every call and publishes only when the JSON differs from the
    /// last published one, or when forced; a call that changes nothing is therefore a no-op.
    /// </summary>
    private void NotifyChanged(bool force = false)
    {
        // Copied first so a config change alone makes the JSON differ and triggers a publish.
        DynamicContext.StaticContextHash = _staticContextHash;
        var json = JsonConvert.SerializeObject(DynamicContext);

        if (json != _lastContextJson || force)
        {
            _dynamicContextChanged.OnNext(DynamicContext);
            _logger.Verbose("[{ServiceName}] Сработало событие изменения контекста электронной очереди: \n{Context}",
                nameof(EqContextService), JsonConvert.SerializeObject(DynamicContext, Formatting.Indented));
            // Stored only after a publish, so a skipped call never moves the comparison point.
            _lastContextJson = json;
        }
    }

    private IClient? GetClient(IOrder order)
    {
        // With no customers FirstOrDefault yields Guid.Empty, which the check below turns into a
        // null client without a lookup.
        var clientId = order.CustomerIds.FirstOrDefault();

        if (clientId == default)
        {
            return null;
        }

        return _operationService.TryGetClientById(clientId);
    }

    /// <summary>
    /// StatusChangedAt is the latest of all processing, estimated-start and complete times across
    /// the items; nulls are ignored by Max. Example: one item began at t1 and finished at a later
    /// t2 while another has no times, giving t2. If every time is null, or there are no items, the
    /// bill time is used, else the open time.
    /// </summary>
    private static QueueOrderItem ToQueueOrderItem(QueueOrderSummary summary)
    {
        return new()
        {
            Id = summary.BaseOrder.Id,
            KitchenOrderId = summary.KitchenOrder.Id,
            Number = summary.BaseOrder.Number,
            OrderSource = summary.BaseOrder.OriginName,
            GuestName = summary.BaseOrder.GuestName,
            ClientId = summary.BaseOrder.ClientId,
            StatusChangedAt = summary.KitchenOrder.Items
                .SelectMany(item => new[]
                {
                    item.Processing1BeginTime,
                    item.Processing2BeginTime,
                    item.Processing3BeginTime,
                    item.Processing4BeginTime,
                    item.EstimatedCookingBeginTime,
                    item.ProcessingCompleteTime
                })
                .Max()
                ?? summary.BaseOrder.BillTime
                ?? summary.BaseOrder.OpenTime
        };
    }

    /// <summary>
    /// Copies the kitchen order's item times and statuses into a simplified model and pairs them
    /// with the base order and its first client, so later mapping does not need the live API
    /// objects.
    /// </summary>
    private QueueOrderSummary GetQueueOrderSummary(IKitchenOrder kitchenOrder)
    {
        // The base order is fetched by the id stored on the kitchen order; callers check for an
        // empty id before calling.
        var order = _operationService.GetOrderById(kitchenOrder.BaseOrderId);
        var client = GetClient(order);

        return new()
        {
            KitchenOrder = new()
            {
                Id = kitchenOrder.Id,
                Items = kitchenOrder.Items
                    .Select(item => new SimplifiedKitchenOrderItem
                    {
                        ProcessingStatus = item.ProcessingStatus,
                        Processing1BeginTime = item.Processing1BeginTime,
                        Processing2BeginTime = item.Processing2BeginTime,
                        Processing3BeginTime = item.Processing3BeginTime,
                        Processing4BeginTime = item.Processing4BeginTime,
                        EstimatedCookingBeginTime = item.EstimatedCookingBeginTime,
                        ProcessingCompleteTime = item.ProcessingCompleteTime
                    })
                    .ToList()
            },
            BaseOrder = new()
            {
                Id = order.Id,
                Number = order.Number.ToString(),
                GuestName = client?.Name,
                ClientId = client?.Id,
                OriginName = order.OriginName,
                OpenTime = order.OpenTime,
                BillTime = order.BillTime
            }
        };
    }

    /// <summary>
    /// Moves the first item with this kitchen order id and reports whether one was found; a missing
    /// id leaves both lists untouched and returns false.
    /// </summary>
    private bool MoveOrder(Guid kitchenOrderId, List<QueueOrderItem> from, List<QueueOrderItem> to)
    {
        var queueItem = from.FirstOrDefault(x => x.KitchenOrderId == kitchenOrderId);

        if (queueItem is null)
        {
            return false;
        }

        from.Remove(queueItem);
        // Appends, so a moved order goes to the end of its new list.
        to.Add(queueItem);
        return true;
    }

    private bool MoveToReady(Guid kitchenOrderId)
        => MoveOrder(kitchenOrderId, DynamicContext.Queue.InProgress, DynamicContext.Queue.Ready);

    private bool MoveToInProgress(Guid kitchenOrderId)
        => MoveOrder(kitchenOrderId, DynamicContext.Queue.Ready, DynamicContext.Queue.InProgress);

    private bool DeleteFromReadyQueue(Guid kitchenOrderId)
        => RemoveOrder(kitchenOrderId, DynamicContext.Queue.Ready);

    private bool DeleteFromInProgressQueue(Guid kitchenOrderId)
        => RemoveOrder(kitchenOrderId, DynamicContext.Queue.InProgress);

    /// <summary>
    /// Removes only the first item with this kitchen order id and returns false when none is found.
    /// </summary>
    private bool RemoveOrder(Guid kitchenOrderId, List<QueueOrderItem> source)
    {
        var queueItem = source.FirstOrDefault(x => x.KitchenOrderId == kitchenOrderId);

        if (queueItem is null)
        {
            return false;
        }

        source.Remove(queueItem);
        return true;
    }

    /// <summary>
    /// Stops the three subscriptions so later notifications and config changes no longer reach this
    /// service.
    /// </summary>
    public void Dispose()
    {
        _kitchenOrderChangedSub?.Dispose();
        _orderChangedSub?.Dispose();
        _configChangedSub?.Dispose();
    }
}
