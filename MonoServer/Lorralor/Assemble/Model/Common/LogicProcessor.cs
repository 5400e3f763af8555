using System;
using System.Threading;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Common
{
	/// <summary>
	/// Worker of the logic queue: each connector that received a value is handed to its port's
	/// ConnectorValueChanged, one at a time; connectors of a schema that is not running are
	/// dropped.
	/// </summary>
	public class LogicProcessor
	{
		private readonly AutoResetEvent ready = new AutoResetEvent(false);
		private readonly LogicItemQueue queue;
		private Thread worker;
		private volatile bool started;

		public LogicProcessor(LogicItemQueue queue)
		{
			this.queue = queue;
			this.queue.ItemEnqueued += sender => ready.Set();
		}

		public bool IsRunning
		{
			get { return started; }
		}

		public void Start()
		{
			if (started)
			{
				return;
			}
			started = true;
			worker = new Thread(ProcessItems) { Name = "LogicProcessor", IsBackground = true };
			worker.Start();
		}

		public void Stop()
		{
			started = false;
			ready.Set();
			if (worker != null && worker != Thread.CurrentThread)
			{
				worker.Join(10000);
			}
			worker = null;
		}

		private void ProcessItems()
		{
			while (started)
			{
				PortConnector connector = queue.Dequeue();
				if (connector == null)
				{
					ready.WaitOne(1000);
					continue;
				}
				PortBaseMfc port = connector.Port;
				if (port == null || port.FunctionBlock == null || port.FunctionBlock.Schema == null || !port.FunctionBlock.Schema.IsRunning)
				{
					continue;
				}
				try
				{
					port.ConnectorValueChanged(connector);
				}
				catch (Exception ex)
				{
					MsgMfc.SendCVCException(connector, ex);
				}
			}
		}
	}
}
