using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Modbus
{
    /// <summary>
    /// Modbus jobs in a started schema: ports of a ModbusIP (or ModbusRTU) interface against the
    /// test slave.
    /// </summary>
    [Collection("Schema")]
    public class ModbusJobTests
    {
        private static ModbusPortConfigItem Item(ushort register, ReadFunctions read, WriteFunctions write = WriteFunctions.None, DataTypes type = DataTypes.Register)
        {
            return new ModbusPortConfigItem { RegisterID = register, FunctionRead = read, FunctionWrite = write, DataType = type, ByteOrder = ByteOrders.High_Reg_High_Byte };
        }

        private static ModbusPortMfc AddPort(FunctionBlockMfc fb, AnyModulMfc modul, ushort address, params ModbusPortConfigItem[] items)
        {
            ModbusPortMfc port = new ModbusPortMfc(fb, address) { Name = "Modbus" + address, Modul = modul };
            fb.AddPort(port);
            ModbusPortConfig config = new ModbusPortConfig { Items = items };
            port.LoadModbusConfig(config);
            return port;
        }

        /// <summary>
        /// Schema with one Modbus interface, module 1 (the slave address) and the ports that
        /// addPorts puts on it, loaded and started through SchemaMgr.
        /// </summary>
        internal static TestSchema StartSchema(CommunicationInterfaceTypes type, Action<CommunicationInterface> settings, Action<SchemaMfc, AnyModulMfc> addPorts)
        {
            SchemaMfc schema = TestSchema.New();
            CommunicationInterface ci = new CommunicationInterface(schema, 1) { Type = type };
            settings(ci);
            schema.Interfaces.Add(ci);
            AnyModulMfc modul = new AnyModulMfc(ci, 1, 0);
            schema.AddModul(modul);
            addPorts(schema, modul);
            return new TestSchema(schema).Start();
        }

        /// <summary>
        /// The connector of the port's first item (its Current is the port's own).
        /// </summary>
        internal static PortConnector First(PortBaseMfc port)
        {
            return port.FindConnector(ModbusPortMfc.FirstConID);
        }

        private static bool Has(PortBaseMfc port, double value)
        {
            return First(port).Value.HasValue && Math.Abs(First(port).Value.Value - value) < 1e-9;
        }

        internal static bool HasMessage(SchemaMfc schema, SystemMessageId id)
        {
            MessagePack pack = schema.Packs.OfflineMessagePack;
            return Enumerable.Range(0, pack.Count).Any(i => pack.Peek(i).MessageID == id);
        }

        /// <summary>
        /// Holding register 0 (divisor 10), input register, coil and a Float64 over four registers
        /// arrive on their ports; a parameter connected to a write item lands in the register.
        /// </summary>
        internal static void ReadAndWrite(ModbusTestSlave slave, CommunicationInterfaceTypes type, Action<CommunicationInterface> settings)
        {
            slave.Holding[0] = 215;
            slave.InputRegisters[5] = 1234;
            slave.Coils[7] = true;
            byte[] f64 = BitConverter.GetBytes(3.25);
            for (int i = 0; i < 4; i++)
            {
                slave.Holding[10 + i] = (ushort)(f64[7 - 2 * i] << 8 | f64[6 - 2 * i]);
            }
            // A group of two items read in one request: an Integer with the low word first and a
            // Float with the high word first and each word's low byte first.
            byte[] i32 = BitConverter.GetBytes(-100000);
            slave.Holding[20] = (ushort)(i32[1] << 8 | i32[0]);
            slave.Holding[21] = (ushort)(i32[3] << 8 | i32[2]);
            byte[] f32 = BitConverter.GetBytes(1.5f);
            slave.Holding[22] = (ushort)(f32[2] << 8 | f32[3]);
            slave.Holding[23] = (ushort)(f32[0] << 8 | f32[1]);
            using (TestSchema run = StartSchema(type, settings, (schema, modul) =>
            {
                FunctionBlockMfc fb = schema.FunctionBlock;
                ModbusPortConfigItem first = Item(20, ReadFunctions.F3_Read_Holding_Registers, type: DataTypes.Integer);
                first.ByteOrder = ByteOrders.Low_Reg_High_Byte;
                first.Min = -1e6;
                first.MultiReadBegin = true;
                ModbusPortConfigItem second = Item(22, ReadFunctions.F3_Read_Holding_Registers, type: DataTypes.Float);
                second.ByteOrder = ByteOrders.High_Reg_Low_Byte;
                second.MultiReadEnd = true;
                AddPort(fb, modul, 7, first, second);
                ModbusPortConfigItem holding = Item(0, ReadFunctions.F3_Read_Holding_Registers);
                holding.Divisor = 10;
                AddPort(fb, modul, 1, holding);
                AddPort(fb, modul, 2, Item(5, ReadFunctions.F4_Read_Input_Registers));
                AddPort(fb, modul, 3, Item(7, ReadFunctions.F1_Read_Coil));
                AddPort(fb, modul, 4, Item(10, ReadFunctions.F3_Read_Holding_Registers, type: DataTypes.Float64));
                ModbusPortConfigItem output = Item(30, ReadFunctions.None, WriteFunctions.F6_Write_Single_Register);
                output.Divisor = 10;
                ModbusPortMfc written = AddPort(fb, modul, 5, output);
                ParameterPortMfc setpoint = new ParameterPortMfc(fb, 6) { Name = "Setpoint" };
                fb.AddPort(setpoint);
                schema.Connect(setpoint.Current, First(written));
            }))
            {
                FunctionBlockMfc fb = run.Schema.FunctionBlock;
                Assert.True(TestSchema.WaitFor(() => Has(fb.FindFBAddress(1), 21.5), 4000));
                Assert.True(TestSchema.WaitFor(() => Has(fb.FindFBAddress(2), 1234), 2000));
                Assert.True(TestSchema.WaitFor(() => Has(fb.FindFBAddress(3), 1), 2000));
                Assert.True(TestSchema.WaitFor(() => Has(fb.FindFBAddress(4), 3.25), 2000));
                PortBaseMfc group = fb.FindFBAddress(7);
                Assert.True(TestSchema.WaitFor(() => Has(group, -100000), 2000));
                Assert.Equal(1.5, group.FindConnector(ModbusPortMfc.FirstConID + 1).Value.Value);
                // The setpoint's new value goes through the connection to the output port.
                fb.FindFBAddress(6).Current.Value = 4.5;
                Assert.True(TestSchema.WaitFor(() => slave.Holding[30] == 45, 2000));
            }
        }

        [Fact]
        public void ModbusIpPortsReadAndWriteTheServersRegisters()
        {
            using (ModbusTestSlave slave = new ModbusTestSlave())
            {
                slave.StartTcp();
                ReadAndWrite(slave, CommunicationInterfaceTypes.ModbusIP, ci =>
                {
                    ci.AddOrUpdateSetting(InterfaceSettingIndex.IP, "127.0.0.1");
                    ci.AddOrUpdateSetting(InterfaceSettingIndex.Port, slave.Port);
                });
            }
        }

        /// <summary>
        /// Runs job with a slave answering RTU on a serial line: socat joins the device file COM-n
        /// in the working folder (the interface's COM setting n) to the line the slave answers on.
        /// </summary>
        private static int _lines;

        private static void OnSerialLine(Action<ModbusTestSlave, Action<CommunicationInterface>> job)
        {
            int n = 9000 + Environment.ProcessId % 500 * 2 + _lines++;
            string com = Path.GetFullPath("COM-" + n);
            string peer = Path.Combine(Path.GetTempPath(), "modbus-peer-" + n);
            using (Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + com + " pty,raw,echo=0,link=" + peer))
            using (ModbusTestSlave slave = new ModbusTestSlave())
            {
                try
                {
                    Assert.True(TestSchema.WaitFor(() => File.Exists(com) && File.Exists(peer), 3000));
                    slave.StartRtu(peer, 1);
                    job(slave, ci =>
                    {
                        ci.AddOrUpdateSetting(InterfaceSettingIndex.COM, n.ToString());
                        ci.AddOrUpdateSetting(InterfaceSettingIndex.BaudRate, 9600);
                        ci.AddOrUpdateSetting(InterfaceSettingIndex.Parity, "None");
                    });
                }
                finally
                {
                    socat.Kill();
                    socat.WaitForExit();
                    File.Delete(com);
                    File.Delete(peer);
                }
            }
        }

        [Fact]
        public void ModbusRtuPortsReadAndWriteTheSlavesRegisters()
        {
            OnSerialLine((slave, settings) => ReadAndWrite(slave, CommunicationInterfaceTypes.ModbusRTU, settings));
        }

        /// <summary>
        /// An RTU reply whose CRC-16 is wrong is not taken: the read is reported as failed and the
        /// port keeps no value.
        /// </summary>
        [Fact]
        public void RtuReplyWithWrongCrcIsRejected()
        {
            OnSerialLine((slave, settings) =>
            {
                slave.Holding[3] = 7;
                slave.BadCrc = true;
                using (TestSchema run = StartSchema(CommunicationInterfaceTypes.ModbusRTU, settings, (schema, modul) =>
                    AddPort(schema.FunctionBlock, modul, 1, Item(3, ReadFunctions.F3_Read_Holding_Registers))))
                {
                    SchemaMfc loaded = run.Schema;
                    Assert.True(TestSchema.WaitFor(() => HasMessage(loaded, SystemMessageId.ComPortCommandError), 4000));
                    Assert.False(First(loaded.FunctionBlock.FindFBAddress(1)).Value.HasValue);
                }
            });
        }

        /// <summary>
        /// A register the device doesn't have gives the slave's exception reply, which leaves the
        /// port without a value; a server that goes away fails the next read and drops the link.
        /// </summary>
        [Fact]
        public void WrongRegisterAndLostServerAreReported()
        {
            ModbusTestSlave slave = new ModbusTestSlave();
            slave.StartTcp();
            slave.Holding[3] = 7;
            using (slave)
            using (TestSchema run = StartSchema(CommunicationInterfaceTypes.ModbusIP, ci =>
            {
                ci.AddOrUpdateSetting(InterfaceSettingIndex.IP, "127.0.0.1");
                ci.AddOrUpdateSetting(InterfaceSettingIndex.Port, slave.Port);
            }, (schema, modul) =>
            {
                AddPort(schema.FunctionBlock, modul, 1, Item(3, ReadFunctions.F3_Read_Holding_Registers));
                AddPort(schema.FunctionBlock, modul, 2, Item(500, ReadFunctions.F3_Read_Holding_Registers));
            }))
            {
                SchemaMfc loaded = run.Schema;
                PortBaseMfc good = loaded.FunctionBlock.FindFBAddress(1);
                PortBaseMfc wrong = loaded.FunctionBlock.FindFBAddress(2);
                Assert.True(TestSchema.WaitFor(() => Has(good, 7), 4000));
                // The exception reply is read as SlaveResponseFault; the divisor's division makes
                // it an empty value on the port, never a number.
                Assert.False(TestSchema.WaitFor(() => First(wrong).Value.HasValue, 1000));
                Assert.Equal(NullReasons.InvalidArgument, First(wrong).Value.NullReason);

                // The failed read is reported and the link counts as lost; the reconnect waits for
                // its back-off (30 s after the last connect).
                slave.Dispose();
                Assert.True(TestSchema.WaitFor(() => !loaded.ComPorts[0].IsConnected, 3000));
                Assert.True(HasMessage(loaded, SystemMessageId.ComPortCommandError));
            }
        }
    }
}
