/*
 * Runs a console host for one spa driver in one of three modes chosen by the arguments: print
 * usage, search for spas, or connect to one spa. In connect mode it wires the driver's callbacks
 * to console output and starts the driver. It then reads commands from standard input until end of
 * input or "quit". Each command's value is found by walking the controller's device tree through
 * devices, and its setting goes to the setter that matches the value's kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.Support;

namespace Example
{
    /// <summary>
    /// Does the host's part: finds spas, or connects to one, prints what it publishes and hands
    /// typed lines "device-ID value-name setting" to the value's setter.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: example discover [address...] | example <spa address> [port]");
                return;
            }
            if (args[0] == "discover")
            {
                List<SOLNOTECBalboaFound> found = SOLNOTECBalboa.Discover(3, args.Skip(1), null, (text, error) => Console.WriteLine(text + ": " + error.Message));
                found.ForEach(spa => Console.WriteLine("found " + spa));
                Console.WriteLine(found.Count == 0 ? "no spa found" : $"{found.Count} found");
                return;
            }
            // A SOLNOTECFileFlag takes root into its path when it is constructed, so root has to
            // be set before any flag is made; SOLNOTEC_ROOT overrides the relative default "user".
            SOLNOTECFileFlag.root = Environment.GetEnvironmentVariable("SOLNOTEC_ROOT") ?? "user";
            SOLNOTECBalboa spa = new SOLNOTECBalboa();
            SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECBalboa).Assembly, "Balboa", false);
            // Driver console output follows the switch: on passes the switch's Log, off passes
            // null.
            debug.onChanged = on => spa.setConsole(on ? debug.Log : null);
            debug.Start();
            spa.onAdd = controller => print("onAdd", spa, controller);
            spa.onUpdate = controller => print("onUpdate", spa, controller);
            spa.onInvalidIP = () => Console.WriteLine("onInvalidIP " + spa.Address);
            spa.onError = text => Console.WriteLine("onError " + text);
            spa.onException = (text, error) => Console.WriteLine($"onException {text}: {error}");
            spa.Start(args[0], args.Length > 1 ? int.Parse(args[1]) : SOLNOTECBalboa.defaultPort);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // At most three words, with runs of spaces dropped; the third keeps the rest of
                // the line, so "P1 mode Ready in Rest" gives the setting "Ready in Rest".
                string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                // Null for fewer than three words, an unknown device ID, a device without a
                // pool-part capability or an unknown value name. If two devices share an ID, the
                // first in devices order wins.
                SOLNOTECPoolPartValue value = words.Length < 3 ? null : devices(spa.Controller)
                    .FirstOrDefault(device => device.ID == words[0])?.Capabilities.poolPart?.values.FirstOrDefault(v => v.name == words[1]);
                if (value == null)
                {
                    Console.WriteLine("no such value; type: <device ID> <value name> <setting>, or quit");
                }
                else if (value.kind == SOLNOTECPoolValueKind.OnOff)
                {
                    // Only the exact word "on" switches on, and any other setting switches off; a
                    // value with no setter of its kind ignores the command.
                    value.onSetOn?.Invoke(words[2] == "on");
                }
                else if (value.kind == SOLNOTECPoolValueKind.Text)
                {
                    value.onSetText?.Invoke(words[2]);
                }
                else
                {
                    // Any other kind is taken as a number, parsed with the invariant culture so
                    // "38.5" reads the same under every locale.
                    value.onSetNumber?.Invoke(double.Parse(words[2], CultureInfo.InvariantCulture));
                }
            }
            spa.Dispose();
            debug.Dispose();
        }

        /// <summary>
        /// Yields the controller's own parts, then its pools, then each pool's parts, and nothing
        /// for a null controller. The controller must carry a pool-controller capability and each
        /// pool a pool capability.
        /// </summary>
        private static IEnumerable<SOLNOTECBaseDevice> devices(SOLNOTECBaseDevice controller)
        {
            if (controller == null)
            {
                return new SOLNOTECBaseDevice[] { };
            }
            SOLNOTECPoolController capability = controller.Capabilities.poolController;
            return capability.parts.Concat(capability.pools).Concat(capability.pools.SelectMany(pool => pool.Capabilities.pool.parts));
        }

        private static void print(string what, SOLNOTECBalboa spa, SOLNOTECBaseDevice controller)
        {
            Console.WriteLine($"{what} {controller.ID} {controller.Name} model {controller.Model} firmware {controller.FirmwareVersion} MAC {spa.MAC} available {controller.isAvailable}");
            foreach (SOLNOTECBaseDevice device in devices(controller))
            {
                Console.WriteLine($"  {device.ID} \"{device.Name}\" available {device.isAvailable}");
                foreach (SOLNOTECPoolPartValue value in device.Capabilities.poolPart?.values ?? new List<SOLNOTECPoolPartValue>())
                {
                    // On/off values print "on" or "off"; a value holding a reading prints it with
                    // its range, such as "38 (26-40 step 0.5)"; any other value prints its text.
                    string shown = value.kind == SOLNOTECPoolValueKind.OnOff ? (value.isOn ? "on" : "off")
                        : value.isRange ? $"{value.rangeValue} ({value.range.min}-{value.range.max} step {value.range.step})" : value.text;
                    string choices = value.available.Count > 0 ? " [" + string.Join("|", value.available) + "]" : string.Empty;
                    Console.WriteLine($"    {value.name} = {shown}{choices}{(value.isSettable ? " settable" : string.Empty)}");
                }
            }
            Console.WriteLine($"  Setup {spa.Setup}  FilterCycles {spa.FilterCycles}");
        }
    }
}
