using UnityEngine;
using Newtonsoft.Json;
using System.IO;
using System.Text;

namespace ParseModule
{
    /// <summary>
    /// Reads and writes files in a folder given as prefix; string.Empty stands for the save
    /// location. Records are kept as JSON.
    /// </summary>
    public static class FileIO
    {
        public static string GetSaveLocationPrefix()
        {
            return Application.persistentDataPath + Path.DirectorySeparatorChar;
        }

        public static bool FileExists(string fileName, string prefix)
        {
            return File.Exists(GetPath(fileName, prefix));
        }

        /// <summary>
        /// T is string or byte[].
        /// </summary>
        public static T ReadFromDisk<T>(string fileName, string prefix)
        {
            if (typeof(T) == typeof(byte[]))
                return (T)(object)File.ReadAllBytes(GetPath(fileName, prefix));
            return (T)(object)File.ReadAllText(GetPath(fileName, prefix));
        }

        public static void WriteToDisk(string data, string fileName, string prefix)
        {
            File.WriteAllText(GetPath(fileName, prefix), data);
        }

        public static void WriteToDisk(byte[] data, string fileName, string prefix)
        {
            File.WriteAllBytes(GetPath(fileName, prefix), data);
        }

        public static string Serialize(object data)
        {
            return JsonConvert.SerializeObject(data);
        }

        public static T Deserialize<T>(string data)
        {
            return JsonConvert.DeserializeObject<T>(data);
        }

        /// <summary>
        /// For a text asset's bytes: UTF-16 text when isUnicode is set, else UTF-8.
        /// </summary>
        public static T Deserialize<T>(byte[] data, bool isUnicode)
        {
            return Deserialize<T>((isUnicode ? Encoding.Unicode : Encoding.UTF8).GetString(data));
        }

        private static string GetPath(string fileName, string prefix)
        {
            return Path.Combine(string.IsNullOrEmpty(prefix) ? GetSaveLocationPrefix() : prefix, fileName);
        }
    }
}
