using System.IO;

namespace UnityExtensions.Save
{
    /// <summary>
    /// A save that <see cref="SaveSystem"/> can record to and restore from a file.
    /// </summary>
    public interface ISave
    {
        void Restore(MemoryStream stream);
        void Record(MemoryStream stream);
        void Reset();
    }
}
