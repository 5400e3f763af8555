/*
 * Wraps a TwinCAT ADS client connection to one device and registers a route for it with one
 * in-process AMS TCP/IP router shared by all managers. BeckhoffAdsRouter.Connect builds a manager
 * and calls its Connect. On first use, Connect parses the AMS Net ID, has the router add a route
 * and start, and then, under the instance lock, replaces any existing AdsClient with a freshly
 * connected one. Read and Write pass raw byte buffers by index group and offset under that same
 * lock. Disconnect and Dispose tear the client down.
 */
using System;
using System.Collections.Generic;

using TwinCAT.Ads;
using TwinCAT.Ads.TcpRouter;

namespace Lorralor.Assemble.Model.BECKHOFF
{
    public class BeckhoffAdsManager:IDisposable
    {
        /// <summary>
        /// Serializes connect, disconnect, read and write on this instance so the client is never
        /// swapped mid-call.
        /// </summary>
        object locker = new object();

        AdsClient adsClient;
        AmsNetId amsNetIdClient;

        String neighborAmsNetId = string.Empty;
        private int port = 300;//默认端口位300
        private bool isConnect;

        public BeckhoffAdsManager()
        { }

        public bool IsConnected { get { return isConnect; } }

        /// <summary>
        /// 获取端前AMSNET ID
        /// </summary>
        public string ClientAmsNetID
        {
            get
            {
                if (amsNetIdClient != null)
                {
                    return amsNetIdClient.ToString();
                }
                return string.Empty;
            }
        }
        string name;
        /// <summary>
        /// 连接Ads通信
        /// </summary>
        /// <param name="name">设备连接名称</param>
        /// <param name="amsNetId">设备Ams Net ID</param>
        /// <param name="port">端口号</param>
        public void Connect(string name, string amsNetId, int port)
        {
            this.name = name;
            // Route registration and the port are set only on the first call; later calls reuse
            // the first Net ID and port, while name is still overwritten.
            if (amsNetIdClient == null)
            {
                this.port = port;

                amsNetIdClient = new AmsNetId(amsNetId);
                neighborAmsNetId = amsNetId.Substring(0, amsNetId.Length - 4);

                BeckhoffAdsRouter.AddRoute(new Route(name, amsNetIdClient, neighborAmsNetId), this);
            }
            lock (locker)
            {
            // Closes any previous client first, so a repeated Connect does not leave the old
            // connection open.
            Disconnect0();
            adsClient = new AdsClient();
            adsClient.Connect(amsNetIdClient, this.port);
            isConnect = true;
            }
             
        }

        /// <summary>
        /// 关闭通信并断开连接
        /// </summary>
        public void Disconnect()
        {
            lock (locker)
            {
                Disconnect0();
                isConnect = false;
            }
        }

        /// <summary>
        /// Callers hold locker; it also works when adsClient is already null.
        /// </summary>
        private void Disconnect0()
        {
            if (adsClient != null)
            {
                if (adsClient.IsConnected)
                {
                    adsClient.Disconnect();
                }
                if (!adsClient.IsDisposed)
                {
                    adsClient.Dispose();
                }
            }
            adsClient = null;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
        /// <summary>
        /// Needs a prior Connect, because Disconnect leaves adsClient null.
        /// </summary>
        public void Read(uint indexgroup, uint indexoffset, Byte[] buffer)
        {
            lock (locker)
            {
                adsClient.Read(indexgroup, indexoffset, buffer.AsMemory());
            }
        }
        public void Write(uint indexgroup, uint indexoffset, Byte[] buffer)
        {
            lock (locker)
            {
                ReadOnlyMemory<byte> memory = buffer.AsMemory();
                adsClient.Write(indexgroup, indexoffset, memory);
            }
        }
    }
    public static class BeckhoffAdsRouter
    {
        /// <summary>
        /// Keyed by route name; a second route with the same name is not added, and the first one
        /// stays.
        /// </summary>
        private static Dictionary<String, Route> dictionary_routes = new Dictionary<String, Route>();
        private static AmsTcpIpRouter ar = null;
        private static object locker = new object();
        public static BeckhoffAdsManager Connect(string name, string amsNetId, int port)
        {
            lock (locker)
            { 
            BeckhoffAdsManager adsManager = new BeckhoffAdsManager();
            adsManager.Connect(name, amsNetId, port);
            return adsManager;
          }
        }
        public static void AddRoute(Route route, BeckhoffAdsManager manager)
        {
            lock (locker)
            {
            if (ar == null)
            {
                // The router is created once, on the first AddRoute.
                ar = new AmsTcpIpRouter(new AmsNetId("127.0.0.1.1.1"));//创建默认连接
            }
            if (!dictionary_routes.ContainsKey(route.Name))
            {
                ar.AddRoute(route);
                dictionary_routes.Add(route.Name, route);
            }
            if (ar.RouterStatus != RouterStatus.Started && ar.RouterStatus != RouterStatus.Starting)
            {
                // StartAsync is not awaited; the loop below polls up to 10 times at 10 ms, about
                // 100 ms, then returns whether or not the router has started.
                ar.StartAsync(System.Threading.CancellationToken.None);
            }
            for (int i = 10; ar.RouterStatus != RouterStatus.Started&&i>0; i--)
            {
              System.Threading.Thread.Sleep(10);
            }
            }
        }

    }
}
