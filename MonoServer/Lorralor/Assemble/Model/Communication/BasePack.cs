using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
 
{
    /// <summary>
    /// Class to store the huge amount of sql paramters between
    /// Library and ControlSystem.
    /// This class uses Microsoft technology MFC.
    /// It works with Serialize / DeSerialize and does NOT use
    /// because those technology depends on the Microsoft.NET-Framework
    /// and we don't want to force the FBibraries to be PSG-certificated.
    /// </summary>
    [Serializable]
    public abstract class BasePack : ISerializeMfc  
    {

        #region protected member variables
    
        /// <summary>
        /// The current amount of the stored packages.
        /// </summary>
        protected int        _iCount;

        /// <summary>
        /// Stores the last time this instance completed serialization.
        /// </summary>
        DateTime    _lastSerializedUtc;

        /// <summary>
        /// Position of the head most item in the array.
        /// </summary>
        protected int _iPeek;

        /// <summary>
        /// Position behind the last item in the array.
        /// </summary>
        protected int _iTail;

        /// <summary>
        /// For every new generated package the class needs a FbGuid.
        /// <remarks>
        /// With new PackageVersion >= 7 we introduced the asterisk to allow several parameters for one FbParamPack.
        /// Eg: FB100870. *. FB200870  has 2 Fbs.
        /// </remarks>
        /// </summary>
        private string[]    _fbGuids;

        /// <summary>
        /// The ControlSystemGuid, for the sender.
        /// </summary>
        private string _controlSystemId;

        private long       _startTicks;

        /// <summary>
        /// The MFC array to store the packages in an expanding array.
        /// Be careful with this array.
        /// We don't use the List<T> class because we don't want to
        /// create a compatibility-risk for ourself with this main library
        /// that will be called from many projects.
        /// Whenever you make a call to ItemArray, also make a call before
        /// to SortLastEntry()
        /// </summary>
        protected BaseItem[] ItemArray;

        #endregion

        #region constructor

        /// <summary>
        /// This constructor should not be used.
        /// <remarks>
        /// We don't have any FbGuid therefore
        /// We need the FbGuid and the FbMacroGuid otherwise
        /// we cannot identify the Control-Systems uniquely.
        /// </remarks>
        /// </summary>
        public BasePack()
        {
            this._fbGuids           = new string[0];
            _startTicks = DateTime.Now.Ticks/TimeSpan.TicksPerSecond*TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// Default constructor. We need the FbGuid and the FbMacroGuid otherwise
        /// we cannot identify the Control-Systems uniquely.
        /// </summary>
        /// <param name="pFbGuid">The Guid of the FB</param>
        /// <param name="controlSystemId">The Guid of the Control-System</param>
        public BasePack(string pFbGuid, string controlSystemId)
        {
            this._fbGuids           = new string[]{pFbGuid};
            _controlSystemId        = controlSystemId;
            _startTicks = DateTime.Now.Ticks/TimeSpan.TicksPerSecond*TimeSpan.TicksPerSecond;
        }

        #endregion

        /// <summary>
        /// The last time this instance completed serialization formula UTC.
        /// Packages that points to an unknown Control-System that wasn't Ping'ed in a while
        /// need to detect if they are leaked.
        /// </summary>
        public DateTime LastSerializedUtc
        {
            get
            {
                return _lastSerializedUtc;
            }
        }

        /// <summary>
        /// Setter for the last time this instance completed serialization formula UTC.
        /// </summary>
        /// <param name="value"></param>
        private void SetLastSerialized(DateTime value)
        {
            _lastSerializedUtc = value;
        }

        #region public properties
        
        /// <summary>
        /// Number of FbGuids that are stored in the package
        /// </summary>
        public string[] FBGuids
        {
            get
            {
                return _fbGuids;
            }
            set
            {
                if (_iCount != 0)
                {
                    Clear();
                }

                this._fbGuids = value;
            }
        }

        /// <summary>
        /// The Control-SystemGuid, for the sender.
        /// </summary>
        public string ControlSystemGuid
        {
            get
            {
                return _controlSystemId;
            }
            set
            {
                _controlSystemId = value;
            }
        }

        /// <summary>
        /// Ticks that are used as base for for detailed configuration parameters per second.
        /// </summary>
        public long StartTicks
        {
            get { 
                return _startTicks; 
            }
            protected set { 
                _startTicks = value; 
            }
        }

      

        #endregion

        #region public manipulation functions

        /// <summary>
        /// Peek the head most item from the internal pipeline.
        /// @Conversion aufgehöht
        /// </summary>
        /// <returns><c>ResultItem</c>, <c>ConfigurationParameterItem</c>, <c>ConfigurationValueItem</c>, <c>EventItem</c> or <c>null</c>In case no items are available.</returns>
        public BaseItem Peek()
        {
           

            if (_iCount > 0)
            {
               
                return ItemArray[_iPeek];
            }

            

            return null;
        }

        /// <summary>
        /// Method to peek into the next n-elements
        /// @Conversion getestet
        /// </summary>
        /// <param name="iPosition">n-position</param>
        /// <returns>null in case the selected item is unavailable, otherwise ResultItem, ConfigurationParameterItem or ConfigurationValueItem</returns>
        public BaseItem Peek(int iPosition)
        {

            if (iPosition < _iCount)
            {
                return ItemArray[_iPeek + iPosition];
            }

            return null;
        }

    /// <summary>
    /// Dequeue of a BaseStorage object that inherits from that class.
    /// </summary>
    /// <param name="bResize">In case we're running in server-mode we don't want to call Resize on every dequeue for performance reason</param>
    /// @Conversion aufgehöht. GetValue needs to be overwritten due to double
        /// <returns></returns>
    protected BaseItem DequeueIntern(bool bResize)
        {
            if (_iCount > 0)
            {
                BaseItem result = ItemArray[_iPeek];

                //clear the reference
                ItemArray[_iPeek] = null;

                this._iPeek++;
                this._iCount--;
                if (bResize)
                {
                    Resize();
                }

                return result;
            }
            else
            {
                this._iPeek = 0;
                this._iTail = 0;
                return null;
            }
        }

        /// <summary>
        /// Append a new package to this instance and clears basePackEntries.
        /// @Conversion getestet
        /// </summary>
        /// <param name="basePack">The 'basePack' message package to add to this package</param>
        public void Append(BasePack basePack)
        {
            MonitorExt.Enter(this);
            MonitorExt.Enter(basePack);
            try
            {
                //just make it large enough to not reallocate exactly the needed amount sometimes.
                this.Resize(basePack.Count);

                while (basePack.Count > 0)
                {
                    //we don't need to resize every time. 
                    //the Resize function will be called later by both of the instances.
                    BaseItem item = basePack.DequeueIntern(false);

                    SetInternalItemValues(item, item.GetTimeTicks(basePack.StartTicks));

                    //append to this instance
                    ItemArray[_iTail] = item;

                    this._iCount++;
                    this._iTail++;
                }

                //the object will be totally dropped. 
                //no entries are here anymore. we only return this 
                //to the ServerSite who will call the Resize after the synchronized call.
                basePack.Clear();
            }
            finally
            {
                Monitor.Exit(basePack);
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Resize the array in case the array is the half of its entries.
        /// This function tries to clear but not totally delete the reference
        /// there, in order to avoid large sudden memory consumption.
        /// </summary>
        protected virtual void Resize()
        {
            Resize(0);
        }

        long _nextShrinkTicks;

        long _nextCollectTicks;

        int _gcSkipped;

        public bool AllowShrink = true;

        protected int _iFreeSizeLimit = MinFreeSizeLimit;

        public const int MinFreeSizeLimit = 200;

        protected abstract BaseItem[] CreateItemArray(int iSize);
        

    /// <summary>
    /// Resize the array in case the array is the half of its entries.
    /// This function tries to clear but not totally delete the reference
    /// there, in order to avoid large sudden memory consumption.
    /// </summary>
    /// <param name="iSpaceRequired">The required space to avoid reallocation every quite second after this package initialization.</param>
    /// @Copy durch die BaseRunnerClass angepasst
    protected void Resize(int iSpaceRequired)
    {
            int counter;
            int? newSize = null;

            if (_iTail + iSpaceRequired >= ItemArray.Length)
            {
                if (_iPeek > iSpaceRequired + _iFreeSizeLimit / 2)
                {
                    //we've got free space at the beginning. therefore we copy all packages back to the beginning.

                    int oldCounter = 0;

                    for (counter = _iPeek; counter < _iTail; counter++)
                    {
                        ItemArray[oldCounter] = ItemArray[counter];
                        ItemArray[counter] = null;
                        ++oldCounter;
                    }

                    _iPeek = 0;
                    _iTail = _iCount;
                }
                else
                {
                    newSize = Count + iSpaceRequired + _iFreeSizeLimit;
                }
            }
            else
            {
                if ( AllowShrink && (ItemArray.Length - _iCount - iSpaceRequired) - _iFreeSizeLimit > _iFreeSizeLimit)
                {

                    DateTime nowUtc = DateTime.UtcNow;
                    
                    if ( nowUtc.Ticks > _nextShrinkTicks)
                    {
                        //resize arrays
                        newSize = Count + iSpaceRequired + _iFreeSizeLimit;
                    }
                }
            }
            if (newSize.HasValue)
            {
                _nextShrinkTicks = DateTime.UtcNow.AddMinutes(1).Ticks;

                BaseItem[] mainPackEntries = CreateItemArray(newSize.Value);

                //this might somethimes take a while if the copy-job is to big.
                int founder = 0;

                for (counter = _iPeek; counter < _iTail; counter++)
                {
                    mainPackEntries[founder] = ItemArray[counter];

                    ItemArray[counter] = null;

                    ++founder;
                }

                if (ItemArray.Length > 21250)
                {

                    DateTime nowUtc = DateTime.UtcNow;

                    if (nowUtc.Ticks > _nextCollectTicks || _gcSkipped > 10)
                    {
                        _nextCollectTicks = DateTime.UtcNow.AddMinutes(1).Ticks;
                        _gcSkipped = 0;
                        ItemArray = null;
                        //null the reference.

                        //in order to avoid complete reallocatino we compact it in this time.
                        System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;

                        //in case the cache was large we want to make sure that the process is not growing to large for virtual memory.
                        System.GC.Collect(System.GC.MaxGeneration, GCCollectionMode.Forced);

                        System.GC.WaitForPendingFinalizers();
                    }
                    else
                    {
                        ++_gcSkipped;
                    }
                }

                ItemArray = mainPackEntries;

                _iPeek = 0;
                _iTail = this._iCount;


                if (ItemArray.Length > 1000)
                {
                    _iFreeSizeLimit = ItemArray.Length / 5;
                }
                else
                {
                    _iFreeSizeLimit = MinFreeSizeLimit;
                }
            }
    }

        /// <summary>
        /// Sets the item values relative to the start time, which is truncated to full seconds.
        /// This is necessary to decrease adressspace and BasePack-gcSize.
        /// </summary>
        /// <param name="value">The BaseItem.</param>
        /// <param name="timeTicks">The timeTicks with one tick of 100 nanoseconds.</param>
        protected void SetInternalItemValues(BaseItem value, long timeTicks)
        {
            if (_iCount < 1)
            {
                if (timeTicks < DateTime.Now.Ticks)
                {
                    _startTicks = timeTicks / 10000000 * 10000000;
                }
                else
                {
                    _startTicks = DateTime.Now.Ticks / 10000000 * 10000000;
                }

            }

            value.SetValues(ref _fbGuids, _startTicks, timeTicks);
        }


        /// <summary>
        /// Passes the FbGuids of this package to the item.
        /// </summary>
        /// <param name="value">The BaseItem.</param>
        protected void GetInternalItemValues(BaseItem value)
        {
            value.SetValues(ref _fbGuids);
        }

        /// <summary>
        /// Clear the underlaying model
        /// </summary>
        public void Clear()
        {
            this._iCount = 0;
            this._iPeek = 0;
            this._iTail = 0;
            this._fbGuids = new string[0];
            this._iFreeSizeLimit = MinFreeSizeLimit;
        }

        /// <summary>
        /// We need to ensure that the accumulative array has got entries sorted
        /// by the configured updateRates.
        /// To do that we check the last entry and the second last entry and 
        /// sort it out a little bit if we have by accident insert a position that is wrong.
        /// </summary>
        protected virtual void SortLastEntry()
        {
            if (ItemArray == null || ItemArray.Length < 2)
            {
                return;
            }

            int lastPosition    = _iTail - 1;
            int prevPosition    = lastPosition - 1;

            while ((lastPosition > _iPeek) && (ItemArray[lastPosition].GetUpdateTime() < ItemArray[prevPosition].GetUpdateTime()))
            {
                BaseItem temp = ItemArray[prevPosition];

                ItemArray[prevPosition] = ItemArray[lastPosition];

                ItemArray[lastPosition]         = temp;

                --lastPosition;
                --prevPosition;
            }
        }

        #endregion

        #region getter/setter

        /// <summary>
        /// Counts the current amount of messages stored in this instance.
        /// </summary>
        public int Count
        {
            get
            {
                return this._iCount;
            }
        }

        #endregion

        #region ISerializeMfc Members

        /// <summary>
        /// Represents the current version of the serialization
        /// </summary>
        private byte _versionNumber = 1;

        /// <summary>
        /// the first (common) part of  the header
        /// </summary>
        /// <param name="serializer">The serializer. Depends what format we are using. Mfc or Java</param>
        /// <param name="stream">The stream to serialize to.</param>
        /// @Conversion aufgehöht
        public void SerializeHeader(SerializeMfc serializer, Stream stream)
        {
            byte[] value;
            int     iCounter, iMax;

            int iHeader = 16 + 8 + 2 + _fbGuids.Length * 16;

            stream.SetLength(iHeader);
            stream.Position = 0;

            value = new byte[16];
            ConvertMfc.HexString2Bytes(_controlSystemId, value, 0);
            stream.Write(value, 0, value.Length);
            stream.Write(serializer.SerializeLong(new DateTime(_startTicks).ToUniversalTime().Ticks));

            stream.Write(serializer.SerializeUshort(
                (ushort)_fbGuids.Length));

            iMax = _fbGuids.Length;
            for (iCounter = 0; iCounter < iMax; iCounter++)
            {
                value = ConvertMfc.HexString2Bytes(_fbGuids[iCounter]);
                stream.Write(value, 0, value.Length);
            }
        }

        /// <summary>
        /// DeSerialization header part one.
        /// </summary>
        /// <param name="serializer">The serializer. Depends what format we are using. Mfc or Java</param>
        /// <param name="stream">The stream to serialize to.</param>
        /// <param name="iTotalLength">The totalLength</param>  
        /// @Conversion aufgehöht
        public ResultInfo DeSerializeHeader1(SerializeMfc serializer, Stream stream, Int32 iTotalLength)
        {
            DateTime utcTimestamp;
            long csTimestamp;
            byte[] value;
            string csGuid;
            ushort fbGuidLength;

            ResultInfo resultInfo;
            

            int itemEntries = (iTotalLength - 16 - 8 - 2) / 16;

            stream.Position = 0;
            value = new byte[16];
            stream.Read(value, 0, 16);

            csGuid = ConvertMfc.Bytes2HexString(value);

            if (csGuid != _controlSystemId)
            {
                return new ResultInfo(SystemMessageId.LoadConfigPackError, new string[] { csGuid, _controlSystemId });
            }

            utcTimestamp = new DateTime(serializer.DeSerializeLong(stream));

            csTimestamp = utcTimestamp.ToLocalTime().Ticks;
            

            fbGuidLength = serializer.DeSerializeUshort(stream);

            if (fbGuidLength != itemEntries)
            {
                return new ResultInfo(SystemMessageId.LoadConfigPackError, new string[] { fbGuidLength.ToString(), itemEntries.ToString() });
            }

            resultInfo = ResultInfo.OK;

            //check if the timezone or daylightsaving changed.
            //compare both sender and receiver are on local time zone
            if (DateTime.Now.Ticks < csTimestamp)
            {
                resultInfo = new ResultInfo(SystemMessageId.ConfigPackClockMismatch, new string[] { new DateTime(csTimestamp).ToString(), DateTime.Now.ToString() });
            }

            //convert to local time
            _startTicks = csTimestamp;

            _fbGuids = new string[fbGuidLength];

            return resultInfo;
        }

        /// <summary>
        /// Finish reading the header part two.
        /// </summary>
        /// <param name="serializer">The serializer. Depends what format we are using. Mfc or Java</param>
        /// <param name="stream">The stream to serialize to.</param>
        public ResultInfo DeSerializeHeader2(SerializeMfc serializer, Stream stream)
        {
            byte[] value = new byte[16];

            int counter = _fbGuids.Length;

            for (ushort founder = 0; founder < counter; founder++)
            {
                stream.Read(value, 0, 16);

                _fbGuids[founder] = ConvertMfc.Bytes2HexString(value);
            }

            return ResultInfo.OK;
        }

        /// <summary>
        /// Resets the serialized flag of all stored items.
        /// </summary>
        public void SerializeRollback()
        {
            for (int counter = _iPeek; counter < _iTail; counter++)
            {
                ItemArray[counter].WasSerialized = false;
            }
        }

        /// <summary>
        /// Serializes the header and the items and marks the items as serialized: SerializeCommit
        /// then removes them, SerializeRollback keeps them for the next transfer.
        /// </summary>
        public byte[] SerializeBegin(SerializeMfc serializer)
        {
            MonitorExt.Enter(this);
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    Serialize(serializer, stream);
                    for (int counter = _iPeek; counter < _iTail; counter++)
                    {
                        ((ISerializeMfc)ItemArray[counter]).Serialize(serializer, stream);
                        ItemArray[counter].WasSerialized = true;
                    }
                    return stream.ToArray();
                }
            }
            finally
            {
                MonitorExt.Exit(this);
            }
        }

        /// <summary>
        /// Sends the pack as one frame of the given type; the items are removed when the peer
        /// answered Ok (the online server: HardwareConfigurationFileResponse), else kept.
        /// </summary>
        protected bool Transfer(MessageType type, SerializeMfc serializer, IProcessDataClient client, string remoteAddress, Action beforeCommit)
        {
            if (Count == 0)
            {
                return true;
            }
            client.ProcessType(type, SerializeBegin(serializer), remoteAddress);
            if (client.ResponseType != MessageType.Ok && client.ResponseType != MessageType.HardwareConfigurationFileResponse)
            {
                SerializeRollback();
                return false;
            }
            if (beforeCommit != null)
            {
                beforeCommit();
            }
            MonitorExt.Enter(this);
            try
            {
                SerializeCommit();
            }
            finally
            {
                MonitorExt.Exit(this);
            }
            return true;
        }

        /// <summary>
        /// Removes the serialized items, stores the serialization time and moves the remaining items to the beginning of the array.
        /// </summary>
        public void SerializeCommit()
        {
            while (_iCount > 0 && ItemArray[_iPeek].WasSerialized)
            {
                DequeueIntern(false);
            }
            SetLastSerialized(DateTime.UtcNow);

            if (_iCount < 1)
            {
                _iPeek = 0;
                _iTail = 0;
            }

            //no readable elements left.
            if (_iPeek == 0)
            {
                return;
            }

            //right shift: start from the beginning at 0 upwards.
            for (int counter = 0; counter < _iCount; counter++)
            {
                ItemArray[counter] = ItemArray[_iPeek + counter];
                ItemArray[_iPeek + counter] = null;
            }

            _iPeek = 0;
            _iTail = _iCount;
        }

        /// <summary>
        /// Besser implementieren das mit der Dialoganzeige.
        /// @Conversion getestet
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "Control-SystemGuid " + ControlSystemGuid;
        }

        /// <summary>
        /// Schreiben von globaler Konfiguration.
        /// </summary>
        /// <param name="serializer">The serializer. Depends what format we are using. Mfc or Java</param>
        /// <param name="stream">The stream to serialize to.</param>
        /// @Conversion aufgehöht
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            int counter;
            int       iMax;

            stream.Write(serializer.SerializeByte(_versionNumber));
            stream.Write(serializer.SerializeCount((uint)_iCount));

            stream.Write(serializer.SerializeString(_controlSystemId));

            if (serializer.SERVERMODE)
            {
                stream.Write(serializer.SerializeDateTime(new DateTime(_startTicks)));
            }
            else
            {
                // when running on the client we send universal time.
                stream.Write(serializer.SerializeDateTime(new DateTime(_startTicks).ToUniversalTime()));
            }

            stream.Write(serializer.SerializeCount((ushort)_fbGuids.Length));

            iMax = _fbGuids.Length;
            for (counter = 0; counter < iMax; counter++)
            {
                stream.Write(serializer.SerializeString(_fbGuids[counter]));
            }

        }

        /// <summary>
        /// Lesen von globaler Konfiguration
        /// </summary>
        /// <param name="serializer">The serializer. Depends what format we are using. Mfc or Java</param>
        /// <param name="stream">The stream to serialize to.</param>
        /// @Conversion aufgehöht
        /// @Conversion getestet
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte    bHead;
            int     counter;
            ushort  founder;


            bHead = (byte) stream.ReadByte();

            if (bHead == _versionNumber)
            {
                _iCount         = (int)serializer.DeSerializeCount(stream);
                _controlSystemId= serializer.DeSerializeString(stream);

                if (serializer.SERVERMODE)
                {
                    _startTicks = ((DateTime)serializer.DeSerialize(stream, typeof(DateTime))).Ticks;
                }
                else
                {
                    // when running on the client we want to have local time.
                    _startTicks = ((DateTime)serializer.DeSerialize(stream, typeof(DateTime))).ToLocalTime().Ticks;
                }

                founder     = (ushort)serializer.DeSerializeCount(stream);
                _fbGuids    = new string[founder];

                int iMax = _fbGuids.Length;
                for (counter = 0; counter < iMax; counter++)
                {
                    _fbGuids[counter] = serializer.DeSerializeString(stream);
                }

                _iPeek      = 0;
                _iTail      = this._iCount;
            }
            else
            {
                throw new NotSupportedException("DeSerializeGeneral Versionsnummer unbekannt:" + bHead.ToString());
            }
        }

        #endregion

    }
}
