// Stand-in for the Windows registry (Microsoft.Win32.Registry), compiled into BralaRex only where the
// build is not on Windows. A key is a folder under the current user's config folder, and its string
// values are kept in that folder's values.json.
using System.Text.Json;

namespace Microsoft.Win32
{
    internal static class Registry
    {
        /// <summary>
        /// Where the stand-ins keep the user's data: the config folder (XDG_CONFIG_HOME or ~/.config).
        /// </summary>
        internal static string StoreFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "WindowsHost");

        public static RegistryKey CurrentUser => new(Path.Combine(StoreFolder, "HKEY_CURRENT_USER"), true);
    }

    internal sealed class RegistryKey : IDisposable
    {
        private readonly string _folder;
        private readonly bool _writable;

        internal RegistryKey(string folder, bool writable)
        {
            _folder = folder;
            _writable = writable;
        }

        private string ValuesFile => Path.Combine(_folder, "values.json");

        private string SubKeyFolder(string path) => Path.Combine([_folder, .. path.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);

        public RegistryKey CreateSubKey(string subkey)
        {
            var folder = SubKeyFolder(subkey);
            Directory.CreateDirectory(folder);
            return new RegistryKey(folder, true);
        }

        public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

        public RegistryKey? OpenSubKey(string name, bool writable) =>
            Directory.Exists(SubKeyFolder(name)) ? new RegistryKey(SubKeyFolder(name), writable) : null;

        /// <summary>
        /// Value names match case-sensitively here, unlike the Windows registry, where they match
        /// regardless of case.
        /// </summary>
        public object? GetValue(string name) => ReadValues().GetValueOrDefault(name);

        public void SetValue(string name, object value)
        {
            var values = ReadValues(forWriting: true);
            // Each value is kept only as its ToString() text, so GetValue gives back a string,
            // unlike the Windows registry, which stores an int as a DWORD and returns an int.
            values[name] = value.ToString() ?? string.Empty;
            File.WriteAllText(ValuesFile, JsonSerializer.Serialize(values));
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            var values = ReadValues(forWriting: true);
            if (values.Remove(name))
                File.WriteAllText(ValuesFile, JsonSerializer.Serialize(values));
            else if (throwOnMissingValue)
                throw new ArgumentException($"No value named {name} exists.", nameof(name));
        }

        public void Dispose()
        {
        }

        private Dictionary<string, string> ReadValues(bool forWriting = false)
        {
            if (forWriting && !_writable)
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
            return File.Exists(ValuesFile)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ValuesFile)) ?? new()
                : new();
        }
    }
}
