/*
 * Stand-ins for the Essentials services the app calls, which the package's plain net10.0 build
 * only stubs: Preferences (a JSON file in the data folder), FileSystem (the data folder, with the
 * cache beneath it), AppInfo (the shared app's name and version), DeviceInfo (Linux desktop) and
 * DeviceDisplay (the window's size, density 1). The package takes them only through its internal
 * SetDefault/SetCurrent, so Install calls those by reflection.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace MauiOrder.Linux;

internal static class Essentials
{
    public static void Install(string dataDir, double width, double height)
    {
        Set(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(dataDir, "preferences.json")));
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem(dataDir));
        Set(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        Set(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Set(typeof(DeviceDisplay), "SetCurrent", new HostDeviceDisplay(width, height));
    }

    private static void Set(Type type, string method, object impl) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, [impl]);

    private sealed class FilePreferences(string path) : IPreferences
    {
        private readonly object _lock = new();
        private Dictionary<string, string> _values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();

        private static string Key(string key, string? sharedName) =>
            string.IsNullOrEmpty(sharedName) ? key : sharedName + "/" + key;

        public bool ContainsKey(string key, string? sharedName = null)
        {
            lock (_lock) return _values.ContainsKey(Key(key, sharedName));
        }

        public void Remove(string key, string? sharedName = null)
        {
            lock (_lock) { _values.Remove(Key(key, sharedName)); Save(); }
        }

        public void Clear(string? sharedName = null)
        {
            lock (_lock)
            {
                _values = string.IsNullOrEmpty(sharedName)
                    ? new()
                    : _values.Where(p => !p.Key.StartsWith(sharedName + "/")).ToDictionary();
                Save();
            }
        }

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            lock (_lock)
            {
                if (value == null) _values.Remove(Key(key, sharedName));
                else _values[Key(key, sharedName)] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
                Save();
            }
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (_lock)
            {
                if (!_values.TryGetValue(Key(key, sharedName), out var text)) return defaultValue;
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
        }

        private void Save() => File.WriteAllText(path, JsonSerializer.Serialize(_values));
    }

    private sealed class HostFileSystem(string dataDir) : IFileSystem
    {
        public string AppDataDirectory => dataDir;
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    private sealed class HostAppInfo : IAppInfo
    {
        private static readonly AssemblyName App = typeof(MauiOrder.App).Assembly.GetName();
        public string PackageName => App.Name!;
        public string Name => App.Name!;
        public string VersionString => Version.ToString();
        public Version Version => App.Version!;
        public string BuildString => Version.ToString();
        public void ShowSettingsUI() { }
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    private sealed class HostDeviceInfo : IDeviceInfo
    {
        public string Model => "Linux";
        public string Manufacturer => "";
        public string Name => Environment.MachineName;
        public string VersionString => Environment.OSVersion.VersionString;
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.Create("Linux");
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    private sealed class HostDeviceDisplay(double width, double height) : IDeviceDisplay
    {
        public bool KeepScreenOn { get; set; }
        public DisplayInfo MainDisplayInfo => new(width, height, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
    }
}
