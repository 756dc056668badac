/*
 * Checks the serial framing and the send-and-wait cycle of ComNode. The framing tests build a
 * frame with Fdcp.Send and feed byte chunks to Fdcp.Feed. The node test uses AnsweringNode, whose
 * transmit answers, stays silent or fails depending on the address, and reads the order of events
 * back from the captured log.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using Xunit;
using Calderix.Communication;

public class FramingTests : LogTests
{
	[Fact]
	public void SendFramesAPackageWithItsCheckByte()
	{
		// The check byte is the XOR from the address to the last data byte: 10^02^20^01^02^AA^55 =
		// CE.
		Assert.Equal(new byte[] { 0x02, 0x10, 2, 0x20, 0x01, 0x02, 0xAA, 0x55, 0xCE },
			new Fdcp().Send(0x10, 2, 0x20, 0x01, 0x02, new byte[] { 0xAA, 0x55 }));
	}

	[Fact]
	public void FeedRaisesEachWholeAcknowledgeWithAGoodCheckByte()
	{
		Fdcp fdcp = new Fdcp();
		List<string> got = new List<string>();
		fdcp.OnAcknowledge += delegate(object sender, FdcpAcknowledgeEventArgs e) { got.Add(e.RemoteAddr + ":" + SystemLog.GetHexString(e.ReceivedBytes)); };
		// The leading FF is skipped. 06 05 starts a frame too short to read, so it is kept until
		// more bytes come.
		fdcp.Feed(new byte[] { 0xFF, 0x06, 0x05 });
		Assert.Empty(got);
		// Completes 06 05 01 07 03, whose check holds (05^01^07 = 03). Then 06 09 00 09 is a frame
		// with no data bytes, which gives "9:".
		fdcp.Feed(new byte[] { 0x01, 0x07, 0x03, 0x06, 0x09, 0x00, 0x09 });
		// A wrong check byte (0x00): the search goes on at the second 0x06, which starts a good frame.
		fdcp.Feed(new byte[] { 0x06, 0x06, 0x01, 0x02, 0x00, 0x07, 0x04, 0x06, 0x08, 0x02, 0x01, 0xA0, 0xAB });
		// RemoteAddr prints in decimal, and the data prints in hex.
		Assert.Equal(new string[] { "5:07", "9:", "1:00 07", "8:01 A0" }, got);
	}

	// Answers as SerialComNode's acknowledge handler does, for packages to address 1 only;
	// transmit fails for address 3.
	private class AnsweringNode : ComNode
	{
		public AnsweringNode(ComNodeInfo info)
			: base(null, info)
		{
			this.startThread();
		}

		protected override bool transmit(DataPackage package)
		{
			SystemLog.Instance.WriteLine("transmit " + package.SendId);
			if (package.DeviceAddr == 1)
			{
				new Thread(delegate()
				{
					Thread.Sleep(50);
					this.idle = false;
					this.acknowledge(package, new byte[] { 0x2A }, 50);
					// run holds this lock until its Monitor.Wait releases it, so this Pulse always
					// comes after the Wait has started.
					lock (this.lockObject)
					{
						Monitor.Pulse(this.lockObject);
					}
				}).Start();
			}
			// Address 1 is answered, address 2 is sent but never answered, and address 3 fails to
			// send and is not waited for.
			return package.DeviceAddr != 3;
		}

		public override void Open()
		{
		}

		public override void Close()
		{
		}
	}

	[Fact]
	public void NodeWaitsForEachAcknowledgeUpToOneSecond()
	{
		ComNode node = new AnsweringNode(Load(new Plugin(), "<node><serial>ttyWAIT</serial></node>"));
		DataPackage[] packages = { new DataPackage(1, 0, 0, 0, new byte[0]), new DataPackage(2, 0, 0, 0, new byte[0]), new DataPackage(3, 0, 0, 0, new byte[0]) };
		bool acknowledged = false;
		packages[0].Acknowledged += new EventHandler(delegate(object sender, EventArgs e) { acknowledged = true; });
		Stopwatch time = Stopwatch.StartNew();
		foreach (DataPackage package in packages)
		{
			node.Send(package);
		}
		Assert.True(WaitFor(() => this.log.ToString().Contains("transmit " + packages[2].SendId)));
		// About 50 ms go to package 1, the full second to package 2, and none to package 3.
		Assert.InRange(time.ElapsedMilliseconds, 1000, 1600);
		Assert.True(packages[0].SendId < packages[1].SendId && packages[1].SendId < packages[2].SendId);
		Assert.True(acknowledged);
		Assert.Equal(new byte[] { 0x2A }, packages[0].ReceivedBytes);
		// Substring(13) cuts the log's "HH:mm:ss.fff " prefix.
		string[] lines = this.log.ToString().Split('\n').Where(line => line.Contains("ttyWAIT") || line.Contains("transmit")).Select(line => line.Substring(13).Trim()).ToArray();
		Assert.Equal(new string[] {
			"transmit " + packages[0].SendId,
			"transmit " + packages[1].SendId,
			"Serial ttyWAIT package " + packages[1].SendId + " got no acknowledge from id 2",
			"transmit " + packages[2].SendId }, lines);
	}
}
