/*
 * Keeps a debug/license state that is on when the constructor's atStart flag is set or when either
 * of two file flags is set, and reports changes to that state. The constructor sets the initial
 * state and starts the logger if it is on. Start then resolves the driver version and creates a
 * module-named flag and a Demo flag, routing their change events to CheckForChange. Each real
 * change is printed, starts the logger when turning on, and raises onChanged. Dispose releases
 * both flags and stops the logger.
 */
using Crestron.SimplSharp;
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    /// <summary>
    ///  Test the module's and the demo file flags to enable/disable global debug.
    ///  Changes in state are reported via a callback.
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable
    {
        bool _onState = false;
        /// <summary>
        /// Created with the instance, so Log works even before Start or before the state turns on.
        /// </summary>
        SOLNOTEC.Support.SOLNOTECLogger _logger = new SOLNOTEC.Support.SOLNOTECLogger();
        Assembly _assembly; string _module; bool _atStart;
        /// <summary>
        /// Appears in console messages; holds v0 until Start reads the version from the assembly.
        /// </summary>
        string _driverVersion = "v0";
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;
        SOLNOTEC.Support.SOLNOTECFileFlag _fFull; SOLNOTEC.Support.SOLNOTECFileFlag _fDemo;

        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            _assembly = assembly; _module = module; _atStart = atStart;
            // With atStart true the state is on from construction and can never turn off, because
            // CheckForChange ORs _atStart into every evaluation.
            SetOn(atStart);
            if (isOn) { StartLogger(); }
        }

        public SOLNOTEC.Support.SOLNOTECLogger Logger { get { return _logger; } }

        void SetLogger(SOLNOTEC.Support.SOLNOTECLogger b) { _logger = b; }
        public bool isOn { get { return _onState; } }
        void SetOn(bool b) { _onState = b; }

        public string driverVersion { get { return _driverVersion; } }
        void SetDriverVersion(string b) { _driverVersion = b; }

        public void Dispose()
        {
            onConsole?.Invoke("DebugSwitch.Dispose");
            // The flags are null if Start was never called, hence the null-conditional calls.
            _fFull?.Dispose(); _fDemo?.Dispose();
            Logger?.Stop();
        }

        public void Start()
        {
            string moduleName = _assembly.GetName().Name;
            SetDriverVersion(SOLNOTECLicenseFiles.driverVersion(_assembly));
            // An empty version from the assembly falls back to v0.
            if (driverVersion == string.Empty) { SetDriverVersion("v0"); }
            onConsole?.Invoke("SPK.Start(" + moduleName);
            if (_atStart) { CrestronConsole.PrintLine(_module + " " + driverVersion + ": Starting"); }
            _fFull = new SOLNOTEC.Support.SOLNOTECFileFlag("SOLNOTEC", moduleName);
            _fDemo = new SOLNOTEC.Support.SOLNOTECFileFlag("SOLNOTEC", "Demo");
            // Both flags share the same handlers, so a change in either one leads to a
            // recomputation of the combined state.
            foreach (SOLNOTEC.Support.SOLNOTECFileFlag f in new SOLNOTEC.Support.SOLNOTECFileFlag[] { _fFull, _fDemo })
            {
                f.onException = this.HandleException;
                f.onChanged = this.HandleChanged;
                f.Start();
            }
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        private void CheckForChange()
        {
            onConsole?.Invoke("SPK.CheckForChange");
            // Flags not yet created count as unset; for example, atStart false, full flag unset
            // and demo flag set gives licensed true.
            bool licensed = (_atStart || (_fFull?.isSet ?? false) || (_fDemo?.isSet ?? false));
            // Nothing happens when the state is unchanged, so repeated flag events don't reprint
            // or raise onChanged again.
            if (licensed == isOn) { return; }
            CrestronConsole.PrintLine(_module + " " + driverVersion + ": License " + (licensed ? "On" : "Off"));
            SetOn(licensed);
            // Turning off does not stop the logger; only Dispose stops it.
            if (licensed) { StartLogger(); }
            if (onChanged != null) { onChanged(licensed); }
        }

        private void StartLogger()
        {
            Logger.Start();
            // Console output is installed only when no displayMessage is set, so a handler
            // assigned earlier is kept.
            if (Logger.displayMessage == null) { Logger.displayMessage = StdoutLogger; }
        }

        private void HandleException(string msg, Exception except)
        {
            if (onException != null) { onException(msg, except); }
        }

        private void HandleChanged(bool state)
        {
            // The state passed in by the flag is ignored; CheckForChange re-reads both flags
            // instead.
            CheckForChange();
        }

        // the SOLNOTEC.Support.SOLNOTECLogger.displayMessage function
        private void StdoutLogger(string s)
        {
            CrestronConsole.PrintLine(_module + " " + s);
        }
    }
}
