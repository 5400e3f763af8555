using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Beckhoff;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Futus;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Drivers7
{
    [Collection("Schema")]
    public class AdsTests
    {
        /// <summary>
        /// This binds the port to pin `pin` of the module and registers it in the function block.
        /// </summary>
        private static T Add<T>(SchemaMfc schema, T port, AnyModulMfc modul, ushort pin) where T : BasicPortBaseMfc
        {
            port.Modul = modul;
            port.SetMAddress(pin);
            schema.FunctionBlock.AddPort(port);
            return port;
        }

        /// <summary>
        /// A Beckhoff interface (AMS NetId 127.0.0.2.1.1, port 851, input image group 0xF020,
        /// output image group 0xF030) with an RTD terminal (pin 1 Pt100, pin 2 without sensor type)
        /// and an analog output terminal fed by a parameter.
        /// </summary>
        [Fact]
        public void PortsReadAndWriteTheProcessImagesOfThePlc()
        {
            using (StandInPlc plc = new StandInPlc("127.0.0.2"))
            {
                plc.Images[0xF020] = new byte[16];
                plc.Images[0xF020][4 + 1] = 215; // RTD channel 1: status byte, then 21.5 degrees in tenths
                // The image is sized so the Int16 at offset 2052 + 1 that is read below fits.
                plc.Images[0xF030] = new byte[2060];
                SchemaMfc schema = TestSchema.New();
                CommunicationInterface ads = new CommunicationInterface(schema, 1) { Type = CommunicationInterfaceTypes.Beckhoff };
                ads.AddOrUpdateSetting(InterfaceSettingIndex.ID, "127.0.0.2.1.1");
                ads.AddOrUpdateSetting(InterfaceSettingIndex.Port, 851);
                ads.AddOrUpdateSetting(InterfaceSettingIndex.Custom1, 0xF020);
                ads.AddOrUpdateSetting(InterfaceSettingIndex.Custom2, 0xF030);
                schema.Interfaces.Add(ads);
                AnyModulMfc rtd = new AnyModulMfc(ads, 1, 3202) { Options = ModulSettings.IsRTD | ModulSettings.UseInputProcessImage, PinCount = 2 };
                AnyModulMfc analogOut = new AnyModulMfc(ads, 2, 4002) { Options = ModulSettings.IsAnalog | ModulSettings.UseOutputProcessImage, PinCount = 2 };
                // Two four-channel digital input terminals: the second starts on the next byte.
                AnyModulMfc contacts = new AnyModulMfc(ads, 3, 1104) { Options = ModulSettings.IsDigital | ModulSettings.UseInputProcessImage, PinCount = 4 };
                AnyModulMfc alarms = new AnyModulMfc(ads, 4, 1104) { Options = ModulSettings.IsDigital | ModulSettings.UseInputProcessImage, PinCount = 4 };
                plc.Images[0xF020][4 + 7] = 0x01; // after the RTD terminal's 6 bytes and the first terminal's byte
                schema.AddModul(rtd);
                schema.AddModul(analogOut);
                schema.AddModul(contacts);
                schema.AddModul(alarms);
                Add(schema, new TemperaturePortMfc(schema.FunctionBlock, 1) { Name = "Flow", ConfigType = (byte)TemperaturePortType.Pt100_4 }, rtd, 1);
                // No ConfigType is set, which leaves this channel without a sensor type.
                Add(schema, new TemperaturePortMfc(schema.FunctionBlock, 2) { Name = "Return" }, rtd, 2);
                AnalogPortMfc valve = Add(schema, new AnalogPortMfc(schema.FunctionBlock, 3) { Name = "Valve" }, analogOut, 1);
                Add(schema, new TemperaturePortMfc(schema.FunctionBlock, 5) { Name = "Alarm" }, alarms, 1);
                ParameterPortMfc setpoint = new ParameterPortMfc(schema.FunctionBlock, 4) { Name = "Setpoint" };
                schema.FunctionBlock.AddPort(setpoint);
                schema.Connect(setpoint.Current, valve.Current);
                // From here on, ports are looked up in run.Schema. The objects built above are not
                // the running ones.
                using (TestSchema run = new TestSchema(schema).Start())
                {
                    schema = run.Schema;
                    PortBaseMfc flow = schema.FunctionBlock.FindFBAddress(1);
                    Assert.IsType<BeckhoffADSComPort>(((BasicPortBaseMfc)flow).Modul.ComPort);
                    Assert.True(TestSchema.WaitFor(() => flow.Current.Value.HasValue, 4000));
                    Assert.Equal(21.5, flow.Current.Value.Value, 3);
                    // A sensor input without sensor type is refused as a configuration error.
                    Assert.Equal(NullReasons.ConfigError, schema.FunctionBlock.FindFBAddress(2).Current.NullReason);
                    PortBaseMfc alarm = schema.FunctionBlock.FindFBAddress(5);
                    Assert.True(TestSchema.WaitFor(() => alarm.Current.Value.HasValue, 4000));
                    // The set bit is the first channel of the alarms terminal, which reads as the
                    // port's Max.
                    Assert.Equal(alarm.Current.Max, alarm.Current.Value.Value);

                    valve = (AnalogPortMfc)schema.FunctionBlock.FindFBAddress(3);
                    schema.FunctionBlock.FindFBAddress(4).Current.Value = 50;
                    // This scales the setpoint to the 0..32767 range. With Min 0 and Max 100, 50
                    // gives 16383.
                    short expected = (short)((50 - valve.Current.Min) * 32767 / (valve.Current.Max - valve.Current.Min));
                    // A zero would match the untouched, all-zero output image and prove nothing.
                    Assert.NotEqual(0, expected);
                    // The Int16 is read at offset 2052 + 1 in the output image. The read is polled
                    // for up to 3 s.
                    Assert.True(TestSchema.WaitFor(() => { lock (plc.Images) return BitConverter.ToInt16(plc.Images[0xF030], 2052 + 1) == expected; }, 3000));
                }
            }
        }
    }
}
