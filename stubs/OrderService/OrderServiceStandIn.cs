// Stand-in for the maker's order service (SOAP 1.1, contract IOrderService), which can't be had:
// a small HTTP server on 127.0.0.1 that hands out the schema and visualisation it was given,
// takes function codes and keeps what it was sent. Used for the try and the tests only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Stubs.OrderService
{
    public sealed class OrderServiceStandIn : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tempuri = "http://tempuri.org/";
        private static readonly XNamespace Arrays = "http://schemas.microsoft.com/2003/10/Serialization/Arrays";
        private readonly HttpListener _listener = new HttpListener();
        private readonly byte[] _schema;
        private readonly byte[] _visualization;

        /// <summary>Each call as operation name and argument values.</summary>
        public readonly List<string[]> Calls = new List<string[]>();

        public OrderServiceStandIn(int port, byte[] schema, byte[] visualization)
        {
            _schema = schema;
            _visualization = visualization;
            Url = "http://127.0.0.1:" + port + "/OrderService.svc";
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                XElement call = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                string[] args = call.Elements().Select(e => e.Value).ToArray();
                lock (Calls)
                    Calls.Add(new[] { call.Name.LocalName }.Concat(args).ToArray());
                object result;
                switch (call.Name.LocalName)
                {
                    case "GetSchemaForController":
                        result = new XElement("GetSchemaForControllerResult", new XAttribute(XNamespace.Xmlns + "a", Arrays),
                            new XElement(Arrays + "string", Convert.ToBase64String(_schema)),
                            new XElement(Arrays + "string", Convert.ToBase64String(_visualization)));
                        break;
                    case "CreateSystemFromFunctionCode":
                        result = new XElement("CreateSystemFromFunctionCodeResult", args.Length > 1 && args[1].Length > 0 ? "true" : "false");
                        break;
                    default:
                        result = null;
                        break;
                }
                var response = new XElement(Tempuri + call.Name.LocalName + "Response", result);
                foreach (XElement e in response.Descendants().Where(d => d.Name.Namespace == XNamespace.None))
                    e.Name = Tempuri + e.Name.LocalName;
                byte[] body = Encoding.UTF8.GetBytes(new XElement(Soap + "Envelope", new XElement(Soap + "Body", response)).ToString(SaveOptions.DisableFormatting));
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
