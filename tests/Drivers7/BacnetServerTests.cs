using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;
using Bacnet = BacnetTests.Bacnet;

namespace Tests.Drivers7
{
    [Collection("Schema")]
    public class BacnetServerTests
    {
        /// <summary>
        /// A client's WriteProperty of Analog Value 1's present value (REAL, priority 10). The
        /// server's answer cannot go out here: it formats the client's address with a hidden
        /// string.
        /// </summary>
        private static void Write(float value)
        {
            byte[] frame = new byte[] { 0x81, 0x0A, 0x00, 0x1A, 0x01, 0x04, 0x00, 0x05, 0x07, 15, 0x0C, 0x00, 0x80, 0x00, 0x01, 0x19, 0x55, 0x3E, 0x44 }
                .Concat(BitConverter.GetBytes(value).Reverse()).Concat(new byte[] { 0x3F, 0x49, 0x0A }).ToArray();
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                client.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, 47808));
            }
        }

        [Fact]
        public void SchemaWithDeviceIdServesItsPortsAsBacnetObjects()
        {
            SchemaMfc schema = TestSchema.New();
            schema.BacnetDeviceId = 1234;
            ParameterPortMfc setpoint = new ParameterPortMfc(schema.FunctionBlock, 1) { Name = "Setpoint", VisibleBacnet = true };
            setpoint.Current.Value = 21.5;
            schema.FunctionBlock.AddPort(setpoint);
            using (TestSchema run = new TestSchema(schema).Start())
            {
                schema = run.Schema;
                setpoint = (ParameterPortMfc)schema.FunctionBlock.FindFBAddress(1);
                // The parameter is Analog Value 1 of device 1234; there is no Analog Value 2.
                Assert.Equal(21.5, Bacnet.ReadPresentValue(2, 1));
                Assert.Null(Bacnet.ReadPresentValue(2, 2));
                setpoint.Current.Value = 7;
                Assert.Equal(7.0, Bacnet.ReadPresentValue(2, 1));

                Write(33);
                Assert.True(TestSchema.WaitFor(() => setpoint.Current.Value.Value == 33, 3000));
            }
        }
    }
}
