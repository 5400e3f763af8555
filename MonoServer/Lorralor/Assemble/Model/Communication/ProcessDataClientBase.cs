/*
 * Serves as the shared base for process-data communication endpoints. It builds offline message
 * and visualization packs from the schema's function-block tree and hands them to DataClient, and
 * it answers requests from the peer. GetResponseTypeAndValue passes each incoming buffer to the
 * base decoder, and the ProcessResponse methods then read ResponseValue and reply through
 * SendData. SendData and SendDisconnect do nothing in this class, so replies only go out if a
 * subclass overrides them. Schema, DataClient and the single _serializer instance are shared by
 * every send and receive path.
 */
using System.IO;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Communication
{
    public class ProcessDataClientBase : CommBaseResponse
    {
        #region Members

        /// <summary>
        /// Prefixes every trace line written by this class; it is "No Id" until set.
        /// </summary>
        public string MyId
        {
            get { return _myId; }
            set { _myId = value; }
        }
        /// <summary>
        /// Receives the offline packs in SendMessageData and SendOfflineVisualizationData and is
        /// passed on as is, so it must be set before either is called.
        /// </summary>
        protected IProcessDataClient DataClient;

        /// <summary>
        /// Supplies the function-block tree and packs for the offline sends and the NetRcvPorts
        /// written by ProcessResponseNetSnd; only that method checks it for null.
        /// </summary>
        public Model.Connect.SchemaMfc Schema;

        public bool AppDataOnly
        {
            get { return _appDataOnly; }
            set { _appDataOnly = value; }
        }

        private bool _appDataOnly = false;

        public bool IsFirstVisualizationRequest;
        #endregion

        #region protected function for send..

        private string _myId = "No Id";
        /// <summary>
        /// One serializer instance handles every pack send and every request decode and reply in
        /// this class.
        /// </summary>
        protected Model.Serializer.SerializeMfc _serializer = new Model.Serializer.SerializeMfc(true);

        public ProcessDataClientBase()
        {
        }

        /// <summary>
        /// Send offline messages
        /// </summary>
        protected void SendMessageData(MessagePack.BeforeCommitFunctionDelegate mpMCF)
        {
            // Collects into the schema-level offline pack first and sends it only after the whole
            // tree has been appended.
            MessagePack mpk = Schema.Packs.OfflineMessagePack;

            SendMessageData(mpk, Schema.FunctionBlock);

            mpk.SendToDataClient(_serializer, DataClient, string.Empty, mpMCF);             
        }


        /// <summary>
        /// Appends fb's own offline message pack, then recurses into each child in list order, so
        /// the tree is flattened depth-first: a root with children A (which has child A1) and B
        /// appends root, A, A1, B.
        /// </summary>
        private void SendMessageData(BasePack mpk, Model.Connect.FunctionBlockMfc fb)
        {
            mpk.Append(fb.Packs.OfflineMessagePack);

            ThreadManager.Wait4Single();
            int cnt= fb.FunctionBlockList.Count;
            for (int i = 0; i < cnt; i++)
            {
                var fb2 = fb.FunctionBlockList.Values[i];
                SendMessageData(mpk, fb2);
                ThreadManager.Wait4Single();
            }
        }

        /// <summary>
        /// Send Visualization data offline
        /// </summary>
        protected void SendOfflineVisualizationData(DataPack.BeforeCommitFunctionDelegate bcf, bool appOnly)
        {
            DataPack dp= Schema.Packs.OfflineVisualizationPack;

            SendOfflineVisualizationData(dp, Schema.FunctionBlock, appOnly);

            dp.SendToDataClient(MessageType.OfflineVisualizationRequest, _serializer, DataClient, string.Empty, bcf);
            
        }

        private void SendOfflineVisualizationData(BasePack dpk, Model.Connect.FunctionBlockMfc fb, bool appOnly)
        {
            // Each block refreshes its offline visualization with appOnly before its pack is
            // appended, so a child is refreshed only when the recursion reaches it.
            fb.GetVisualOffline(appOnly);

            dpk.Append(fb.Packs.OfflineVisualizationPack);

            ThreadManager.Wait4Single();
            
            for (int i = 0, cnt= fb.FunctionBlockList.Count; i < cnt; i++)
            {
                var fb2 = fb.FunctionBlockList.Values[i];
                SendOfflineVisualizationData(dpk, fb2, appOnly);
                ThreadManager.Wait4Single();
            }
        }

        /// <summary>
        /// The base version sends nothing and returns false. The response handlers and result
        /// senders below all reply through here, so a subclass must override it for those replies
        /// to reach the peer.
        /// </summary>
        public virtual bool SendData(MessageType type, byte[] dataBytes)
        {
            return false;
        }

        public virtual void SendDisconnect()
        {
        }

        /// <summary>
        /// Must run before any ProcessResponse method, because they read ResponseValue as the base
        /// decoder leaves it.
        /// </summary>
        public void GetResponseTypeAndValue(byte[] buffer)
        {
            ThreadManager.Wait4Single();
            
            base.DecodeResponse(buffer);

            if (base.Trace)
                MsgMfc.SendTraceMessage(Schema, _myId + ": GetReceivedType=" + ResponseType.ToString() +
                                    ",ResponseValue.Length=" + ResponseValue.Length.ToString() + ".");
        }


        /// <summary>
        /// The caller here is the server part
        /// ant to receive datachange
        /// </summary>
        protected void ProcessResponseNetSnd()
        {
            NetSndItem psNet = new NetSndItem();
            // Deserializes the NetSndItem that carries the target receive port and the value.
            using(var mss = new MemoryStream(ResponseValue))
                psNet.DeSerialize(_serializer, mss);

            // When no schema is present or it is not running, the value is discarded. Only
            // IdleResponse is sent back, so the peer still gets its reply.
            if (Schema == null || !Schema.IsRunning)
            {
                if (this.Trace || psNet.Trace)
                    MsgMfc.SendTraceMessage(Schema, _myId + ", return Idle.");

                SendData(MessageType.IdleResponse, new byte[0]);
                return;
            }
            if (this.Trace)
                MsgMfc.SendTraceMessage(Schema, _myId + ", ProcessResponseNetSnd ");


            bool needWaitIdle = false;

            //① Save psNet.Value to NetRcvPort
            var rp_psNet = psNet.NetRcvPort;
            // The lookup by name can change the port's Hint and set needWaitIdle through its ref
            // arguments, and needWaitIdle decides the reply below.
            var ns = Schema.NetRcvPorts.FindNameHinted(rp_psNet.Name, ref rp_psNet.Hint, ref needWaitIdle);
            bool isTrace = false;
            // The value is stored only when the port is found and its FreigabeEuI flag is set.
            // Otherwise it is dropped, but a reply is still sent.
            if (ns != null && ns.FreigabeEuI)
            {
                ns.Current.Value = psNet.Value;
                isTrace=ns.Trace;
            }

            if ((this.Trace || psNet.Trace) | isTrace)
                MsgMfc.SendTraceMessage(Schema, _myId + ",=>"
                                    + "" + psNet.Value.ToString() + " set to XrmSet :" + rp_psNet.Name + " Hint:" + rp_psNet.Hint.ToString());


            //② In Server return Idle with new ValueStrucutre ,in Client just return Idle 
            if (needWaitIdle) //now in Server
            {
                if (this.Trace || psNet.Trace || isTrace)
                    MsgMfc.SendTraceMessage(Schema, _myId + ", NetRcv Read Change, Send NetSnd back.");

                using (var ss = new MemoryStream())
                {
                    // The received item is serialized again with the same serializer and returned
                    // as a NetSnd message in place of an idle reply.
                    psNet.Serialize(_serializer, ss);
                    SendData(MessageType.NetSnd, ss.ToArray());
                }
            }
            else
            {
                if (this.Trace || psNet.Trace || isTrace)
                    MsgMfc.SendTraceMessage(Schema, _myId + ", return Idle.");
                SendData(MessageType.IdleResponse, new byte[0]);
            }
        }

        /// <summary>
        /// This is response part
        /// </summary>
        protected bool ProcessResponseComVersionRequest()
        {
            if (this.Trace)
                MsgMfc.SendTraceMessage(Schema, _myId + ", StartResponseByComVersionRequest.");

            //receipt message;
            using (var ms = new MemoryStream(this.ResponseValue))
            {
                // The request carries the peer's version as a count-encoded value.
                uint vision = _serializer.DeSerializeCount(ms);
                if (!SetUseVersion(vision))
                {
                    MsgMfc.SendMessage(Schema, SystemMessageId.CommBasePingClientCunterException, vision.ToString());
                    // A rejected version is reported to the message system and answered with an
                    // empty ComVersionResponse, and the method returns false.
                    SendData(MessageType.ComVersionResponse, new byte[0]);
                    return false;
                }

                // Rewinds the stream and writes the agreed UseVersion over the request bytes.
                // ToArray returns the stream's full length, so the reply is the request buffer
                // with its start overwritten.
                ms.Position = 0;
                _serializer.SerializeCount(ms, base.UseVersion);
                if (this.Trace)
                    MsgMfc.SendTraceMessage(Schema, _myId + ", Send Response useVersion=" + base.UseVersion.ToString());

                SendData(MessageType.ComVersionResponse, ms.ToArray());
                return true;
            }
        }

        protected virtual void SendConfigResult(bool success)
        {
            // The result is sent as a single byte, 1 for success and 0 for failure; SendLoadAnswer
            // uses the same encoding with LdnResponse.
            if (success)
                SendData(MessageType.ConfigResponse, new byte[1] { 0x1 });
            else
                SendData(MessageType.ConfigResponse, new byte[1] { 0x0 });
        }

        public virtual void SendLoadAnswer(bool success)
        {
            if (success)
                SendData(MessageType.LdnResponse, new byte[1] { 0x1 });
            else
                SendData(MessageType.LdnResponse, new byte[1] { 0x0 });
        }
        #endregion
    }
}
