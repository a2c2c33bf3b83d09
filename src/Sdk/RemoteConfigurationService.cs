using System;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Newtonsoft.Json;

#nullable enable
namespace Plugin.Sdk.Services;

/// <summary>
/// Settings read from a JSON file; the file is watched, and each version read after an edit is published on <see cref="Changed"/>.
/// </summary>
public sealed class RemoteConfigurationService<T> : IDisposable
{
    private readonly string _path;
    private readonly FileSystemWatcher _watcher;
    private readonly Subject<T> _changed = new();
    private T _current;

    public IObservable<T> Changed => _changed.AsObservable();

    public RemoteConfigurationService(string path)
    {
        _path = Path.GetFullPath(path);
        _current = Read()!;
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path)!, Path.GetFileName(_path));
        _watcher.Changed += OnFileChanged;
        _watcher.Created += OnFileChanged;
        _watcher.Renamed += OnFileChanged;
        _watcher.EnableRaisingEvents = true;
    }

    public T Get() => _current;

    private T? Read() => JsonConvert.DeserializeObject<T>(File.ReadAllText(_path));

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        lock (_changed)
        {
            T? config;
            try
            {
                config = Read();
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                config = default;
            }

            // A file that is still being written reads as empty or broken; the event for the finished write reads it.
            if (config is not null)
            {
                _current = config;
                _changed.OnNext(config);
            }
        }
    }

    public void Dispose() => _watcher.Dispose();
}
