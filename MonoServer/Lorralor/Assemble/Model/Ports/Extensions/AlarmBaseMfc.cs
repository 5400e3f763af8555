using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// A port that carries an alarm on its value.
    /// </summary>
    public interface IAlarmBaseMfc
    {
        object GetAlarmBase();
    }

    /// <summary>
    /// Alarm on a port's value: the Alarm output is on while the value lies below AMin or above
    /// AMax, and AInvers turns the result round. A boolean value is itself the alarm. The alarm
    /// is computed only while the schema runs and the port is enabled, and not at all once
    /// deactivated (string values).
    /// </summary>
    public class AlarmBaseMfc : IDisposable
    {
        private PortConnector _current;
        private PortConnector _alarm;
        private PortConnector _aMin;
        private PortConnector _aMax;
        private PortConnector _aInvers;
        private bool _active = true;
        private bool _running;

        public AlarmBaseMfc(PortConnector current)
        {
            _current = current;
            PortBaseMfc port = current.Port;
            _alarm = new PortConnector(port, ConstMfc.ConIDAlarm, false, true, PortConnectorValueTypes.Boolean);
            _aMin = new PortConnector(port, ConstMfc.ConIDAMin, false, false, new PortConnectorValues(current.ValueType, current.DecimalPlaces, current.Min, current.Max)) { Send2Flash = true };
            _aMax = new PortConnector(port, ConstMfc.ConIDAMax, false, false, new PortConnectorValues(current.ValueType, current.DecimalPlaces, current.Min, current.Max)) { Send2Flash = true };
            _aInvers = new PortConnector(port, ConstMfc.ConIDAInvers, false, false, PortConnectorValueTypes.Boolean) { Send2Flash = true };
            port.ConnectorList.Add(_alarm);
            port.ConnectorList.Add(_aMin);
            port.ConnectorList.Add(_aMax);
            port.ConnectorList.Add(_aInvers);
        }

        /// <summary>
        /// The limits take the value's new type and range.
        /// </summary>
        public void Activate(PortConnectorValueTypes valueType)
        {
            _active = true;
            _aMin.SetValueTypeOrLimits(valueType, _current.Min, _current.Max, _current.DecimalPlaces, true);
            _aMax.SetValueTypeOrLimits(valueType, _current.Min, _current.Max, _current.DecimalPlaces, true);
            Compute();
        }

        public void Deactivate()
        {
            _active = false;
            _alarm.Value = NullReasons.NoData;
        }

        public void SchemStarting()
        {
            _running = true;
            Compute();
        }

        public void SchemaStopping()
        {
            _running = false;
        }

        public void OnFreigabeChanged()
        {
            Compute();
        }

        public void ConnectorValueChanged(PortConnector connector)
        {
            if (connector == _current || connector == _aMin || connector == _aMax || connector == _aInvers) Compute();
        }

        private void Compute()
        {
            if (!_active || !_running || _current == null || !_current.Port.FreigabeEuI) return;
            DoubleN value = _current.Value;
            if (!value.HasValue)
            {
                _alarm.Value = NullReasons.NoInput;
                return;
            }
            bool on;
            if (_current.ValueType == PortConnectorValueTypes.Boolean)
                on = value.Value > 0;
            else
                on = (_aMin.Value.HasValue && value.Value < _aMin.Value.Value) || (_aMax.Value.HasValue && value.Value > _aMax.Value.Value);
            if (_aInvers.Value.HasValueGT0) on = !on;
            _alarm.Value = on ? _alarm.Max : _alarm.Min;
        }

        public void Dispose()
        {
            PortBaseMfc port = _current.Port;
            port.DisposeConnector(ref _alarm);
            port.DisposeConnector(ref _aMin);
            port.DisposeConnector(ref _aMax);
            port.DisposeConnector(ref _aInvers);
            _current = null;
        }
    }
}
