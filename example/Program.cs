// Plays the POS host for the plug-in: each line of standard input sets one order's state
// ("12 <client id>/<name> Processing1 Processed", or "-" for no client); a line "start" starts the plug-in.
using Plugin.App;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;

#nullable enable

// One host object fills both PluginContext roles; both are set before "start" because the
// plug-in's constructor reads them.
var host = new InMemoryHost();
PluginContext.Operations = host;
PluginContext.Notifications = host;
GuestScreenPlugin? plugin = null;
// Keyed by order number, so that a repeated line edits the same order and keeps its open time,
// kitchen order id and unchanged items.
var orders = new Dictionary<int, Order>();
var kitchenOrders = new Dictionary<int, KitchenOrder>();

while (Console.ReadLine() is { } line)
{
    if (line.Trim() == "start")
    {
        plugin = new GuestScreenPlugin();
        continue;
    }

    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var client = words.Length > 1 ? words[1].Split('/', 2) : [];
    var statuses = words.Skip(2)
        .Select(x => Enum.TryParse<KitchenOrderItemProcessingStatus>(x, out var s) ? s : (KitchenOrderItemProcessingStatus?)null)
        .ToList();
    Guid clientId = default;
    if (!int.TryParse(words.FirstOrDefault(), out var number) || statuses.Contains(null)
        || !(words[1] == "-" || client.Length == 2 && Guid.TryParse(client[0], out clientId)))
    {
        Console.Error.WriteLine($"Skipped, not an order line: {line}");
        continue;
    }

    var now = DateTime.Now;
    // A client is added only when first seen; a later line with the same id and another name keeps
    // the first name.
    if (clientId != default && host.TryGetClientById(clientId) is null)
    {
        host.Add(new Client(clientId, client[1]));
    }
    // The id depends only on the number, with 12 in the first field and everything else zero, so
    // each line for 12 replaces that order in the host.
    var orderId = new Guid(number, 0, 0, new byte[8]);
    kitchenOrders.TryGetValue(number, out var kitchenOrder);
    var items = statuses.Select((status, i) =>
    {
        // Positions beyond the previous kitchen order start as Idle with no times.
        var item = i < kitchenOrder?.Items.Count ? (KitchenOrderItem)kitchenOrder.Items[i] : new KitchenOrderItem(default);
        var entered = item with { ProcessingStatus = status!.Value };
        // Times change only on a status change. Processing1 twice keeps the first begin time, and
        // then Processed keeps it and adds a completion time of now. Idle and Served set no time.
        return item.ProcessingStatus == status ? item : status switch
        {
            KitchenOrderItemProcessingStatus.Processing1 => entered with { Processing1BeginTime = now },
            KitchenOrderItemProcessingStatus.Processing2 => entered with { Processing2BeginTime = now },
            KitchenOrderItemProcessingStatus.Processing3 => entered with { Processing3BeginTime = now },
            KitchenOrderItemProcessingStatus.Processing4 => entered with { Processing4BeginTime = now },
            KitchenOrderItemProcessingStatus.Processed => entered with { ProcessingCompleteTime = now },
            _ => entered
        };
    }).ToList<IKitchenOrderItem>();

    var openTime = orders.TryGetValue(number, out var order) ? order.OpenTime : now;
    host.Add(orders[number] = new Order(orderId, number, clientId == default ? [] : [clientId], "POS", openTime));
    host.Add(kitchenOrders[number] = new KitchenOrder(kitchenOrder?.Id ?? Guid.NewGuid(), number, orderId, items));
}

// Gives the plug-in a second to handle the last changes before it is disposed.
Thread.Sleep(1000);
plugin?.Dispose();
