/*
 * Builds the I/O configuration files of a PLCnext project from XML templates embedded in the
 * assembly as manifest resources. SetApplicationName must run first: it fixes the project paths
 * and creates the output folder. CreateTicFiles is then called once per module, with
 * consecutiveNumber counting 1 to deviceCount in order. Static fields (the base document, the
 * group elements found in it, the offset and count totals) carry state from call to call. Call 1
 * resets that state and clears old files, each successful call saves one module file, and the last
 * call saves the base document and a con.xml listing every file. InitXmlFiles then hands the
 * folder to the runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;

namespace Lorralor.Assemble.Model.PHOENIX
{
    public static class XmlModule
    {
        public static long DiagnoseStatus = 0;
        public static string DiagnoseMessage = string.Empty;

        //Assembly
        static Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();

        //BINARY PATH
        static string _ArpBinaryDir;
        /// <summary>
        /// Set only through SetApplicationName, so it is null until that has run.
        /// </summary>
        public static string ArpBinaryDir { get { return _ArpBinaryDir; } }
        static void SetArpBinaryDir(string value)
        {
            _ArpBinaryDir = value;
        }

        //SETTINGS PATH
        static string _AcfSettingsPath;
        public static string AcfSettingsPath { get { return _AcfSettingsPath; } }
        static void SetAcfSettingsPath(string value)
        {
            _AcfSettingsPath = value;
        }

        //MASTER AXL C PATH
        static string _ArpIoAxlCPath;
        public static string ArpIoAxlCPath { get { return _ArpIoAxlCPath; } }
        static void SetArpIoAxlCPath(string value)
        {
            _ArpIoAxlCPath = value;
        }

        //APPLICATION NAME
        static string _ApplicationName;
        public static string ApplicationName { get { return _ApplicationName; } }
        static void StoreApplicationName(string value)
        {
            _ApplicationName = value;
        }

        /// <summary>
        /// Folder of the controller's PLC projects; the runtime's settings point it elsewhere
        /// before the first project is named.
        /// </summary>
        public static string ProjectsDir = "/opt/plcnext/projects/";

        /// <summary>
        /// Derives every path from ProjectsDir; for "Demo": binary dir
        /// "/opt/plcnext/projects/Demo", settings "/opt/plcnext/projects/Demo/Settings", output
        /// folder "/opt/plcnext/projects/Demo/arp.io.axl.cpp".
        /// </summary>
        public static void SetApplicationName(string applicationName)
        {
            StoreApplicationName(applicationName);

            SetArpBinaryDir(ProjectsDir + applicationName);
            SetAcfSettingsPath(ProjectsDir + applicationName + "/Settings");
            // Must follow SetArpBinaryDir, because it reads the value that call just stored.
            SetArpIoAxlCPath(ArpBinaryDir + "/arp.io.axl.cpp");

            // CreateDirectory also makes any missing parent folders and does nothing if the folder
            // exists, so calling this again is harmless; CreateTicFiles writes into this folder.
            System.IO.Directory.CreateDirectory(ArpIoAxlCPath);
        }

        /// <summary>
        /// Loads the PLC runtime with the project in arpBinaryDir; 3 when the project's folder of
        /// configuration files does not exist, else the runtime's own result (0 = loaded).
        /// </summary>
        public static int InitXmlFiles(string arpBinaryDir, string applicationName, string acfSettingsPath)
        {
            // Checks the subfolder under the passed arpBinaryDir, not the stored ArpIoAxlCPath, so
            // the two can differ.
            if (!System.IO.Directory.Exists(arpBinaryDir + "/arp.io.axl.cpp"))
            {
                return 3;
            }
            return global::MonoServer.Model.PHOENIX.PLCnext.ArpSystemModulePINVOKE.ArpSystemModule_Load2(arpBinaryDir, applicationName, acfSettingsPath);
        }

        /// <summary>
        /// Totals kept across CreateTicFiles calls and reset only by the call with
        /// consecutiveNumber 1.
        /// </summary>
        static int DeviceIdentificationInputCount = 0;
        static int DeviceIdentificationOutputCount = 0;
        /// <summary>
        /// Running sum of the module sizes, padding included, checked against the 8192 limit.
        /// </summary>
        static int DeviceShareOffset = 0;
        /// <summary>
        /// Running byte position used to shift each submodule's ShareOffsetComment. It grows by one
        /// for every odd-sized module and by each module's byte count.
        /// </summary>
        static int DeviceShareOffsetPadding = 0;
        /// <summary>
        /// The only baud rates SetVLParams accepts.
        /// </summary>
        static int[] baudrates = new int[] { 1200, 2400, 4800, 9600, 15625, 19200, 38400, 57600, 115200, 230400 };
        /// <summary>
        /// Base document and the four elements inside it. They are found on call 1, filled by later
        /// calls and saved by the last one.
        /// </summary>
        static XDocument baseDoc = new XDocument();
        static XElement deviceGroupInputs, deviceGroupOutputs, interrupt1In, interrupt1Out;

        /// <summary>
        /// Looks up an embedded resource by its full manifest name; GetManifestResourceStream gives
        /// null for an unknown name, so the result is null instead of an exception.
        /// </summary>
        private static XDocument GetDevice(string path)
        {
            XDocument result = null;
            using (System.IO.Stream moduleStream = thisExe.GetManifestResourceStream(path))
            {
                if (moduleStream != null)
                {
                    result = XDocument.Load(moduleStream);
                }
            }
            return result;
        }

       
        /// <summary>
        /// Expects the calls in order 1..deviceCount. On failure it returns false with errorMessage
        /// naming the first missing template or element. Files saved by earlier calls stay on disk.
        /// </summary>
        public static bool CreateTicFiles(int nodeId, int consecutiveNumber, int moduleId, int deviceCount, string parameter, out string errorMessage)
        {
            // Only the first call resets the totals and clears the groups, so starting at any
            // other number keeps the previous run's state.
            if (consecutiveNumber == 1)
            {
                DeviceShareOffsetPadding = 0;
                DeviceShareOffset = 0;
                DeviceIdentificationInputCount = 0;
                DeviceIdentificationOutputCount = 0;

                //clear out variables
                deviceGroupInputs = null;
                deviceGroupOutputs = null;
                interrupt1In = null;
                interrupt1Out = null;

                baseDoc = GetDevice("AxlPlcNext.arp.io.axl._0_Base.base.xml");
                if (baseDoc == null)
                {
                    errorMessage = "base.xml not loaded";
                    return false;
                }
                //Number Of devices
                XElement numberOfDevices = baseDoc.Root.Element("device").Element("attributes").Elements("Attribute")
                    .Where(i => i.Attribute("Name").Value == "Device_Number_Of_Devices")
                    .FirstOrDefault();
                if (numberOfDevices == null)
                {
                    errorMessage = "Device_Number_Of_Devices not found";
                    return false;
                }
                // Stores the module count in the base document for the runtime.
                numberOfDevices.Element("Value").SetValue(deviceCount.ToString());
                
                XElement gateway = baseDoc.Root.Element("device").Element("interface").Elements("device")
                    .Where(i => i.Attribute("Name").Value == "Device_Gateway")
                    .FirstOrDefault();
                if (gateway == null)
                {
                    errorMessage = "Gateway not found";
                    return false;
                }
                
                //find relevant module descriptions
                foreach (XElement inverter in gateway.Element("interface").Elements("device").Where(i => i.Attribute("Type").Value == "Interface"))
                {
                    XElement deviceType = inverter.Element("attributes").Elements("Attribute")
                        .Where(s => s.Attribute("Name").Value == "Type").FirstOrDefault();
                    // An Interface entry typed Inverter supplies the input group and its
                    // DeviceGroupInputs attribute. If several match, the last one wins.
                    if (deviceType.Element("Value").Value == "Inverter")
                    {
                        XElement deviceDescription = inverter.Element("interface").Elements("device")
                            .Where(s => s.Attribute("Name").Value == "Description").FirstOrDefault();
                        interrupt1In = deviceDescription.Element("attributes").Elements("Attribute")
                            .Where(s => s.Attribute("Name").Value == "DeviceGroupInputs").FirstOrDefault();
                        deviceGroupInputs = deviceDescription.Element("interface");
                    }
                    // An Interface entry typed SwitchDevice supplies the output group and its
                    // Interrupt1In attribute. These later receive the output count.
                    if (deviceType.Element("Value").Value == "SwitchDevice")
                    {
                        XElement deviceDescription = inverter.Element("interface").Elements("device")
                            .Where(s => s.Attribute("Name").Value == "Description").FirstOrDefault();
                        interrupt1Out = deviceDescription.Element("attributes").Elements("Attribute")
                            .Where(s => s.Attribute("Name").Value == "Interrupt1In").FirstOrDefault();
                        deviceGroupOutputs = deviceDescription.Element("interface");
                    }
                }

                // All four are needed: later calls add to the groups and the last call writes the
                // counts.
                if (deviceGroupInputs == null 
                    || deviceGroupOutputs == null
                    || interrupt1In == null
                    || interrupt1Out == null)
                {
                    errorMessage = "ModuleDescriptions not Found";
                    return false;
                }
                
                //clear arp.io.axl.cpp contents
                string[] ticFiles = System.IO.Directory.GetFiles(ArpIoAxlCPath, "*.xml", System.IO.SearchOption.TopDirectoryOnly);
                // Removes .xml files from the top of the output folder only, including the
                // GUID-named base files of earlier runs. A file that cannot be deleted is skipped
                // and stays.
                foreach (string ticFile in ticFiles)
                {
                    try
                    {
                        System.IO.File.Delete(ticFile);
                    }
                    catch
                    {
                        //do not stop if a file is still in use
                    }
                }
            }

            // The module id picks the templates. For 1088128 they are
            // "AxlPlcNext.arp.io.axl._1088128.xml" and the optional ".input.xml" and ".output.xml"
            // variants.
            string fileName = "AxlPlcNext.arp.io.axl._" + moduleId.ToString();

            XDocument doc = GetDevice(fileName + ".xml");
            if (doc == null)
            {
                errorMessage = "Could not load manifest " + fileName + ".xml";
                return false;
            }

            XElement deviceAttributes = doc.Root.Element("device").Element("attributes");

            XElement D_ethernetNote = deviceAttributes.Elements("Attribute")
                .Where(i => i.Attribute("Name").Value == "Device_EthernetNode")
                .FirstOrDefault();
            if (D_ethernetNote == null)
            {
                errorMessage = "Module " + moduleId.ToString() + ": Device_EthernetNode not found";
                return false;
            }
            // Every module file is tagged with the caller's nodeId.
            D_ethernetNote.Element("Value").SetValue(nodeId.ToString());
             
            XElement D_consecutiveNumber = deviceAttributes.Elements("Attribute")
                .Where(i => i.Attribute("Name").Value == "Device_ConsecutiveNumber")
                .FirstOrDefault();
            if (D_consecutiveNumber == null)
            {
                errorMessage = "Module " + moduleId.ToString() + ": Device_ConsecutiveNumber not found";
                return false;
            }
            // The position written here matches the file name this module is saved under.
            D_consecutiveNumber.Element("Value").SetValue(consecutiveNumber.ToString());
            
            XElement D_shareOffset = deviceAttributes.Elements("Attribute")
                .Where(i => i.Attribute("Name").Value == "Device_ShareOffset")
                .FirstOrDefault();
            if (D_shareOffset == null)
            {
                errorMessage = "Module " + moduleId.ToString() + ": Device_ShareOffset not found";
                return false;
            }

            // Only the listed ids get parameters written; any other id keeps its template values
            // and ignores parameter.
            switch (moduleId)
            {
                case 1104545:
                    if (!DoTemeratureControllerParams(parameter, doc))
                    {
                        errorMessage = "Could not set PLC param: " + moduleId.ToString();
                        return false;
                    }
                    break;
                case 1088128:
                    if (!SetVLParams(parameter, doc))
                    {
                        errorMessage = "Could not set VL20E param: " + moduleId.ToString();
                        return false;
                    }
                    break;
                case 2688064:
                case 2688077:
                case 2688556:
                case 2688666:
                case 2702072:
                    if (!SetCPX_EParams(parameter, doc))
                    {
                        errorMessage = "Could not set temerature controller param: " + moduleId.ToString();
                        return false;
                    }
                    break;
            }
            
            //before adding the ShareOffset, check if it ends on boundaries
            int shareBytes = int.Parse(D_shareOffset.Value);
            int byteCount = shareBytes / 8;
            // Pads odd byte counts to an even size. The padding byte is counted before this
            // module's submodules are added, so it shifts their comments too.
            if (byteCount % 2 > 0)
            {
                DeviceShareOffsetPadding += 1; //add one byte padding
                shareBytes += 8; //add padding byte to this modules size
            }

            //Do not add meaningless modules of 0 bytes
            if (shareBytes > 0)
            {
                XDocument docGroup;

                // Input and output templates are optional; a module may have either, both or
                // neither.
                docGroup = GetDevice(fileName + ".input.xml");
                if (docGroup != null)
                {
                    // Each submodule moved into a group counts once toward the totals written by
                    // the last call.
                    DeviceIdentificationInputCount += AddStdDesc(nodeId, docGroup, deviceGroupInputs);
                }
                docGroup = GetDevice(fileName + ".output.xml");
                if (docGroup != null)
                {
                    DeviceIdentificationOutputCount += AddStdDesc(nodeId, docGroup, deviceGroupOutputs);
                }

                // Continuing the example: offset grows by 32 and the position by 3, giving 4 with
                // the pad byte. A following 16-bit module is then shifted by 4 and leaves the
                // position at 6.
                DeviceShareOffset += shareBytes;
                DeviceShareOffsetPadding += byteCount;

                //check current share offset stays within buffer size
                if (DeviceShareOffset > 8192)
                {
                    errorMessage = "Offset exceeded " + 8192.ToString() +"bytes";
                    return false;
                }

            }

            //save out current device
            doc.Save(ArpIoAxlCPath + "/" + consecutiveNumber.ToString() + ".xml");

            //if last device then add Interrupt ds and base ds
            if (consecutiveNumber == deviceCount)
            {
                // Written only on the last call, once every module has added to the counts.
                interrupt1In.Element("Value").SetValue(DeviceIdentificationInputCount.ToString());
                interrupt1Out.Element("Value").SetValue(DeviceIdentificationOutputCount.ToString());

                // A fresh GUID names the base file on each run; con.xml refers to it by that name.
                Guid GuidBase = Guid.NewGuid();
                baseDoc.Save(ArpIoAxlCPath + "/" + GuidBase.ToString() + ".xml");

                //Compose con.xml
                doc = GetDevice("AxlPlcNext.arp.io.axl._con.xml");
                // The base file's entry goes first, ahead of the template's existing children.
                doc.Root.AddFirst(new XElement("file", 
                    new XAttribute("path", "base.xml")
                    ,new XAttribute("uuid", GuidBase.ToString() + ".xml")
                    ,new XAttribute("ReadOnly", "False")
                ));

                // One entry for each module file, 1 through deviceCount.
                for (int count = 1; count <= deviceCount; count++)
                {
                    // Entries name the files 1.xml..deviceCount.xml saved by the calls before.
                    // They assume every one of those calls succeeded.
                    doc.Root.Add(new XElement("file",
                        new XAttribute("path", "devicedescription.xml")
                        ,new XAttribute("uuid", count.ToString() + ".xml")
                        ,new XAttribute("ReadOnly", "False")
                    ));
                }

                doc.Save(ArpIoAxlCPath + "/con.xml");               

            }

            errorMessage = "Saved configuration successfully";
            return true;
        }

        /// <summary>
        /// Expects "baud,databits,parity,stopbits". "19200,8,E,1" writes Baudrate "19200",
        /// Data_bits "08", Parity "00" and Stop_bits "01". It returns false on any value out of
        /// range or any missing setting.
        /// </summary>
        private static bool SetVLParams(string parameter, XDocument doc)
        {
            XElement Element;
            string[] couplerParams = parameter.Split(',');
            if (couplerParams.Length != 4)
            {
                return false;
            }
            // These starting values never survive: TryParse overwrites them, and a failure
            // returns.
            int BaudRate = 9600;
            if (!int.TryParse(couplerParams[0], out BaudRate))
            {
                return false;
            }
            if (!baudrates.Contains(BaudRate))
            {
                return false;
            }
            int DataBits = 8;
            if (!int.TryParse(couplerParams[1], out DataBits))
            {
                return false;
            }
            if (DataBits < 7 || DataBits > 8)
            {
                return false;
            }

            // Only the first character counts, case-insensitively: E gives 0, O gives 1, N gives
            // 2; anything else is rejected.
            int Parity = "EON".IndexOf(couplerParams[2].ToUpper()[0]);
            if (Parity < 0)
            {
                return false;
            }
            int StopBits = 1;
            if (!int.TryParse(couplerParams[3], out StopBits))
            {
                return false;
            }
            if (StopBits < 1 || StopBits > 2)
            {
                return false;
            }

            // Each setting is found by its Description, and its ParameterBytes attribute receives
            // the value.
            Element = FindParameterElement(doc, "PcB_Baudrate");
            if (Element == null)
            {
                return false;
            }
            Element.Element("Value").Value = BaudRate.ToString("0");

            Element = FindParameterElement(doc, "PcB_Data_bits");
            if (Element == null)
            {
                return false;
            }
            Element.Element("Value").Value = DataBits.ToString("00");

            Element = FindParameterElement(doc, "PcB_Parity");
            if (Element == null)
            {
                return false;
            }
            Element.Element("Value").Value = Parity.ToString("00");

            Element = FindParameterElement(doc, "PcB_Stop_bits");
            if (Element == null)
            {
                return false;
            }
            Element.Element("Value").Value = StopBits.ToString("00");

            return true;
        }
        /// <summary>
        /// Overwrites the leading characters of Module_Control's value with parameter, keeping its
        /// length. Value "00000000" with "FF" gives "FF000000". A parameter longer than the value,
        /// or a missing setting, returns false.
        /// </summary>
        private static bool SetCPX_EParams(string parameter, XDocument doc)
        {
            bool retVal = false;
            XElement ctrl;

            ctrl = FindParameterElement(doc, "Module_Control");
            if (ctrl != null)
            {
                XElement tmp = ctrl.Element("Value");
                if (tmp.Value.Length == parameter.Length)
                {
                    retVal = true;
                    tmp.Value = parameter;
                }
                else if (tmp.Value.Length > parameter.Length)
                {
                    retVal = true;
                    tmp.Value = parameter + tmp.Value.Substring(parameter.Length);
                }               
            }
            return retVal;
        }

        /// <summary>
        /// Copies the whole parameter string into the Cache_Toggle setting; it returns false only
        /// when that setting is missing.
        /// </summary>
        private static bool DoTemeratureControllerParams(string parameter, XDocument doc)
        {
            bool retVal = false;
            XElement cachetoggle = FindParameterElement(doc, "Cache_Toggle");
            if (cachetoggle != null)
            {
                cachetoggle.Element("Value").Value = parameter;
                retVal = true;
            }
            return retVal;
        }
        
        /// <summary>
        /// Walks device/interface to the Device_Interface entry, then through its Device_Settings
        /// entries. It returns the ParameterBytes attribute of the first entry whose Description
        /// equals the name, or null if there is none.
        /// </summary>
        private static XElement FindParameterElement(XDocument doc, string parameter)
        {
            XElement root = doc.Root.Element("device")
                .Element("interface")
                .Elements("device")
                .Where(g => g.Attribute("Name").Value == "Device_Interface")
                .FirstOrDefault();
            if(root != null)
            {
                foreach(XElement subRoot in root
                    .Element("interface")
                    .Elements("device")
                    .Where(k => k.Attribute("Name").Value == "Device_Settings"))
                {
                    XElement paramName = subRoot.Element("attributes")
                        .Elements("Attribute")
                        .Where(k => k.Attribute("Name").Value == "Description")
                        .FirstOrDefault();
                    if(paramName != null
                        && paramName.Element("Value").Value == parameter)
                    {
                        return subRoot.Element("attributes")
                            .Elements("Attribute")
                            .Where(k => k.Attribute("Name").Value == "ParameterBytes")
                            .FirstOrDefault();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Moves each top-level device of a group template into the given group element. It sets
        /// each ShareOffset to nodeId, shifts each ShareOffsetComment by the current position, and
        /// returns how many devices were moved.
        /// </summary>
        static int AddStdDesc(int nodeId, XDocument doc, XElement parent)
        {
            // A snapshot array is needed because each element is removed from the document inside
            // the loop.
            XElement[] submodules = doc.Root.Elements("device").ToArray();
            for (int count = 0; count < submodules.Length; count++)
            {
                XElement submodule = submodules[count];
                // Detached first so the group receives this element itself; adding an element that
                // still has a parent would add a copy.
                submodule.Remove();
                XElement dataAttributes = submodule.Element("attributes");

                XElement D_shareOffset = dataAttributes.Elements("Attribute")
                    .Where(i => i.Attribute("Name").Value == "ShareOffset")
                    .FirstOrDefault();
                if (D_shareOffset != null)
                {
                    D_shareOffset.Element("Value").SetValue(nodeId.ToString());
                }

                // At position 0 the template's comment is already correct and is left as it is.
                if (DeviceShareOffsetPadding > 0)
                {                    
                    XElement D_shareOffsetComment = dataAttributes.Elements("Attribute")
                    .Where(i => i.Attribute("Name").Value == "ShareOffsetComment")
                    .FirstOrDefault();
                    if (D_shareOffsetComment != null)
                    {
                        // The comment must read "number.rest". With position 4, "3.5" becomes
                        // "7.0:5"; any other shape is left unchanged.
                        string[] split = D_shareOffsetComment.Element("Value").Value.Split('.');
                        if (split.Length == 2)
                        {
                            int bitCount = DeviceShareOffsetPadding + int.Parse(split[0]);
                            D_shareOffsetComment.Element("Value").SetValue(bitCount.ToString() + ".0:" + split[1]);
                        }
                    }
                }
                //Insert the module attributes once the information is updated
                parent.Add(submodule);
            }
            return submodules.Length;
        }
    }

    public enum ComCommands : byte
    {
        ReadStatus = 0x00
        , SendBytes = 0x10
        , SaveBytes = 0x20
        , ReadBytes = 0x30
        , ReadCount = 0x3E
        , SendToggl = 0x50
        , SaveToggl = 0x60
        , ReadToggl = 0x70
    }

    /// <summary>
    /// Bits can be combined and tested together. READY, BUSY and ERROR have the same values as
    /// RxBufNotEmpty, TxBufNotEmpty and Error, so a test with either name checks the same bit.
    /// </summary>
    [Flags]
    public enum ComStatusbits
    {
        RxBufNotEmpty = 0x01,
        RxBufFull = 0x10,
        TxBufFull = 0x20,
        TxBufNotEmpty = 0x40,
        DSR = 0x80,
        Error = 0x100,

        // The names the serial exchange uses: a received answer waits to be read, the channel is
        // still sending, the exchange failed.
        READY = RxBufNotEmpty,
        BUSY = TxBufNotEmpty,
        ERROR = Error
    }





}
