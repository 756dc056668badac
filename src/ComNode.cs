/*
 * Gives each node a queue of packages and a background thread that works through it in order.
 * Send, from any thread, enqueues and pulses the queue. run waits on the queue, takes one package,
 * and under lockObject calls the subclass's transmit, then waits up to a second for a pulse on
 * lockObject. A subclass signals an answer by clearing idle, calling acknowledge and pulsing
 * lockObject; if idle is still set after the wait, a no-acknowledge line is logged. The thread
 * does not run until the subclass calls startThread.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;

namespace Calderix.Communication
{
	#region public abstract class ComNode
	/// <summary>
	/// A connection to devices. Its thread sends the queued packages one at a time and waits
	/// up to one second for each acknowledge.
	/// </summary>
	public abstract class ComNode
	{
		#region Variables
		protected ComNodeInfo comNodeInfo;
		/// <summary>
		/// Set by run to the package on the line and back to null once its wait ends, both under
		/// lockObject.
		/// </summary>
		protected DataPackage currentPackage;
		protected Stopwatch time = new Stopwatch();
		/// <summary>
		/// True while the current package awaits its answer. An acknowledge must set it false for
		/// the wait to count as answered.
		/// </summary>
		protected bool idle;
		/// <summary>
		/// run holds this from before transmit until Monitor.Wait releases it, so an answer that
		/// locks it to pulse cannot get in before the wait has begun.
		/// </summary>
		protected object lockObject = new object();
		private Queue<DataPackage> queue = new Queue<DataPackage>();
		#endregion

		#region public ComNode(IComProvider provider, ComNodeInfo info)
		/// <summary>
		/// Does not start the worker thread. The subclass must call startThread, or sent packages
		/// stay queued.
		/// </summary>
		public ComNode(IComProvider provider, ComNodeInfo info)
		{
			this.comNodeInfo = info;
		}
		#endregion

		#region public ComNodeInfo Info
		public ComNodeInfo Info
		{
			get
			{
				return this.comNodeInfo;
			}
		}
		#endregion

		#region public void Send(DataPackage package)
		public void Send(DataPackage package)
		{
			lock (this.queue)
			{
				this.queue.Enqueue(package);
				// Wakes run if it is blocked on an empty queue.
				Monitor.Pulse(this.queue);
			}
		}
		#endregion

		#region protected void startThread()
		protected void startThread()
		{
			Thread thread = new Thread(new ThreadStart(this.run));
			// A background thread, so the endless loop in run does not keep the process alive.
			thread.IsBackground = true;
			thread.Start();
		}
		#endregion

		#region private void run()
		private void run()
		{
			while (true)
			{
				DataPackage package;
				lock (this.queue)
				{
					// The loop keeps run waiting if it wakes with nothing queued.
					while (this.queue.Count == 0)
					{
						Monitor.Wait(this.queue);
					}
					package = this.queue.Dequeue();
				}
				lock (this.lockObject)
				{
					this.currentPackage = package;
					this.idle = true;
					this.time.Reset();
					this.time.Start();
					// The acknowledge clears idle and pulses lockObject, which Wait releases.
					if (this.transmit(package))
					{
						// If transmit returns false, the package is dropped without waiting and
						// the next one goes at once. One unanswered package holds up the queue for
						// at most 1000 ms.
						Monitor.Wait(this.lockObject, 1000);
						if (this.idle)
						{
							SystemLog.Instance.WriteLine(
								String.Format(
									"{0} {1} package {2} got no acknowledge from id {3}",
									this.Info.Plugin,
									this.Info.Name,
									package.SendId,
									package.DeviceAddr)
							);
						}
					}
					this.currentPackage = null;
				}
			}
		}
		#endregion

		#region protected void acknowledge(DataPackage package, byte[] receivedBytes, int ms)
		/// <summary>
		/// Records the answer on the package and raises its Acknowledged event on the calling
		/// thread. It neither clears idle nor pulses lockObject, so the caller must still do both.
		/// </summary>
		protected void acknowledge(DataPackage package, byte[] receivedBytes, int ms)
		{
			package.Acknowledge(receivedBytes, ms);
		}
		#endregion

		#region protected abstract bool transmit(DataPackage package)
		protected abstract bool transmit(DataPackage package);
		#endregion

		#region public abstract void Open()
		public abstract void Open();
		#endregion

		#region public abstract void Close()
		public abstract void Close();
		#endregion
	}
	#endregion
}
