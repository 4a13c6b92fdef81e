/*
 * Holds application settings as immutable JSON trees addressed by dotted paths, and layers them:
 * the defaults, then the user's saved file, then each source in order, with later layers winning
 * key by key. Every change builds a new tree, so a snapshot never changes underneath whoever holds
 * it. Writes go through an Updater. It holds a one-slot lock from GetUpdaterAsync until it is
 * disposed, reads the saved file when created, edits its own copy and writes it back on
 * CommitAsync. Sources can push new values to subscribers when they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    // Immutable settings tree; paths are dotted ("tracking.screenshots.deleteAfterSync").
    public class DynamicSettings
    {
        private readonly JObject _root;

        public DynamicSettings() : this(new JObject()) { }

        /// <summary>
        /// Blank or whitespace JSON gives an empty tree; any other text must parse as a JSON
        /// object, or JObject.Parse throws.
        /// </summary>
        public DynamicSettings(string json) : this(string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json)) { }

        private DynamicSettings(JObject root)
        {
            _root = root;
        }

        /// <summary>
        /// Works on a deep copy, so this instance stays unchanged. Every segment but the last names
        /// an object, which is created or replaces a non-object value as needed: Update("a.b", 5)
        /// on {"a":3} gives {"a":{"b":5}}. A path with no dots sets a key at the root, and a null
        /// value stores JSON null rather than removing the key.
        /// </summary>
        public DynamicSettings Update(string path, object value)
        {
            var root = (JObject)_root.DeepClone();
            var names = path.Split('.');
            var node = root;
            foreach (var name in names[..^1])
            {
                node = node[name] as JObject ?? (JObject)(node[name] = new JObject());
            }
            node[names[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            return new DynamicSettings(root);
        }

        public T GetValue<T>(string path, T defaultValue = default)
        {
            // SelectToken reads the path as JSONPath, so dotted names walk nested objects. A
            // missing key or a JSON null gives defaultValue; other values are converted by
            // ToObject<T>, which throws if they don't fit T.
            var token = _root.SelectToken(path);
            return token == null || token.Type == JTokenType.Null ? defaultValue : token.ToObject<T>();
        }

        public DynamicSettings Merge(DynamicSettings overrides)
        {
            var root = (JObject)_root.DeepClone();
            // Keys in overrides win, nested objects merge key by key, and arrays are replaced
            // whole rather than combined item by item.
            root.Merge(overrides._root, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            return new DynamicSettings(root);
        }

        public override string ToString() => _root.ToString();
    }

    public enum SettingsScope { Global }

    public class ScopedDynamicSettings(SettingsScope scope, DynamicSettings settings)
    {
        public SettingsScope Scope { get; } = scope;
        public DynamicSettings Settings { get; } = settings;

        public static IReadOnlyList<ScopedDynamicSettings> GlobalList(DynamicSettings settings) =>
            new[] { new ScopedDynamicSettings(SettingsScope.Global, settings) };
    }

    public static class ScopedDynamicSettingsExtensions
    {
        /// <summary>
        /// Single throws unless exactly one entry has the Global scope.
        /// </summary>
        public static DynamicSettings GlobalSingle(this IEnumerable<ScopedDynamicSettings> list) =>
            list.Single(s => s.Scope == SettingsScope.Global).Settings;
    }

    public interface IDynamicSettingsSource : IObservable<IReadOnlyList<ScopedDynamicSettings>>, IDisposable
    {
        IReadOnlyList<ScopedDynamicSettings> Settings { get; }
    }

    public class MemorySettingsSource : IDynamicSettingsSource
    {
        /// <summary>
        /// A Subject replays nothing, so subscribers see only values set after they subscribe; the
        /// current value is read from Settings.
        /// </summary>
        private readonly Subject<IReadOnlyList<ScopedDynamicSettings>> _subject = new();
        private IReadOnlyList<ScopedDynamicSettings> _settings;

        public MemorySettingsSource(DynamicSettings settings)
        {
            _settings = ScopedDynamicSettings.GlobalList(settings);
        }

        public IReadOnlyList<ScopedDynamicSettings> Settings
        {
            get => _settings;
            // Setting a value publishes it to subscribers at once, on the thread that sets it.
            protected set
            {
                _settings = value;
                _subject.OnNext(value);
            }
        }

        public IDisposable Subscribe(IObserver<IReadOnlyList<ScopedDynamicSettings>> observer) => _subject.Subscribe(observer);

        public void Dispose() => _subject.Dispose();
    }

    [Flags]
    public enum UpdateOptions { Overwrite = 1 }

    // The defaults, overridden by what the user saved (a JSON file in paths.dataDir), overridden by each source.
    public class GlobalAppSettings(params IDynamicSettingsSource[] sources)
    {
        /// <summary>
        /// One slot, so at most one Updater exists at a time; a second GetUpdaterAsync waits until
        /// the first is disposed.
        /// </summary>
        private readonly SemaphoreSlim _updateLock = new(1, 1);

        public DynamicSettings Defaults { get; set; } = new DynamicSettings();

        /// <summary>
        /// Path.Combine throws when paths.dataDir is missing from Defaults, so that key must be set
        /// before a snapshot or an Updater is taken.
        /// </summary>
        private string SavedFilePath => Path.Combine(Defaults.GetValue<string>("paths.dataDir"), "Settings.json");

        /// <summary>
        /// Merges each source's single Global entry, in constructor order, over the
        /// defaults-plus-saved tree; with no sources this is just the defaults overridden by the
        /// saved file. The file is read again on every call.
        /// </summary>
        public DynamicSettings GetSnapshot() =>
            sources.Aggregate(Defaults.Merge(ReadSaved()), (snapshot, source) => snapshot.Merge(source.Settings.GlobalSingle()));

        public async Task<Updater> GetUpdaterAsync()
        {
            await _updateLock.WaitAsync().ConfigureAwait(false);
            return new Updater(this);
        }

        private DynamicSettings ReadSaved()
        {
            var (path, json) = (SavedFilePath, string.Empty);
            // A missing file leaves json empty, which gives an empty tree.
            IOHelper.PerformIOActionWithRetry(() =>
            {
                if (File.Exists(path))
                {
                    json = File.ReadAllText(path);
                }
            });
            return new DynamicSettings(json);
        }

        public class Updater : IDisposable
        {
            private readonly GlobalAppSettings _owner;
            private DynamicSettings _saved;

            internal Updater(GlobalAppSettings owner)
            {
                _owner = owner;
                // Read once under the lock, so edits build on the file as it stood when this
                // Updater was created.
                _saved = owner.ReadSaved();
            }

            public void Update(string path, object value, UpdateOptions options)
            {
                // Without Overwrite a value is written only when the path is missing or JSON null,
                // so values already saved are kept.
                if (options.HasFlag(UpdateOptions.Overwrite) || _saved.GetValue<object>(path) == null)
                {
                    _saved = _saved.Update(path, value);
                }
            }

            /// <summary>
            /// Writes synchronously and returns a completed task; nothing reaches the file until
            /// this is called.
            /// </summary>
            public Task CommitAsync()
            {
                var path = _owner.SavedFilePath;
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, _saved.ToString());
                });
                return Task.CompletedTask;
            }

            /// <summary>
            /// Releases the lock taken in GetUpdaterAsync, so each Updater must be disposed exactly
            /// once; a second release would exceed the semaphore's maximum and SemaphoreSlim
            /// throws.
            /// </summary>
            public void Dispose() => _owner._updateLock.Release();
        }
    }
}
