/*
 * Runs queued commands one at a time, in the order they were added, on one background thread.
 * AddCommand appends a command and pulses this object's monitor. The worker waits on that monitor,
 * takes the head of the list, and calls the processor outside the lock, so adding never waits for
 * a command to finish. Exceptions from the processor are logged and the loop continues.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace Ixririo.Lib
{
	public class QueueExecutor
	{
		public delegate void ProcessCommand(String name, object[] args);
	
		private static readonly ILog logger = LogManager.GetLogger(typeof(QueueExecutor));

		private readonly ProcessCommand processor;
		
		private readonly  List<Command> cmdList = new List<Command>();

		public QueueExecutor(ProcessCommand processor)
		{
			this.processor = processor;

			Thread th = new Thread(ProcessCommandLoop);
			th.Name = "QueueExecutor";
			th.IsBackground = true;
			th.Start();
		}

		public void AddCommand(String name, params object[] args)
		{
			using (MonitorEx monitor = new MonitorEx(this)) {
				Command cmd = new Command(name, args);
				cmdList.Add(cmd);
				// Wakes the worker if it is waiting on an empty list.
				monitor.PulseAll();
			}
		}
		
		private void ProcessCommandLoop()
		{
			while (true) {
				try {
					WaitAndProcessCommand();
				} catch (Exception e) {
					logger.Warn("error in ProcessCommand", e);
				}
			}
		}
		
		private void WaitAndProcessCommand()
		{
			Command cmd;
			using (MonitorEx monitor = new MonitorEx(this)) {
				if (cmdList.Count == 0) {
					monitor.Wait();
				}
				// Removing from the front keeps first-in, first-out order.
				cmd = cmdList[0];
				cmdList.RemoveAt(0);
			}

			// Called after the monitor is released, so other threads can queue commands while this
			// one runs.
			processor(cmd.name, cmd.args);
		}
		
		private class Command
		{
			public readonly String name;
			public readonly Object[] args;

			internal Command(String name, Object[] args)
			{
				this.name = name;
				this.args = args;
			}
		}
	}
}
