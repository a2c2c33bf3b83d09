// Stand-in for the POS host's API.
namespace Resto.Front.Api.Data.Kitchen;

public interface IKitchenOrder
{
    Guid Id { get; }
    int Number { get; }
    Guid BaseOrderId { get; }
    IReadOnlyList<IKitchenOrderItem> Items { get; }
}

public interface IKitchenOrderItem
{
    KitchenOrderItemProcessingStatus ProcessingStatus { get; }
    DateTime? Processing1BeginTime { get; }
    DateTime? Processing2BeginTime { get; }
    DateTime? Processing3BeginTime { get; }
    DateTime? Processing4BeginTime { get; }
    DateTime? EstimatedCookingBeginTime { get; }
    DateTime? ProcessingCompleteTime { get; }
}

public enum KitchenOrderItemProcessingStatus
{
    Idle = 0,
    Processing1 = 1,
    Processing2 = 2,
    Processing3 = 3,
    Processing4 = 4,
    Processed = 5,
    Served = 6
}
