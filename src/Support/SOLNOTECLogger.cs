using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Hands each logged message to displayMessage, in order, while the logger is started.
    /// </summary>
    public class SOLNOTECLogger
    {
        readonly object _lock = new object();
        bool _isStarted;
        public Action<string> displayMessage;

        public void Start()
        {
            lock (_lock) { _isStarted = true; }
        }

        public void Stop()
        {
            lock (_lock) { _isStarted = false; }
        }

        public void Log(string message)
        {
            lock (_lock)
            {
                if (_isStarted) { displayMessage?.Invoke(message); }
            }
        }
    }
}
