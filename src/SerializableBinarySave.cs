using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

namespace UnityExtensions.Save
{
    /// <summary>
    /// <para>
    /// An easy ISave wrapper for binary serializable types.
    /// </para>
    /// <para>
    /// Features:
    /// - Very easy to use.
    /// - It's binary serialized which has good compression and a fast speed.
    /// </para>
    /// <para>
    /// Drawbacks:
    /// - Save can not be parsed by many tools.
    /// </para>
    /// </summary>
    public class SerializableBinarySave<T> : ISave, IMeasurable where T : new()
    {
        // You can use `save.data` to get the real data.
        public T data { get; private set; }

        /// <summary>
        /// Serializes the whole object graph reachable from data, so T and every type it references
        /// must be serializable.
        /// </summary>
        public void Record(MemoryStream stream) => new BinaryFormatter().Serialize(stream, data);

        /// <summary>
        /// The cast throws if the stream holds another type.
        /// </summary>
        public void Restore(MemoryStream stream) => data = (T)new BinaryFormatter().Deserialize(stream);

        public virtual void Reset() => data = new T();

        public static implicit operator T(SerializableBinarySave<T> save) => save.data;

        public virtual uint approximateSize => 64;
    }
}
