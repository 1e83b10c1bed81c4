using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
namespace auxmic
{
    #region Cache
    /// <summary>
    ///     Stores files in the user's cache that are used by the program.
    /// </summary>
    internal sealed class FileCache
    {
        private static string _CacheRootPath;
        /// <summary>
        /// The root path of the cache.
        /// </summary>
        internal static string CacheRootPath
        {
            get
            {
                return _CacheRootPath;
            }
            set
            {
                _CacheRootPath = value;
            }
        }
        /// <summary>
        /// Checks to see if the specified key if present in the file cache.
        /// </summary>
        /// <param name="key">Name of the key to test for existance of.</param>
        /// <returns>True if the key exists in the cache; false otherwise.</returns>
        internal static bool Contains(String key)
        {
            return (File.Exists(CacheRootPath + key));
        }
        /// <summary>
        /// Gets the specified key from cache in serialized format.
        /// </summary>
        /// <param name="key">The identifier of the serialized object</param>
        /// <returns>Returns the object if found. Null otherwise.</returns>
        internal static object Get(String key)
        {
            return Get<object>(key);
        }

        /// <summary>
        /// Loads a specific file from the cache, deserializing it into its
        /// correct type on the fly.
        /// </summary>
        /// <typeparam name="T">Type of the object to load.</typeparam>
        /// <param name="key">Key name.</param>
        /// <returns>The deserialized object from the cache.</returns>
        internal static T Get<T>(String key)
        {
            using (PersistentFileStream<T> s = new PersistentFileStream<T>(CacheRootPath + key))
            {
                return s.Read();
            }
        }
        /// <summary>
        /// Removes the specified key from the cache.
        /// </summary>
        /// <param name="key">The key name.</param>
        internal static void Remove(string key)
        {
            if (Contains(key))
            {
                File.Delete(CacheRootPath + key);
            }
        }
        /// <summary>
        /// Sets the specified key in its serialized format.
        /// </summary>
        /// <param name="key">The key name.</param>
        /// <param name="value">An <see cref="Object"/> that describes the value.</param>
        internal static void Set(String key, Object value)
        {
            // Check for exisiting cache data with this key.  If we find it, delete it.
            if (Contains(key))
            {
                File.Delete(CacheRootPath + key);
            }
            // Write the file to the cache.
            using (StreamWriter writer = new StreamWriter(CacheRootPath + key))
            {
                // Serialize the data.
                XmlSerializer serializer = new XmlSerializer(value.GetType());
                serializer.Serialize(writer, value);
                // Close the writer.
                writer.Close();
            }
        }
        /// <summary>
        /// Indexer overload to easily set or retrieve a file from cache.
        /// </summary>
        internal object this[String key]
        {
            get { return Get(key); }
            set { Set(key, value); }
        }

        /// <summary>
        /// Clears every file from the cache.
        /// </summary>
        internal static int Clear()
        {
            return Clear(null);
        }

        /// <summary>
        /// Clears the cache of any file with the specified extension.
        /// </summary>
        /// <param name="extensionToClear">
        /// The file extension to clear from the cache. For example ".t*"
        /// </param>
        internal static int Clear(String extensionToClear)
        {
            // Delete entire tree
            DirectoryInfo root = new DirectoryInfo(CacheRootPath);
            DirectoryInfo[] subdirs = root.GetDirectories();
            IEnumerable<FileInfo> files;
            int filesDeletedCount = 0;
            if (String.IsNullOrEmpty(extensionToClear))
            {
                files = root.GetFiles();
            }
            else
            {
                files = root.GetFiles().Where(p =>
                {
                    return Path.GetExtension(p.Name).Equals(extensionToClear, StringComparison.OrdinalIgnoreCase);
                });
            }
            foreach (FileInfo file in files)
            {
                file.Delete();
                filesDeletedCount++;
            }
            if (String.IsNullOrEmpty(extensionToClear))
            {
                foreach (DirectoryInfo subdir in subdirs)
                {
                    subdir.Delete(true);
                }
            }
            return filesDeletedCount;
        }

        public static string TempExtension => ".TMP";

        internal static string GetTempFilename(string filename)
        {
            string result;
            string directory;
            string nameWithoutExtension;
            int num;
            result = string.Empty;
            try
            {
                directory = Path.GetDirectoryName(filename);
                nameWithoutExtension = Path.GetFileNameWithoutExtension(filename);
                num = 0;
                while (true)
                {
                    result = Path.ChangeExtension(Path.Combine(directory, nameWithoutExtension), $"{num:0000}{TempExtension}");
                    if (File.Exists(result) == false)
                        break;

                    num++;
                }

                result = Path.ChangeExtension(Path.Combine(directory, nameWithoutExtension), $"{num:0000}{TempExtension}");
                File.Create(result).Close();
                File.SetAttributes(result, FileAttributes.Temporary | FileAttributes.NotContentIndexed | FileAttributes.Compressed);
            }
            catch (Exception)
            {
                result = string.Empty;
            }

            return result;
        }
        static FileCache()
        {
            CacheRootPath = Path.Combine(Path.GetTempPath(), Assembly.GetExecutingAssembly().GetName().Name) + Path.DirectorySeparatorChar;
            if (!Directory.Exists(CacheRootPath))
            {
                Directory.CreateDirectory(CacheRootPath);
            }
        }
    }
    #endregion
}
