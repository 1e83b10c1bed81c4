using System;
using System.IO;
using System.Xml.Serialization;

namespace auxmic
{
    /// <summary>
    ///     An open cache file that holds one object written with <see cref="XmlSerializer"/>.
    /// </summary>
    /// <typeparam name="T">Type of the stored object.</typeparam>
    internal sealed class PersistentFileStream<T> : IDisposable
    {
        private readonly FileStream stream;

        /// <summary>
        /// Opens the file for reading.
        /// </summary>
        /// <param name="path">Path of the file.</param>
        internal PersistentFileStream(string path)
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Deserializes the object stored in the file.
        /// </summary>
        /// <returns>The stored object.</returns>
        internal T Read()
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        /// <summary>
        /// Closes the file.
        /// </summary>
        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
