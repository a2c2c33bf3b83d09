// Stand-in for the POS host's API.
namespace Resto.Front.Api.Data.Common;

public sealed record EntityChangedEventArgs<T>(T Entity);
