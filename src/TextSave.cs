/*
 * Text save base class: it wraps the given stream in a StreamReader or StreamWriter and passes
 * that to the subclass. The stream stays open afterwards.
 */
using System.IO;
using System.Text;

namespace UnityExtensions.Save
{
    /// <summary>
    /// An implementation of <see cref="ISave"/> that represents text saves.
    /// </summary>
    public abstract class TextSave : ISave, IMeasurable
    {
        private static Encoding _UTF8NoBOM;
        private static Encoding UTF8NoBOM
        {
            get
            {
                // The encoding is created on first use and then reused. It writes no byte order
                // mark and throws on invalid characters.
                if (_UTF8NoBOM == null) _UTF8NoBOM = new UTF8Encoding(false, true);
                return _UTF8NoBOM;
            }
        }

        protected abstract void Restore(StreamReader reader);
        protected abstract void Record(StreamWriter writer);

        void ISave.Restore(MemoryStream stream)
        {
            // Reading detects a byte order mark and falls back to UTF-8 otherwise, with a
            // 1024-byte buffer.
            using (var reader = new StreamReader(stream, Encoding.UTF8,
                true, 1024, true))
                Restore(reader);
        }

        void ISave.Record(MemoryStream stream)
        {
            // Disposing the writer flushes its buffered text into the stream but leaves the stream
            // open.
            using (var writer = new StreamWriter(stream, UTF8NoBOM,
                1024, true))
                Record(writer);
        }

        public abstract void Reset();
        public virtual uint approximateSize => 1024;
    }
}
