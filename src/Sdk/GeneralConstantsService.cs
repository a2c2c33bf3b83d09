using Plugin.Sdk.Interfaces;

#nullable enable
namespace Plugin.Sdk.Services;

/// <inheritdoc cref="IGeneralConstantsService"/>
public sealed class GeneralConstantsService : IGeneralConstantsService
{
    /// <summary>The name of the plug-in's assembly.</summary>
    public string ComponentKey { get; } = typeof(GeneralConstantsService).Assembly.GetName().Name!;
}
