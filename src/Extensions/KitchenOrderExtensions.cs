using System.Collections.Generic;
using System.Linq;
using Plugin.App.Models.ElectronicQueue;
using Resto.Front.Api.Data.Kitchen;

#nullable enable
namespace Plugin.App.Extensions;

/// <summary>
/// An order belongs on the board while every item is past Idle and before Served; it is ready when
/// every item is Processed, and in progress when it belongs on the board and is not ready.
/// </summary>
public static class KitchenOrderExtensions
{
    public static bool IsInProgress(this IKitchenOrder order) => IsInProgress(order.Items.Select(x => x.ProcessingStatus));

    public static bool IsReady(this IKitchenOrder order) => IsReady(order.Items.Select(x => x.ProcessingStatus));

    public static bool IsInProgress(this QueueOrderSummary summary)
        => IsInProgress(summary.KitchenOrder.Items.Select(x => x.ProcessingStatus));

    public static bool IsReady(this QueueOrderSummary summary) => IsReady(summary.KitchenOrder.Items.Select(x => x.ProcessingStatus));

    private static bool IsInProgress(IEnumerable<KitchenOrderItemProcessingStatus> statuses)
        => statuses.All(x => x is not (KitchenOrderItemProcessingStatus.Idle or >= KitchenOrderItemProcessingStatus.Served))
            && !IsReady(statuses);

    private static bool IsReady(IEnumerable<KitchenOrderItemProcessingStatus> statuses)
        => statuses.All(x => x == KitchenOrderItemProcessingStatus.Processed);
}
