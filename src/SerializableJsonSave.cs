using UnityEngine;
using System.IO;

namespace UnityExtensions.Save
{
    /// <summary>
    /// <para>
    /// An easy ISave wrapper for json serializable types.
    /// </para>
    /// <para>
    /// Features:
    /// - Very easy to use.
    /// - It's pure UTF-8 json string with pretty format.
    /// </para>
    /// <para>
    /// Drawbacks:
    /// - Compression rate is not as good as binary serialization.
    /// </para>
    /// </summary>
    public class SerializableJsonSave<T> : TextSave where T : new()
    {
        // You can use `save.data` to get the real data.
        public T data { get; private set; }

        /// <summary>
        /// True selects indented output; the bytes come from the TextSave writer's encoding.
        /// </summary>
        protected override void Record(StreamWriter writer) => writer.Write(JsonUtility.ToJson(data, true));

        /// <summary>
        /// The whole text is read at once, and a new object replaces data.
        /// </summary>
        protected override void Restore(StreamReader reader) => data = JsonUtility.FromJson<T>(reader.ReadToEnd());

        public override void Reset() => data = new T();

        public static implicit operator T(SerializableJsonSave<T> save) => save.data;
    }
}
