// Stand-in for the MAUI platform host: the platform services the app calls (Preferences, Permissions, Geolocation, MediaPicker, Vibration, Email, FileSystem, named font sizes).
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace MauiHost;

/// <summary>Plugged once per process: Essentials by their internal SetDefault/SetCurrent; Permissions and FileResult.OpenReadAsync by Lib.Harmony (no hook on plain net10.0).</summary>
public static class HostPlatform
{
    public static readonly FilePreferences Preferences = new();
    public static readonly HostGeolocation Geolocation = new();
    public static readonly HostMediaPicker MediaPicker = new();
    public static readonly HostVibration Vibration = new();
    static bool installed;

    internal static void Install()
    {
        if (installed) return;
        installed = true;
        DependencyService.RegisterSingleton<IFontNamedSizeService>(new FontSizes());
        SetInternal(typeof(Microsoft.Maui.Storage.Preferences), "SetDefault", Preferences);
        SetInternal(typeof(Microsoft.Maui.Devices.Sensors.Geolocation), "SetDefault", Geolocation);
        SetInternal(typeof(Microsoft.Maui.Media.MediaPicker), "SetDefault", MediaPicker);
        SetInternal(typeof(Microsoft.Maui.Devices.Vibration), "SetDefault", Vibration);
        SetInternal(typeof(Microsoft.Maui.ApplicationModel.Communication.Email), "SetDefault", new HostEmail());
        SetInternal(typeof(Microsoft.Maui.Storage.FileSystem), "SetCurrent", new HostFileSystem());
        var harmony = new Harmony("mauihost.platform");
        var perm = typeof(Permissions.BasePlatformPermission);
        harmony.Patch(AccessTools.Method(perm, nameof(Permissions.BasePermission.CheckStatusAsync)), new HarmonyMethod(typeof(HostPlatform), nameof(Status)));
        harmony.Patch(AccessTools.Method(perm, nameof(Permissions.BasePermission.RequestAsync)), new HarmonyMethod(typeof(HostPlatform), nameof(Status)));
        harmony.Patch(AccessTools.Method(typeof(FileBase), nameof(FileBase.OpenReadAsync)), new HarmonyMethod(typeof(HostPlatform), nameof(OpenRead)));
    }

    static void SetInternal(Type api, string method, object impl) =>
        api.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [impl]);
    /// <summary>
    /// Each permission check and request gives Granted at once and never asks the user, unlike
    /// MAUI, where the platform can report Denied or show a prompt.
    /// </summary>
    static bool Status(ref Task<PermissionStatus> __result) { __result = Task.FromResult(PermissionStatus.Granted); return false; }
    static bool OpenRead(FileBase __instance, ref Task<Stream> __result) { __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath)); return false; }

    sealed class FontSizes : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 12, NamedSize.Medium => 16, NamedSize.Large => 20,
            NamedSize.Title => 24, NamedSize.Subtitle => 18, NamedSize.Caption => 12, _ => 14,
        };
    }
}

/// <summary>Preferences kept in Path (a JSON file) when set, else in memory.</summary>
public sealed class FilePreferences : IPreferences
{
    readonly ConcurrentDictionary<string, JsonElement> store = new();
    string? path;
    public string? Path
    {
        get => path;
        set
        {
            path = value; store.Clear();
            if (path != null && File.Exists(path))
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))!) store[kv.Key] = kv.Value;
        }
    }
    static string K(string key, string? shared) => shared == null ? key : shared + "/" + key;
    void Save() { if (path != null) lock (store) File.WriteAllText(path, JsonSerializer.Serialize(store)); }
    public bool ContainsKey(string key, string? sharedName = null) => store.ContainsKey(K(key, sharedName));
    public void Remove(string key, string? sharedName = null) { store.TryRemove(K(key, sharedName), out _); Save(); }
    /// <summary>
    /// sharedName is ignored and every stored key is removed, unlike MAUI Preferences, which clears
    /// only the named shared container.
    /// </summary>
    public void Clear(string? sharedName = null) { store.Clear(); Save(); }
    public void Set<T>(string key, T value, string? sharedName = null) { store[K(key, sharedName)] = JsonSerializer.SerializeToElement(value); Save(); }
    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        store.TryGetValue(K(key, sharedName), out var v) ? v.Deserialize<T>()! : defaultValue;
}

/// <summary>The position given by the setting; none → no fix.</summary>
public sealed class HostGeolocation : IGeolocation
{
    public Location? Position;
    public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult(Position);
    public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(Position);
    public bool IsListeningForeground => false;
    public bool IsEnabled => true;
    public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged { add { } remove { } }
    public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed { add { } remove { } }
    /// <summary>
    /// Foreground listening throws NotSupportedException here, where MAUI starts location updates.
    /// Only the fixed Position is served.
    /// </summary>
    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => throw new NotSupportedException();
    public void StopListeningForeground() => throw new NotSupportedException();
}

/// <summary>The camera: CapturePhotoAsync returns the image file given by the setting; none → the user cancels.</summary>
public sealed class HostMediaPicker : IMediaPicker
{
    public string? Photo;
    public bool IsCaptureSupported => true;
    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) =>
        Task.FromResult(Photo == null ? null : new FileResult(System.IO.Path.GetFullPath(Photo)));
    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => CapturePhotoAsync(options);
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
}

public sealed class HostVibration : IVibration
{
    public bool IsSupported => true;
    public void Vibrate() => Vibrate(TimeSpan.FromMilliseconds(500));
    public void Vibrate(TimeSpan duration) => Console.WriteLine($"! Vibration {duration.TotalMilliseconds} ms");
    public void Cancel() { }
}

sealed class HostEmail : IEmail
{
    public bool IsComposeSupported => true;
    public Task ComposeAsync(EmailMessage? message)
    {
        if (message != null) { Console.WriteLine($"! Email à {string.Join(",", message.To ?? [])} : {message.Subject}"); }
        return Task.CompletedTask;
    }
}

/// <summary>The app package: the files of 002_SolteDex/src/Resources/Raw, copied beside the host as AppPackage/.</summary>
sealed class HostFileSystem : IFileSystem
{
    readonly string root = System.IO.Path.Combine(AppContext.BaseDirectory, "AppPackage");
    public string CacheDirectory => System.IO.Path.GetTempPath();
    /// <summary>
    /// App data shares the temporary folder with the cache, unlike MAUI, which gives each app its
    /// own private data directory.
    /// </summary>
    public string AppDataDirectory => System.IO.Path.GetTempPath();
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(System.IO.Path.Combine(root, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(System.IO.Path.Combine(root, filename)));
}
