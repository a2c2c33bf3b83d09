// Stand-in for the POS host's API.
namespace Resto.Front.Api.Data.Brd;

public interface IClient
{
    Guid Id { get; }
    string Name { get; }
}
