namespace VelriLia.Services;

/// <summary>
/// Remembers the content already rendered for a stable list screen. A signature match leaves the
/// existing UI untouched and avoids replacing platform controls when nothing service-owned changed.
/// Navigation transitions and selection-specific user actions clear the signature explicitly.
/// </summary>
public sealed class UiRenderSnapshot
{
    private string? _value;

    /// <summary>
    /// Ordinal comparison. A null snapshot never matches, so the first render and a render after
    /// Invalidate always rebuild.
    /// </summary>
    public bool Matches(string value)=>string.Equals(_value,value,StringComparison.Ordinal);
    public void Commit(string value)=>_value=value;
    public void Invalidate()=>_value=null;
}
