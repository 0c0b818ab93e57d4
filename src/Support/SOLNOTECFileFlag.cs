using System;
using System.IO;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A flag that is set while the file root/folder/name exists. The flag starts unset, so a file
    /// that is already there at Start is reported as a change.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        static string _root = "/user";
        readonly object _lock = new object();
        readonly string _path;
        bool _isSet;
        FileSystemWatcher _watcher;
        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        public SOLNOTECFileFlag(string folder, string name)
        {
            _path = Path.Combine(root, folder, name);
        }

        /// <summary>
        /// The control system's user folder. A host elsewhere points it at a folder of its own.
        /// </summary>
        public static string root { get { return _root; } set { _root = value; } }

        public bool isSet { get { return _isSet; } }

        public void Start()
        {
            try
            {
                string folder = Path.GetDirectoryName(_path);
                Directory.CreateDirectory(folder);
                _watcher = new FileSystemWatcher(folder, Path.GetFileName(_path));
                _watcher.Created += (sender, e) => check();
                _watcher.Deleted += (sender, e) => check();
                _watcher.Renamed += (sender, e) => check();
                _watcher.Error += (sender, e) => onException?.Invoke("SOLNOTECFileFlag " + _path, e.GetException());
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception error)
            {
                onException?.Invoke("SOLNOTECFileFlag.Start " + _path, error);
            }
            check();
        }

        public void Dispose()
        {
            _watcher?.Dispose();
        }

        private void check()
        {
            lock (_lock)
            {
                bool exists = File.Exists(_path);
                if (exists == _isSet) { return; }
                _isSet = exists;
                onChanged?.Invoke(exists);
            }
        }
    }
}
