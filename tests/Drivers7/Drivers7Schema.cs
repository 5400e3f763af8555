using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;

namespace Tests.Drivers7
{
    /// <summary>
    /// Schemas of the driver tests go through the schema file: written with the schema's
    /// serializer, then loaded as the runtime loads one (its drivers connect when the interfaces
    /// are read) and started.
    /// </summary>
    internal static class Drivers7Schema
    {
        public static SchemaMfc NewSchema()
        {
            SchemaMfc schema = new SchemaMfc(new PortFactoryMfc());
            schema.ControlSystemGuid = "D7D7D7D7D7D7D7D7D7D7D7D7D7D7D7D7";
            schema.FunctionBlock = new FunctionBlockMfc(schema) { Name = "Plant" };
            return schema;
        }

        public static SchemaMfc SaveLoadStart(SchemaMfc built)
        {
            byte[] file;
            using (MemoryStream stream = new MemoryStream())
            {
                built.Serialize(built.Serializer, stream);
                built.Dispose();
                file = stream.ToArray();
            }
            SchemaMfc schema = new SchemaMfc(new PortFactoryMfc());
            schema.FunctionBlock = new FunctionBlockMfc(schema);
            schema.InterfacesLoaded += s => ((SchemaMfc)s).InitializeAndConnectComPorts();
            using (MemoryStream stream = new MemoryStream(file))
            {
                schema.DeSerialize(new SerializeMfc(true), stream);
            }
            schema.Start();
            return schema;
        }

        public static bool WaitFor(Func<bool> condition, int ms)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(20);
            }
            return condition();
        }
    }
}
