/*
 * Calls a remote order service over SOAP through a WCF BasicHttpBinding whose URL comes from
 * Settings.Default.OrderServiceUrl. ProcessFunctionCode reads a function code from ../initialcode
 * and a controller id from the file cid. It sends both, with the current schema's control system
 * GUID and function block name, and deletes the code file once the call returns. LoadSchema sends
 * only the controller id and returns the string array it gets back. Both pass the id inside an
 * encrypted "cid|ControllerVersion|tag" string, and on service errors they set the fieldbus-error
 * LED and return false or null instead of throwing.
 */
using System;
using System.IO;
using System.ServiceModel;
using AnlagenGeneratorWSClient.OrderService;
using Lorralor.Assemble.Model.Compatibility;

using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.MonoServer.FrameworkConsole.Properties;

namespace LANRERO.Generator.OrderService
{
    /// <summary>
    /// Keeps no state of its own; each call reads its input files again and creates a new channel.
    /// </summary>
    public static class OrderService
    {
        /// <summary>
        /// Returns false without contacting the service when ../initialcode or cid is missing or
        /// empty. Otherwise it returns the service's answer, or false when anything throws. Both
        /// files are looked up relative to the working directory.
        /// </summary>
        public static bool ProcessFunctionCode()
        {
                try
                {
                    string fileFC = "../initialcode";
                    string fc = string.Empty;
                    if (File.Exists(fileFC))
                    {
                        using (StreamReader sr = new StreamReader(fileFC))
                        {
                            fc = sr.ReadToEnd();
                        }
                    }
                    if (string.IsNullOrEmpty(fc))
                        return false;

                    string cid = string.Empty;
                    if (File.Exists("cid"))
                    {
                        using (StreamReader sr = new StreamReader("cid"))
                        {
                            cid = sr.ReadToEnd();
                        }
                    }
                    if (string.IsNullOrEmpty(cid))
                    {
                    LogMfc.Debug("CID missing in ProcessFunctionCode from OrderService");
                        return false;
                    }
                    // Only the first line of cid is used, for example "ABC123\nxyz" becomes
                    // "ABC123". A newline at index 0 leaves the string as it is because the cut
                    // needs newLinePos > 0. A CRLF ending keeps a trailing carriage return.
                    int newLinePos = cid.IndexOf('\n');
                    if (newLinePos > 0)
                    {
                        cid = cid.Substring(0, newLinePos);
                    }

                string csGuid = string.Empty;
                string fbName = string.Empty;
                // Without a loaded schema, or with a schema that has no function block, empty
                // strings are sent for the GUID and the block name.
                if (GlobalsMfc.Schema != null)
                {
                    csGuid = GlobalsMfc.Schema.ControlSystemGuid;
                    if (GlobalsMfc.Schema.FunctionBlock != null)
                    {
                        fbName = GlobalsMfc.Schema.FunctionBlock.Name;
                    }
                }

                string webAddress = Settings.Default.OrderServiceUrl;
                try
                {
                    // Transport security is chosen by the URL prefix alone: a URL starting with
                    // "https" uses TLS, and any other URL gets none. Timeouts are two minutes, and
                    // every size and reader quota is raised to int.MaxValue so large streamed
                    // replies are not rejected by quota checks.
                    BasicHttpBinding binding;
                    if (webAddress.StartsWith("https")) 
                        binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
                    else
                        binding = new BasicHttpBinding(BasicHttpSecurityMode.None);
                    binding.SendTimeout = new TimeSpan(0, 2, 0);
                    binding.ReceiveTimeout = new TimeSpan(0, 2, 0);
                    binding.MaxReceivedMessageSize = System.Int32.MaxValue;
                    binding.MaxBufferSize = int.MaxValue;
                    binding.MaxBufferPoolSize = System.Int32.MaxValue;
                    binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
                    binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                    binding.ReaderQuotas.MaxDepth = int.MaxValue;
                    binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                    binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                    binding.TransferMode = TransferMode.Streamed;
                    binding.MessageEncoding = WSMessageEncoding.Text;
                    EndpointAddress ea = new EndpointAddress(webAddress);
                    LogMfc.Debug("Process FunctionCode from " + ea.ToString());

                    // ws is declared outside the inner try so the inner catch can report the
                    // failure to the service through LogError. If that report also throws, the
                    // enclosing catch sets the LED and returns false.
                    IOrderService ws = new ChannelFactory<IOrderService>(binding, ea).CreateChannel();
                    try
                    {
                        // The tag RUN.FUNC marks this request. With cid "ABC" and a controller
                        // version of 2.1, the plain text is "ABC|2.1|RUN.FUNC", which
                        // EncryptSilverlight turns into the string the service receives.
                        string encstr = cid + "|" + GlobalsMfc.ControllerVersion + "|RUN.FUNC";
                        string encrypted = Lorralor.Core.Encryption.Encrypt.EncryptSilverlight(encstr);
                        LogMfc.Debug("Process FunctionCode from (" + encstr + ")");

                        string prodVersion = "5.5.2.5".Substring(0, "5.5.2.5".LastIndexOf("."));
                        
                        bool ok = ws.CreateSystemFromFunctionCode(encrypted, fc, prodVersion, csGuid, fbName);

                        LogMfc.Debug("Process FunctionCode received " + ok.ToString());
                        // The code file is deleted whether the service answered true or false, so
                        // later calls return false early until a new file appears.
                        File.Delete(fileFC);
                        return ok;
                    }
                    catch (Exception ex)
                    {
                        LED.SetState(LEDState.FieldbusError);
                    LogMfc.DebugExc("Error Process FunctionCode from OrderService", ex);
                        ws.LogError("Process FunctionCode from OrderService for cid=" + cid + ": " + ex.Message, ex.StackTrace);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    LED.SetState(LEDState.FieldbusError);
                LogMfc.DebugExc("Error Process FunctionCode from OrderService", ex);
                    return false;
                }
            }
            catch (Exception ex)
            {
            LogMfc.DebugExc("Error Process FunctionCode from OrderService", ex);
                return false;
            }
        }

        /// <summary>
        /// Uses the same cid handling and binding as ProcessFunctionCode, but with the RUN.1ST tag.
        /// Returns null when cid is missing or on any error; otherwise it returns the array as
        /// received, which may itself be null.
        /// </summary>
        public static string[] LoadSchema()
        {
            // The cid file is read before any try block, so an I/O error here reaches the caller
            // instead of producing null.
            string cid = string.Empty;
            if (File.Exists("cid"))
            {
                using (StreamReader sr = new StreamReader("cid"))
                {
                    cid = sr.ReadToEnd();
                }
            }
            if (string.IsNullOrEmpty(cid))
            {
            LogMfc.Debug("CID missing in LoadSchema from OrderService");
                return null;
            }
            int newLinePos = cid.IndexOf('\n');
            if (newLinePos > 0)
            {
                cid = cid.Substring(0, newLinePos);
            }
        
            string webAddress = Settings.Default.OrderServiceUrl;
            try
            {
                BasicHttpBinding binding;
                if (webAddress.StartsWith("https")) 
                    binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
                else
                    binding = new BasicHttpBinding(BasicHttpSecurityMode.None);
                binding.SendTimeout = new TimeSpan(0, 2, 0);
                binding.ReceiveTimeout = new TimeSpan(0, 2, 0);
                binding.MaxReceivedMessageSize = System.Int32.MaxValue;
                binding.MaxBufferSize = int.MaxValue;
                binding.MaxBufferPoolSize = System.Int32.MaxValue;
                binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
                binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                binding.ReaderQuotas.MaxDepth = int.MaxValue;
                binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                binding.TransferMode = TransferMode.Streamed;
                binding.MessageEncoding = WSMessageEncoding.Text;
                EndpointAddress ea = new EndpointAddress(webAddress);
                LogMfc.Debug("LoadSchema from " + ea.ToString());

                IOrderService ws = new ChannelFactory<IOrderService>(binding, ea).CreateChannel();
                try
                {
                    string encstr = cid + "|" + GlobalsMfc.ControllerVersion + "|RUN.1ST";
                    string encrypted = Lorralor.Core.Encryption.Encrypt.EncryptSilverlight(encstr);
                    LogMfc.Debug("LoadSchema GetSchemaForController(" + encstr + ")");
                    string[] ret = ws.GetSchemaForController(encrypted);
                    if (ret == null)
                    {
                        LogMfc.Debug("LoadSchema received NULL");
                    }
                    else
                    {
                        // The log reads ret[0] and ret[1]. A non-null reply with fewer than two
                        // entries, or with a null entry, therefore ends in the catch, and the
                        // method returns null.
                        LogMfc.Debug("LoadSchema received " + ret[0].Length.ToString() + " + " + ret[1].Length.ToString() + " bytes");
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    LED.SetState(LEDState.FieldbusError);                
                    LogMfc.DebugExc("Error GetSchema from OrderService", ex);
                    ws.LogError("GetSchema from OrderService for cid=" + cid + ": " + ex.Message, ex.StackTrace);
                    return null;
                }
            }
            catch (Exception ex)
            {
                LED.SetState(LEDState.FieldbusError);                
                LogMfc.DebugExc("Error GetSchema from OrderService", ex);
                return null;
            }
        }
    }
}
