// Stands in for the maker's ACL.Sys.EtcHandler: a settings object kept as a JSON file.
using System;
using System.IO;
using System.Text.Json;

namespace ACL.Sys
{
    public static class EtcHandler<T> where T : new()
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions() { IncludeFields = true };

        public static T LoadOrCreate(string variable, string path)
        {
            path = Environment.GetEnvironmentVariable(variable) ?? path;
            if (File.Exists(path))
            {
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
            }
            var value = new T();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
            return value;
        }
    }
}
