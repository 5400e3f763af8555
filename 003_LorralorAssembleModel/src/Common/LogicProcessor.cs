using System;
using System.Threading;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Common
{
	/// <summary>
	/// Worker of the logic queue: each connector that received a value is handed to its port's
	/// ConnectorValueChanged, one at a time, while the schema runs.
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
				try
				{
					connector.Port.ConnectorValueChanged(connector);
				}
				catch (Exception ex)
				{
					MsgMfc.SendCVCException(connector, ex);
				}
			}
		}
	}
}
