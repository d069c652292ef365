/*
 * Binary save base class: it wraps the stream it is given in a UTF-8 BinaryReader or BinaryWriter
 * and hands that to the subclass's Restore or Record. The stream is left open, so the caller keeps
 * ownership of it.
 */
using System.IO;
using System.Text;

namespace UnityExtensions.Save
{
    /// <summary>
    /// An implementation of <see cref="ISave"/> that represents binary saves.
    /// </summary>
    public abstract class BinarySave : ISave, IMeasurable
    {
        protected abstract void Restore(BinaryReader reader);
        protected abstract void Record(BinaryWriter writer);

        void ISave.Restore(MemoryStream stream)
        {
            using (var reader = new BinaryReader(stream, new UTF8Encoding(),
                true))
                Restore(reader);
        }

        void ISave.Record(MemoryStream stream)
        {
            // The writer's encoding adds no byte order mark and throws on invalid characters.
            // Passing true as the last argument keeps the MemoryStream open after the writer is
            // disposed.
            using (var writer = new BinaryWriter(stream, new UTF8Encoding(false, true),
                true))
                Record(writer);
        }

        public abstract void Reset();
        /// <summary>
        /// Subclasses can override this to return their own size estimate.
        /// </summary>
        public virtual uint approximateSize => 256;
    }
}
