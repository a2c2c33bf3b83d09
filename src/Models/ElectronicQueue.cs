/*
 * Plain mutable data classes. The published context wraps the queue state, whose two lists hold
 * one entry per order on the board. The summary pair holds flattened copies of a kitchen order and
 * its base order. Properties that are not nullable start as empty lists, empty strings or new
 * objects, so a fresh instance has no null there. The item and order classes mirror the host's
 * kitchen item and order fields.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Kitchen;

#nullable enable
namespace Plugin.App.Models.ElectronicQueue;

/// <summary>
/// The electronic queue as published to the guest screen.
/// </summary>
public sealed class ElectronicQueueDynamicContext
{
    public ElectronicQueueState Queue { get; set; } = new();
    public Guid TerminalId { get; set; }
    public string ComponentKey { get; set; } = "";
    /// <summary>
    /// Empty until set; the tests expect it to differ after the ElectronicQueue settings change.
    /// </summary>
    public string StaticContextHash { get; set; } = "";
}

public sealed class ElectronicQueueState
{
    public List<QueueOrderItem> InProgress { get; set; } = new();
    public List<QueueOrderItem> Ready { get; set; } = new();
}

public sealed class QueueOrderItem
{
    public Guid Id { get; set; }
    public Guid KitchenOrderId { get; set; }
    public string Number { get; set; } = "";
    public string? OrderSource { get; set; }
    public string? GuestName { get; set; }
    public Guid? ClientId { get; set; }
    /// <summary>
    /// The tests expect the latest item time for an order in progress. For a ready order they
    /// expect the bill time, or the open time when there is no bill.
    /// </summary>
    public DateTime StatusChangedAt { get; set; }
    /// <summary>
    /// Null when the client has no tag or the order has no client.
    /// </summary>
    public string? LoyaltyTag { get; set; }
}

/// <summary>
/// A kitchen order with its base order, as the queue reads them.
/// </summary>
public sealed class QueueOrderSummary
{
    public SimplifiedKitchenOrder KitchenOrder { get; set; } = new();
    public SimplifiedOrder BaseOrder { get; set; } = new();
}

public sealed class SimplifiedKitchenOrder
{
    public Guid Id { get; set; }
    public List<SimplifiedKitchenOrderItem> Items { get; set; } = new();
}

public sealed class SimplifiedKitchenOrderItem
{
    public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
    public DateTime? Processing1BeginTime { get; set; }
    public DateTime? Processing2BeginTime { get; set; }
    public DateTime? Processing3BeginTime { get; set; }
    public DateTime? Processing4BeginTime { get; set; }
    public DateTime? EstimatedCookingBeginTime { get; set; }
    public DateTime? ProcessingCompleteTime { get; set; }
}

public sealed class SimplifiedOrder
{
    public Guid Id { get; set; }
    public string Number { get; set; } = "";
    public string? GuestName { get; set; }
    public Guid? ClientId { get; set; }
    public string? OriginName { get; set; }
    public DateTime OpenTime { get; set; }
    public DateTime? BillTime { get; set; }
}
