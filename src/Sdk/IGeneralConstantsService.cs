/*
 * Supplies a component key; GeneralConstantsService gives its assembly name.
 */
#nullable enable
namespace Plugin.Sdk.Interfaces;

public interface IGeneralConstantsService
{
    /// <summary>This component's key.</summary>
    string ComponentKey { get; }
}
