namespace BrireTo.SDK.TeldeVex.Interface;

/// <summary>
/// IdStr is the value matched against the Id column in batch deletes.
/// </summary>
public interface IEntity
{
    // ReSharper disable once InconsistentNaming
    string IdStr { get; }
}
