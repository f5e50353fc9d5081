// The desktop platform's own pieces for MauiHost (see MauiHost.cs): the main thread with its
// dispatcher and timers, the handlers the platform gives the app, window and pages, the app's
// services plus the alert answerer, and the Essentials this machine lacks: a desktop WinUI device
// with one 1920x1080 display at density 1, Preferences and VersionTracking kept in memory, app
// folders under a temporary folder, and Share that prints the file it was given.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace MauiHost;

public static partial class Host
{
    /// <summary>The main thread: runs queued work in order and serves as dispatcher and synchronization context.</summary>
    sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
    {
        readonly BlockingCollection<Action> queue = new();
        readonly Thread thread;

        public MainLoop()
        {
            thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (Action action in queue.GetConsumingEnumerable())
                {
                    try { action(); }
                    catch (Exception e) { Report(e); }
                }
            }) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public void Stop() => queue.CompleteAdding();

        /// <summary>Runs action on the main thread and waits for it; what it throws is reported and returned.</summary>
        public Exception Invoke(Action action)
        {
            Exception error = null;
            using var done = new ManualResetEventSlim();
            Dispatch(() =>
            {
                try { action(); }
                catch (Exception e) { Report(error = e); }
                finally { done.Set(); }
            });
            done.Wait();
            return error;
        }

        public override void Post(SendOrPostCallback d, object state) => Dispatch(() => d(state));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsDispatchRequired)
                Invoke(() => d(state));
            else
                d(state);
        }
        public override SynchronizationContext CreateCopy() => this;

        public bool IsDispatchRequired => Thread.CurrentThread != thread;

        public bool Dispatch(Action action)
        {
            try
            {
                queue.Add(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false; // the host has stopped
            }
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new LoopTimer(this);

        public IDispatcher GetForCurrentThread() => IsDispatchRequired ? null : this;
    }

    sealed class LoopTimer(MainLoop loop) : IDispatcherTimer
    {
        Timer timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler Tick;

        public void Start()
        {
            if (IsRunning)
                return;
            IsRunning = true;
            TimeSpan interval = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            timer = new Timer(_ => loop.Dispatch(OnTick), null, interval, IsRepeating ? interval : Timeout.InfiniteTimeSpan);
        }

        void OnTick()
        {
            if (!IsRunning)
                return;
            if (!IsRepeating)
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            IsRunning = false;
            timer?.Dispose();
            timer = null;
        }
    }

    /// <summary>The app's services plus the keyed service that answers Page.DisplayAlert.</summary>
    sealed class HostServices(IServiceProvider services) : IKeyedServiceProvider
    {
        const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
        static readonly Func<Page, AlertArguments, Task<bool>> alert = ShowAlert;

        public object GetService(Type serviceType) => services.GetService(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey) =>
            AlertKey.Equals(serviceKey) && serviceType == alert.GetType() ? alert : ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No keyed service {serviceType} {serviceKey}");
    }

    /// <summary>A handler with no platform view behind it, as the app and window get from the platform.</summary>
    sealed class HostElementHandler() : ElementHandler<IElement, object>(new PropertyMapper<IElement, HostElementHandler>())
    {
        protected override object CreatePlatformElement() => new object();
    }

    /// <summary>The same for pages and views.</summary>
    sealed class HostViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, HostViewHandler>())
    {
        protected override object CreatePlatformView() => new object();
    }

    sealed class DesktopDevice : IDeviceInfo
    {
        public string Model => "Desktop";
        public string Manufacturer => "MauiHost";
        public string Name => Environment.MachineName;
        /// <summary>
        /// Fixed, whatever system actually runs the host, whereas MAUI reports the version of the
        /// running operating system.
        /// </summary>
        public string VersionString => "10.0.19045";
        public Version Version => new(10, 0, 19045);
        public DevicePlatform Platform => DevicePlatform.WinUI;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    sealed class DesktopDisplay : IDeviceDisplay
    {
        public bool KeepScreenOn { get; set; }
        public DisplayInfo MainDisplayInfo => new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0, 60);
        /// <summary>
        /// Handlers are dropped, so this event is never raised, whereas MAUI raises it when the
        /// main display's size, orientation or density changes.
        /// </summary>
        public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
    }

    sealed class MemoryPreferences : IPreferences
    {
        /// <summary>
        /// Values live only as long as this process, unlike MAUI Preferences, which keeps them in
        /// platform storage across launches; entries are grouped by shared name, with null as the
        /// default group.
        /// </summary>
        readonly ConcurrentDictionary<(string, string), object> values = new();
        public bool ContainsKey(string key, string sharedName = null) => values.ContainsKey((sharedName, key));
        public void Remove(string key, string sharedName = null) => values.TryRemove((sharedName, key), out _);
        public void Clear(string sharedName = null)
        {
            foreach (var k in values.Keys.Where(k => k.Item1 == sharedName))
                values.TryRemove(k, out _);
        }
        public void Set<T>(string key, T value, string sharedName = null) => values[(sharedName, key)] = value;
        public T Get<T>(string key, T defaultValue, string sharedName = null) =>
            values.TryGetValue((sharedName, key), out object v) && v is T t ? t : defaultValue;
    }

    /// <summary>Version tracking of one run: the app's assembly version is the only one seen.</summary>
    sealed class MemoryVersionTracking : IVersionTracking
    {
        readonly List<string> versions = new(), builds = new();
        static string Version => (Application.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly()).GetName().Version.ToString(3);
        static string Build => (Application.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly()).GetName().Version.Revision.ToString();
        /// <summary>
        /// Always true here, whereas MAUI gives true only when its stored history records no
        /// earlier launch.
        /// </summary>
        public bool IsFirstLaunchEver => true;
        public bool IsFirstLaunchForCurrentVersion => true;
        public bool IsFirstLaunchForCurrentBuild => true;
        public string CurrentVersion => Version;
        public string CurrentBuild => Build;
        /// <summary>
        /// Always null here, whereas MAUI gives the version of the previous launch once one has
        /// been recorded.
        /// </summary>
        public string PreviousVersion => null;
        public string PreviousBuild => null;
        public string FirstInstalledVersion => CurrentVersion;
        public string FirstInstalledBuild => CurrentBuild;
        /// <summary>
        /// Both lists stay empty until Track is called, which adds the current version and build
        /// once each.
        /// </summary>
        public IReadOnlyList<string> VersionHistory => versions;
        public IReadOnlyList<string> BuildHistory => builds;
        public void Track()
        {
            if (!versions.Contains(Version)) versions.Add(Version);
            if (!builds.Contains(Build)) builds.Add(Build);
        }
        public bool IsFirstLaunchForVersion(string version) => version == CurrentVersion;
        public bool IsFirstLaunchForBuild(string build) => build == CurrentBuild;
    }

    /// <summary>App folders under one temporary folder per run; package files next to the program.</summary>
    sealed class TempFileSystem : IFileSystem
    {
        readonly Lazy<string> root = new(() => Directory.CreateTempSubdirectory("MauiHost-").FullName);
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(root.Value, "Cache")).FullName;
        public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(root.Value, "AppData")).FullName;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>Share prints what it was given instead of opening the system share sheet.</summary>
    sealed class PrintShare : IShare
    {
        public Task RequestAsync(ShareTextRequest request)
        {
            Write($"[share] {request.Title}: {request.Text} {request.Uri}");
            return Task.CompletedTask;
        }

        public Task RequestAsync(ShareFileRequest request)
        {
            Write($"[share] {request.Title}: {request.File.FullPath} ({new FileInfo(request.File.FullPath).Length} bytes)");
            return Task.CompletedTask;
        }

        public Task RequestAsync(ShareMultipleFilesRequest request)
        {
            foreach (ShareFile file in request.Files)
                Write($"[share] {request.Title}: {file.FullPath} ({new FileInfo(file.FullPath).Length} bytes)");
            return Task.CompletedTask;
        }
    }
}
