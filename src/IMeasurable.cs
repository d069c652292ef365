namespace UnityExtensions.Save
{
    /// <summary>
    /// A save that knows about how many bytes it records.
    /// </summary>
    public interface IMeasurable
    {
        uint approximateSize { get; }
    }
}
