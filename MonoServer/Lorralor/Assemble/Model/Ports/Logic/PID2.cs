using System;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// PID controller computed ComputeHz times a second while enabled. Process value and set value
    /// are scaled to 0..1 over PVMin..PVMax, the output over OutMin..OutMax. The values are read
    /// and the output written through the callbacks given to the constructor; a NaN process or
    /// set value skips the step.
    /// </summary>
    public class PID2
    {
        public double PGain;
        public double IGain;
        public double DGain;
        public double PVMax;
        public double PVMin;
        public double OutMax;
        public double OutMin;
        public double ComputeHz = 1d;
        public bool Trace;
        /// <summary>
        /// On Enable the integral starts at the output read through getOut (last output or rest
        /// position) instead of 0, so the output does not jump.
        /// </summary>
        public bool StartAtDownPosition;

        private readonly Func<double> _getPV;
        private readonly Func<double> _getSP;
        private readonly Func<double> _getOut;
        private readonly Action<double> _setOut;
        private readonly object _lock = new object();
        private Timer _timer;
        private double _integral;
        private double _lastError = double.NaN;

        public PID2(double pG, double iG, double dG, double pvMax, double pvMin, double outMax, double outMin,
            Func<double> getPV, Func<double> getSP, Func<double> getOut, Action<double> setOut)
        {
            PGain = pG;
            IGain = iG;
            DGain = dG;
            PVMax = pvMax;
            PVMin = pvMin;
            OutMax = outMax;
            OutMin = outMin;
            _getPV = getPV;
            _getSP = getSP;
            _getOut = getOut;
            _setOut = setOut;
        }

        /// <summary>
        /// True while the controller computes.
        /// </summary>
        public bool PIDOK
        {
            get { return _timer != null; }
        }

        public void Enable()
        {
            lock (_lock)
            {
                if (_timer != null) return;
                Reset();
                int periodMs = (int)(1000d / (ComputeHz > 0 ? ComputeHz : 1d));
                if (periodMs < 1) periodMs = 1;
                _timer = new Timer(Compute, null, periodMs, periodMs);
            }
        }

        public void Disable()
        {
            lock (_lock)
            {
                if (_timer == null) return;
                _timer.Dispose();
                _timer = null;
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                _lastError = double.NaN;
                _integral = 0d;
                if (StartAtDownPosition && IGain != 0d)
                {
                    double start = Scale(_getOut(), OutMin, OutMax);
                    if (!double.IsNaN(start)) _integral = start / IGain;
                }
            }
        }

        private static double Scale(double value, double min, double max)
        {
            if (max - min == 0d) return double.NaN;
            return (value - min) / (max - min);
        }

        private void Compute(object state)
        {
            lock (_lock)
            {
                if (_timer == null) return;
                double pv = Scale(Clamp(_getPV(), PVMin, PVMax), PVMin, PVMax);
                double sp = Scale(Clamp(_getSP(), PVMin, PVMax), PVMin, PVMax);
                if (double.IsNaN(pv) || double.IsNaN(sp)) return;

                double dt = 1d / (ComputeHz > 0 ? ComputeHz : 1d);
                double error = sp - pv;
                double derivative = double.IsNaN(_lastError) ? 0d : (error - _lastError) / dt;
                _lastError = error;
                _integral += error * dt;
                // The integral is held where it alone would drive the output past its range.
                if (IGain != 0d)
                {
                    double iMax = 1d / Math.Abs(IGain);
                    _integral = Math.Max(-iMax, Math.Min(iMax, _integral));
                }
                double output = Clamp(PGain * error + IGain * _integral + DGain * derivative, 0d, 1d);
                double value = OutMin + output * (OutMax - OutMin);
                if (Trace) LogMfc.Debug("PID2: pv=" + pv + " sp=" + sp + " out=" + value);
                _setOut(value);
            }
        }

        private static double Clamp(double value, double min, double max)
        {
            if (double.IsNaN(value)) return value;
            return Math.Max(Math.Min(min, max), Math.Min(Math.Max(min, max), value));
        }
    }
}
