// Stand-in for the PLCnext runtime's ANSI-C API (ArpPlcAnsiC, part of the controller's firmware,
// not served by any registry). It keeps the runtime's state and its GDS I/O buffers in memory:
// ArpSystemModule_Load2 (stubs/PLCnext/ArpSystemModulePINVOKE.cs) loads the runtime (Ready),
// which then loads and starts the project's program by itself: it runs from the first state
// query after a handler is registered. Load/Start/Stop/Reset move the state as the API asks
// (Ready -Load-> Stopped -Start-> Running -Stop-> Stopped -Reset-> Ready). A handler is told the
// state at once when it is registered (Halt: ready, Stop: stopped, Continue: running).
// Variables get a 64-byte slot in the input buffer, or in the output buffer when their name holds
// "OutputData", on their first lookup.
// ReadVariable/WriteVariable are the I/O modules' side of the buffers; serial modules answer
// through AxlSerialModule (stubs/PLCnext/AxlSerialModule.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace MonoServer.Model.PHOENIX.PLCnext
{
    public static class ArpPlcAnsiC
    {
        private const int BufferSize = 65536;
        private const int SlotSize = 64;
        private static readonly object sync = new object();
        private static readonly Dictionary<IntPtr, Dictionary<string, int>> variables = new Dictionary<IntPtr, Dictionary<string, int>>();
        private static IntPtr inputBuffer = IntPtr.Zero;
        private static IntPtr outputBuffer = IntPtr.Zero;
        private static TPlcState state = TPlcState.Undefined;
        private static bool booting;
        private static FPtr handler;
        private static string lastError = string.Empty;
        private static readonly List<AxlSerialModule> serialModules = new List<AxlSerialModule>();
        private const string SerialOutput = "OutputData/ProcessData/OutputData";

        internal static int LoadSystem(string dir, string applicationName, string acfSettingsPath)
        {
            if (!Directory.Exists(dir))
            {
                return 3;
            }
            lock (sync)
            {
                if (inputBuffer == IntPtr.Zero)
                {
                    inputBuffer = NewBuffer();
                    outputBuffer = NewBuffer();
                }
                state = TPlcState.Ready;
                booting = true;
            }
            return 0;
        }

        private static IntPtr NewBuffer()
        {
            IntPtr buffer = Marshal.AllocHGlobal(BufferSize);
            Marshal.Copy(new byte[BufferSize], 0, buffer, BufferSize);
            variables[buffer] = new Dictionary<string, int>();
            return buffer;
        }

        private static bool Change(TPlcState from, TPlcState to, string operation)
        {
            lock (sync)
            {
                if (state != from)
                {
                    lastError = operation + " not possible in state " + state;
                    return false;
                }
                state = to;
                return true;
            }
        }

        public static TPlcState ArpPlcDomain_GetPlcState()
        {
            lock (sync)
            {
                TPlcState current = state;
                if (booting && handler != null)
                {
                    booting = false;
                    state = TPlcState.Running;
                }
                return current;
            }
        }

        public static void ArpPlc_GetLastError(out string error, out int code)
        {
            error = lastError;
            code = lastError.Length == 0 ? 0 : 1;
        }

        public static void ArpPlcDomain_SetHandler(FPtr stateHandler)
        {
            handler = stateHandler;
            handler(state == TPlcState.Running ? PlcOperation.Continue : state == TPlcState.Stopped ? PlcOperation.Stop : PlcOperation.Halt);
        }

        /// <summary>
        /// Loads the program; the domain is new, so a handler must be registered again.
        /// </summary>
        public static bool ArpPlcDomain_Load()
        {
            handler = null;
            return Change(TPlcState.Ready, TPlcState.Stopped, "Load");
        }

        public static bool ArpPlcDomain_Start(TPlcStartKind startKind)
        {
            return Change(TPlcState.Stopped, TPlcState.Running, "Start");
        }

        public static bool ArpPlcDomain_Stop()
        {
            return Change(TPlcState.Running, TPlcState.Stopped, "Stop");
        }

        public static bool ArpPlcDomain_Reset()
        {
            return Change(TPlcState.Stopped, TPlcState.Ready, "Reset");
        }

        public static bool ArpPlcDevice_GetUniqueHardwareId(byte[] data)
        {
            byte[] id = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName));
            Array.Copy(id, data, Math.Min(id.Length, data.Length));
            return true;
        }

        public static bool ArpPlcIo_GetBufferPtrByPortName(string portName, string gdsName, out IntPtr buffer)
        {
            buffer = gdsName.Contains("OutputData") ? outputBuffer : inputBuffer;
            return buffer != IntPtr.Zero;
        }

        public static bool ArpPlcGds_GetVariableOffset(IntPtr buffer, string gdsName, out IntPtr offset)
        {
            lock (sync)
            {
                offset = IntPtr.Zero;
                if (!variables.TryGetValue(buffer, out Dictionary<string, int> names))
                {
                    return false;
                }
                if (!names.TryGetValue(gdsName, out int slot))
                {
                    if ((names.Count + 1) * SlotSize > BufferSize)
                    {
                        lastError = "GDS buffer full: " + gdsName;
                        return false;
                    }
                    slot = names.Count * SlotSize;
                    names[gdsName] = slot;
                    if (gdsName.EndsWith(SerialOutput))
                    {
                        string prefix = gdsName.Substring(0, gdsName.Length - SerialOutput.Length);
                        ArpPlcGds_GetVariableOffset(inputBuffer, prefix + "InputData/ProcessData/InputData", out IntPtr input);
                        string address = prefix.Substring(prefix.IndexOf(':') + 1).Split('/')[0];
                        serialModules.Add(new AxlSerialModule(buffer + slot, inputBuffer + (int)input, "AXL-COM-" + address));
                    }
                }
                offset = slot;
                return true;
            }
        }

        public static bool ArpPlcGds_GetVariableBitOffset(IntPtr buffer, string gdsName, out IntPtr offset, out IntPtr bitOffset)
        {
            bitOffset = IntPtr.Zero;
            return ArpPlcGds_GetVariableOffset(buffer, gdsName, out offset);
        }

        public static bool ArpPlcGds_BeginRead(IntPtr buffer, out IntPtr data)
        {
            return BeginAccess(buffer, out data);
        }

        public static bool ArpPlcGds_EndRead(IntPtr buffer)
        {
            return EndAccess(buffer);
        }

        public static bool ArpPlcGds_BeginWrite(IntPtr buffer, out IntPtr data)
        {
            return BeginAccess(buffer, out data);
        }

        public static bool ArpPlcGds_EndWrite(IntPtr buffer)
        {
            EndAccess(buffer);
            if (buffer == outputBuffer)
            {
                lock (sync)
                {
                    lock (variables[inputBuffer])
                    {
                        foreach (AxlSerialModule module in serialModules)
                        {
                            module.Process();
                        }
                    }
                }
            }
            return true;
        }

        private static bool BeginAccess(IntPtr buffer, out IntPtr data)
        {
            data = buffer;
            if (!variables.ContainsKey(buffer))
            {
                return false;
            }
            System.Threading.Monitor.Enter(variables[buffer]);
            return true;
        }

        private static bool EndAccess(IntPtr buffer)
        {
            System.Threading.Monitor.Exit(variables[buffer]);
            return true;
        }

        /// <summary>
        /// The bytes of a GDS variable ("GDS:" + node name), as the I/O modules see them.
        /// </summary>
        public static byte[] ReadVariable(string gdsName, int length)
        {
            byte[] data = new byte[length];
            Access(gdsName, (address) => Marshal.Copy(address, data, 0, length));
            return data;
        }

        /// <summary>
        /// Puts bytes into a GDS variable, as an I/O module delivers its inputs.
        /// </summary>
        public static void WriteVariable(string gdsName, byte[] data)
        {
            Access(gdsName, (address) => Marshal.Copy(data, 0, address, data.Length));
        }

        private static void Access(string gdsName, Action<IntPtr> access)
        {
            if (!ArpPlcIo_GetBufferPtrByPortName("Arp.Plc.Eclr", gdsName, out IntPtr buffer) || !ArpPlcGds_GetVariableOffset(buffer, gdsName, out IntPtr offset))
            {
                throw new InvalidOperationException("PLC runtime not loaded: " + gdsName);
            }
            ArpPlcGds_BeginRead(buffer, out IntPtr data);
            try
            {
                access(data + (int)offset);
            }
            finally
            {
                ArpPlcGds_EndRead(buffer);
            }
        }
    }
}
