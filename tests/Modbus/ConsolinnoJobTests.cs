using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Futus;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Modbus
{
    /// <summary>
    /// The Consolinno I/O boards over Modbus TCP (unit 1) in a started schema: a temperature
    /// board (module 1) and a PWM board (module 2) fitted, as their presence bits tell.
    /// </summary>
    [Collection("Schema")]
    public class ConsolinnoJobTests
    {
        [Fact]
        public void BoardsAreInitialisedAndTheirPortsReadAndWritten()
        {
            using (ModbusTestSlave slave = new ModbusTestSlave())
            {
                slave.StartTcp();
                // The presence registers tell which boards are fitted; the test expects a
                // temperature board and a PWM board.
                slave.InputRegisters[8] = 0x0002;
                slave.InputRegisters[10] = 0x0001;
                // The sensor is expected to read 21.5 from this 215.
                slave.InputRegisters[38] = 215;
                using (TestSchema run = ModbusJobTests.StartSchema(CommunicationInterfaceTypes.Consolinno, ci =>
                {
                    ci.AddOrUpdateSetting(InterfaceSettingIndex.IP, "127.0.0.1");
                    ci.AddOrUpdateSetting(InterfaceSettingIndex.Port, slave.Port);
                }, (schema, unused) =>
                {
                    CommunicationInterface ci = schema.Interfaces[0];
                    AnyModulMfc temperatures = new AnyModulMfc(ci, 1, (int)ModulTypes.Consolinno16Temperature);
                    AnyModulMfc pwm = new AnyModulMfc(ci, 2, (int)ModulTypes.Consolinno4PWMOutput);
                    // The period of 500 is expected in holding register 31 after the start.
                    pwm.Settings[CustomSettingsType.PWM_Output_Period] = 500;
                    schema.AddModul(temperatures);
                    schema.AddModul(pwm);
                    FunctionBlockMfc fb = schema.FunctionBlock;
                    TemperaturePortMfc sensor = new TemperaturePortMfc(fb, 1) { Name = "Flow", Modul = temperatures };
                    // The sensor's module address on the temperature board.
                    sensor.SetMAddress(1);
                    fb.AddPort(sensor);
                    // A plain Modbus port on the same connection goes through the Modbus path.
                    ModbusPortMfc register = new ModbusPortMfc(fb, 2) { Name = "Register", Modul = pwm };
                    fb.AddPort(register);
                    register.LoadModbusConfig(new ModbusPortConfig { Items = new[] { new ModbusPortConfigItem { RegisterID = 60, FunctionWrite = WriteFunctions.F6_Write_Single_Register } } });
                    ParameterPortMfc setpoint = new ParameterPortMfc(fb, 3) { Name = "Setpoint" };
                    fb.AddPort(setpoint);
                    // The setpoint feeds the register port's first connector, so a value set on
                    // port 3 is written to register 60 with function 6.
                    schema.Connect(setpoint.Current, ModbusJobTests.First(register));
                }))
                {
                    SchemaMfc loaded = run.Schema;
                    // Peripherals switched on, the PWM period written inside the configuration
                    // window that is closed again.
                    Assert.True(slave.Coils[0]);
                    Assert.Equal(500, slave.Holding[31]);
                    Assert.Equal(0x7321, slave.Holding[0]);
                    PortBaseMfc sensor = loaded.FunctionBlock.FindFBAddress(1);
                    // Inputs are read cyclically, so the value is waited for rather than read at
                    // once.
                    Assert.True(TestSchema.WaitFor(() => sensor.Current.Value.HasValue && sensor.Current.Value.Value == 21.5, 4000));
                    loaded.FunctionBlock.FindFBAddress(3).Current.Value = 77;
                    // The value 77 set on the setpoint must reach register 60.
                    Assert.True(TestSchema.WaitFor(() => slave.Holding[60] == 77, 2000));
                }
            }
        }
    }
}
