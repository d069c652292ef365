using System;
using System.IO;

namespace UnityExtensions
{
    /// <summary>
    /// Reads and writes any type with a BinaryReader/BinaryWriter once it has been registered.
    /// </summary>
    public static class IOExtensions
    {
        private static class Registry<T>
        {
            public static Action<BinaryWriter, T> write;
            public static Func<BinaryReader, T> read;
        }

        public static void Register<T>(Action<BinaryWriter, T> write) => Registry<T>.write = write;

        public static void Register<T>(Func<BinaryReader, T> read) => Registry<T>.read = read;

        public static void Write<T>(this BinaryWriter writer, T value) => Registry<T>.write(writer, value);

        public static T Read<T>(this BinaryReader reader) => Registry<T>.read(reader);
    }
}
