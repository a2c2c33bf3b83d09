// Stand-in for the POS host's API.
#nullable enable
namespace Resto.Front.Api.Data.Orders;

public interface IOrder
{
    Guid Id { get; }
    int Number { get; }
    IReadOnlyList<Guid> CustomerIds { get; }
    string? OriginName { get; }
    DateTime OpenTime { get; }
    DateTime? BillTime { get; }
}
