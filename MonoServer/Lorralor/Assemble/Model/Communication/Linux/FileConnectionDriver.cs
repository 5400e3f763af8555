using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Communication.Linux
{
    /// <summary>
    /// Reads and writes pins that the host shows as files (as sysfs does for GPIOs): each pin is
    /// one file holding its value as text. A pin name that is a rooted path is used as it is,
    /// any other name is a file in PinDirectory.
    /// </summary>
    public class FileConnectionDriver
    {
        public static string PinDirectory
        {
            get { return Path.Combine(FlashMfc.VolumeName, "Pins"); }
        }

        public bool Trace;
        private readonly HashSet<FilePinHandle> _allocated = new HashSet<FilePinHandle>();

        private static string PinPath(FilePinHandle pin)
        {
            if (string.IsNullOrWhiteSpace(pin.Name)) throw new ArgumentException("pin without name");
            return Path.IsPathRooted(pin.Name) ? pin.Name : Path.Combine(PinDirectory, pin.Name);
        }

        /// <summary>
        /// Takes the pin; its file is created empty when it does not exist yet.
        /// </summary>
        public void AllocatePin(FilePinHandle pin)
        {
            string path = PinPath(pin);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path)) File.WriteAllText(path, string.Empty);
            lock (_allocated) _allocated.Add(pin);
            if (Trace) LogMfc.Debug("FileConnectionDriver.AllocatePin " + path);
        }

        public void ReleasePin(FilePinHandle pin)
        {
            lock (_allocated) _allocated.Remove(pin);
        }

        private void CheckAllocated(FilePinHandle pin)
        {
            lock (_allocated)
            {
                if (!_allocated.Contains(pin)) throw new InvalidOperationException("pin " + pin.Name + " is not allocated");
            }
        }

        /// <summary>
        /// Writes the connector's value into the pin's file: 1 or 0 for GPIO and boolean pins, the
        /// text for string pins, the number rounded to the pin's decimal places otherwise. A
        /// connector without a value leaves the file as it is.
        /// </summary>
        public void SetPortConnectorValue(PortConnector connector, FilePinHandle pin)
        {
            CheckAllocated(pin);
            DoubleN value = connector.Value;
            if (!value.HasValue && !value.IsString) return;
            string text;
            if (pin.MultiConfig == MultiPinConfig.GPIO || pin.MultiConfig == MultiPinConfig.Boolean)
                text = value.Value > 0 ? "1" : "0";
            else if (pin.MultiConfig == MultiPinConfig.String)
                text = value.ToString();
            else
                text = Math.Round(value.Value, pin.DecimalPlaces).ToString(CultureInfo.InvariantCulture);
            File.WriteAllText(PinPath(pin), text);
            if (Trace) LogMfc.Debug("FileConnectionDriver.Set " + pin.Name + "=" + text);
        }

        /// <summary>
        /// Reads the pin's file into the connector: GPIO and boolean pins give Max for a level
        /// other than 0 and Min for 0. Returns false for an empty file or text that is no number.
        /// </summary>
        public bool GetPortConnectorValue(PortConnector connector, FilePinHandle pin)
        {
            CheckAllocated(pin);
            string text = File.ReadAllText(PinPath(pin)).Trim();
            if (pin.MultiConfig == MultiPinConfig.String)
            {
                connector.Value = new DoubleN(text);
                return true;
            }
            double number;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                connector.Value = NullReasons.Failure;
                return false;
            }
            if (pin.MultiConfig == MultiPinConfig.GPIO || pin.MultiConfig == MultiPinConfig.Boolean)
                connector.Value = number != 0 ? connector.Max : connector.Min;
            else
                connector.Value = number;
            return true;
        }
    }
}
