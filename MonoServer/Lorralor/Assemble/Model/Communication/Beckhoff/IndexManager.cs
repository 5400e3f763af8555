/*
 * Assigns each port of a list of Beckhoff modules an input and an output index and records where
 * each process image starts and how large it is. Each index is an index group plus a byte offset,
 * and for digital ports also a bit position. GenerateIndexes orders the modules so that those
 * using both images come first, then runs Calculate once for inputs and once for outputs.
 * Calculate stores every PortIndex on its port through SetIndex, and GetIndex later reads it back
 * by direction. InputIndexGroup, OutputIndexGroup and IsBusKoppler must be set before
 * GenerateIndexes, because Calculate reads them while it builds the indexes.
 */
namespace Lorralor.Assemble.Model.Communication.Beckhoff
{
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Modules;
    using Lorralor.Assemble.Model.Ports;
    using Lorralor.Core.Logging;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Indexverwaltung für Beckhoff.
    /// </summary>
    public class IndexManager
    {
        /// <summary>
        /// x0000_0000_nnnn_ngg
        /// </summary>
        public uint OutputIndexGroup;

        /// <summary>
        /// x8000_0000_nnnn_ngg
        /// </summary>
        public uint InputIndexGroup;

        /// <summary>
        /// Busklemme ist direkt verbunden
        /// </summary>
        public bool IsBusKoppler;
//------------------------------------------------------------------------------------------------------------------------
        #region IndexStartInput

        private int indexStartInput = 0;

        /// <summary>
        /// Byte at which the input image begins after the last GenerateIndexes run: 0 with a bus
        /// coupler, otherwise 4, and 0 before any run.
        /// </summary>
        public int IndexStartInput
        {
            get
            {
                return this.indexStartInput;
            }
        }
        #endregion IndexStartInput
//------------------------------------------------------------------------------------------------------------------------
        #region IndexSizeInput

        private int indexSizeInput = 0;

        public int IndexSizeInput
        {
            get
            {
                // Byte count of the input image: the end position Calculate left in indexSizeInput
                // minus the start. A run that placed no ports gives 0, for example 4 - 4 without a
                // coupler.
                return this.indexSizeInput - this.indexStartInput;
            }
        }
        #endregion IndexSizeInput
//------------------------------------------------------------------------------------------------------------------------
        #region IndexStartOutput

        private int indexStartOutput = 0;

        /// <summary>
        /// Byte at which the output image begins: 0 with a bus coupler, otherwise 4 + 2 * 1024 =
        /// 2052.
        /// </summary>
        public int IndexStartOutput
        {
            get
            {
                return this.indexStartOutput;
            }
        }
        #endregion IndexStartOutput
//------------------------------------------------------------------------------------------------------------------------
        #region IndexSizeOutput

        private int indexSizeOutput = 0;

        public int IndexSizeOutput
        {
            get
            {
                return this.indexSizeOutput - this.indexStartOutput;
            }
        }
        #endregion IndexSizeOutput
//------------------------------------------------------------------------------------------------------------------------
        #region public methodes

        public PortIndex GetIndex(BasicPortBaseMfc port, bool isInput)
        {
            // Returns the PortIndex that SetIndex last stored for the asked direction, so it
            // reflects the most recent GenerateIndexes run.
            if (isInput == false)
            {
                return (PortIndex)port.OutIndex;
            }
            return (PortIndex)port.InpIndex;
        }
//.............................................................................
        public void GenerateIndexes(List<AnyModulMfc> modules)
        {
            // Any exception is only logged and not rethrown, so a caller cannot tell from this
            // method whether the indexes and sizes were fully computed.
            try
            {
                //bei manchen Klemmen beweget sich der indexOffset während defekte Klemmen erkannt werden
                System.Collections.Generic.List<AnyModulMfc> allInp = new System.Collections.Generic.List<AnyModulMfc>();
                // allInp gathers modules using both images, ainiOut those using only the input
                // image and aOuti those using only the output image; the last two become the input
                // and output orders below.
                System.Collections.Generic.List<AnyModulMfc> ainiOut = new System.Collections.Generic.List<AnyModulMfc>();
                System.Collections.Generic.List<AnyModulMfc> aOuti = new System.Collections.Generic.List<AnyModulMfc>();

                for (int j = 0; j < modules.Count; j++)
                {
                    AnyModulMfc i = modules[j];
                    // Null entries and modules with neither image flag are skipped, so their ports
                    // receive no new index.
                    if (i != null)
                    {
                        if (i.Options.HasFlag(ModulSettings.UseInputProcessImage) && i.Options.HasFlag(ModulSettings.UseOutputProcessImage))
                        {
                            allInp.Add(i);
                        }
                        else if (i.Options.HasFlag(ModulSettings.UseInputProcessImage))
                        {
                            ainiOut.Add(i);
                        }
                        else if (i.Options.HasFlag(ModulSettings.UseOutputProcessImage))
                        {
                            aOuti.Add(i);
                        }
                    }
                }

                // Each group is sorted by ascending module address, which fixes the order in which
                // Calculate lays out bytes.
                allInp.Sort(new Comparison<AnyModulMfc>(this.CompareModulAdress));
                ainiOut.Sort(new Comparison<AnyModulMfc>(this.CompareModulAdress));
                aOuti.Sort(new Comparison<AnyModulMfc>(this.CompareModulAdress));

                // Walking allInp backwards and inserting each module at position 0 puts the whole
                // group ahead of the single-image modules and keeps its ascending order. For
                // example, allInp [3, 7] and ainiOut [5] become [3, 7, 5].
                for (int j = (allInp.Count - 1); j >= 0; j--)
                {
                    AnyModulMfc allInpModul = allInp[j];
                    ainiOut.Insert(0, allInpModul);
                    aOuti.Insert(0, allInpModul);
                }

                this.Calculate(this.IsBusKoppler, ainiOut, true, out this.indexStartInput, out this.indexSizeInput);
                this.Calculate(this.IsBusKoppler, aOuti, false, out this.indexStartOutput, out this.indexSizeOutput);

            }
            catch (Exception ex)
            {
                Log.Error("CalcPortIndexCount failed ", ex);
            }
        }
//.............................................................................
        public int CompareModulAdress(AnyModulMfc x, AnyModulMfc y)
        {
            return x.Address.CompareTo(y.Address);
        }
        #endregion public methodes
//------------------------------------------------------------------------------------------------------------------------
        #region private methodes

        private void Calculate(bool isBusKoppler, List<AnyModulMfc> modules, bool forInput, out int startIndex, out int size)
        {
            int index;
            PortIndex portIndex = null;
            PortIndex portIndexBool = null;
            // size is the running byte position, indexBoolCount the number of bits digital ports
            // have already used in the current byte, and every stored offset is relative to
            // startIndex.
            int indexBoolCount = 0;
            uint indexGroup;
            int multiplicator;

            // With a bus coupler both images start at 0 and each analog channel occupies 2 + 2 = 4
            // bytes. Without one, inputs start at 4, outputs at 2052, and a channel occupies 3
            // bytes.
            if (isBusKoppler)
            {
                startIndex = 0;
                size = 0;
                multiplicator = 2;
            }
            else
            {
                startIndex = 4;
                if (forInput == false)
                {
                    startIndex += 2* 1024;
                }
                size = startIndex;
                multiplicator = 1;
            }
//.......................
            foreach (AnyModulMfc modul in modules)
            {
                if (forInput)
                {
                    indexGroup = this.InputIndexGroup;
                }
                else
                {
                    indexGroup = this.OutputIndexGroup;
                }
                if (modul.Options.HasFlag(ModulSettings.IsAnalog) || modul.Options.HasFlag(ModulSettings.IsRTD) || modul.Options.HasFlag(ModulSettings.IsPhase))
                {
                    //Beispiel: RES002060010				analog			RTD
                    if (indexBoolCount > 0)
                    {
                        // A digital byte left partly filled is closed first, so the analog data
                        // starts on a fresh byte.
                        ++size;
                    }
                    indexBoolCount = 0;
                    foreach (BasicPortBaseMfc port in modul.PortListMfc.Values)
                    {
                        if (port != null)
                        {
                            // Without a coupler at size 4, MAddress 1 gives 4 + 1 + 0 = 5 (offset
                            // 1) and MAddress 2 gives 4 + 2 + 2 = 8 (offset 4). With a coupler at
                            // size 0, the same ports land at 2 and 6.
                            index = size + port.MAddress * multiplicator + ((port.MAddress - 1) * 2);

                            portIndex = new PortIndex { IndexGroup = indexGroup, IndexOffset = index - startIndex };

                            SetIndex(port, forInput, portIndex);
                        }
                    }
                    // The advance uses PinCount, not the number of non-null ports, so a two-pin
                    // module moves size by 6 without a coupler or 8 with one.
                    size = size + (modul.PinCount * (2 + multiplicator));
                }
                else if (modul.Options.HasFlag(ModulSettings.IsImpuls))
                {
                    //Beispiel: RES002040020			impuls counter
                    if (indexBoolCount > 0)
                    {
                        ++size;
                    }
                    indexBoolCount = 0;
                    foreach (BasicPortBaseMfc port in modul.PortListMfc.Values)
                    {
                        if (port != null)
                        {
                            // Module type 1501 uses 4 instead of 2 bytes per channel besides the
                            // multiplicator. For example, with a coupler at size 0, MAddress 2
                            // gives 0 + 4 + 4 = 8.
                            if (modul.ModulType == 1501)
                            {
                                index = size + port.MAddress * multiplicator + ((port.MAddress - 1) * 4);
                            }
                            else
                            {
                                index = size + port.MAddress * multiplicator + ((port.MAddress - 1) * 2);
                            }
                            portIndex = new PortIndex { IndexGroup = indexGroup, IndexOffset = index - startIndex };

                            SetIndex(port, forInput, portIndex);
                        }
                    }
                    if (modul.ModulType == 1501)
                    {
                        size = size + (modul.PinCount * (multiplicator + 4));
                    }
                    else
                    {
                        size = size + (modul.PinCount * (multiplicator + 2));
                    }
                }
                else if (modul.Options.HasFlag(ModulSettings.IsDigital))
                {
                    // A digital module normally starts a new byte when the previous one left bits
                    // in use. The listed module types instead continue in the same byte, so their
                    // bit positions follow on from the earlier ones.
                    if ((indexBoolCount > 0) && 
                        (modul.ModulType != 26422) && (modul.ModulType != 26522) && (modul.ModulType != 2652) && 
                        (modul.ModulType != 2622) && (modul.ModulType != 2602) && (modul.ModulType != 2722) && (modul.ModulType != 2614))
                    {
                        indexBoolCount = 0;
                        ++size;
                    }
                    // All ports of one digital module share a single byte offset and differ only
                    // in PinOffset, which is MAddress plus the bits already used.
                    index = size - startIndex;
                    foreach (BasicPortBaseMfc port in modul.PortListMfc.Values)
                    {
                        if (port != null)
                        {
                            portIndexBool = new PortIndex { IndexGroup = indexGroup, IndexOffset = index, PinOffset = port.MAddress + indexBoolCount };
                            SetIndex(port, forInput, portIndexBool);
                        }
                    }
                    //bei der 1kanal Relaisklemme kommt hinter den NO Kontakt noch der NC Kontakt
                    if (forInput && modul.ModulType == 26522)
                    {
                        indexBoolCount += 2;
                    }
                    indexBoolCount += modul.PinCount;
                    // Full bytes are carried into size and the remainder stays as the bit count.
                    // For example, 4 used bits plus a 6-pin listed module gives 10, so size grows
                    // by 1 and 2 bits remain.
                    while (indexBoolCount > 7)
                    {
                        indexBoolCount -= 8;
                        ++size;
                    }
                }
            }
            // A partly filled byte left after the last module is counted in size.
            if (indexBoolCount > 0)
            {
                ++size;
            }
        }
//.............
        private static void SetIndex(BasicPortBaseMfc port, bool forInput, PortIndex portIndex)
        {
            // Only the given direction is written and the other direction's index is left
            // untouched; every assignment is logged at debug level.
            if (forInput)
            {
                port.InpIndex = portIndex;
            }
            else
            {
                port.OutIndex = portIndex;
            }
            LogMfc.Debug("Port:" + (forInput ? ("Input") : ("Output")) + " List Key:" + port.Name + " MAddress:" + port.MAddress.ToString() + " GroupIndex:" + portIndex.IndexGroup.ToString() + " Offset:" + portIndex.IndexOffset.ToString() + " Pin:" + portIndex.PinOffset.ToString());
        }
        #endregion private methodes
    }
}
