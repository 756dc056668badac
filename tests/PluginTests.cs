/*
 * Tests the serial plug-in from outside: the new-node dialog, adding and removing nodes, XML save
 * and load, following a port in the Windows serial device map, and sending over a real line to a
 * stub device. Both test classes derive from LogTests, which routes standard output, and with it
 * the log, into a StringWriter that the tests search. That redirection and the registry entries
 * are process-wide, so parallel test runs are turned off.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Calderix.Communication;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Catches the log, and holds what the tests share.
public abstract class LogTests
{
	protected StringWriter log = new StringWriter();

	public LogTests()
	{
		// xUnit builds a new instance for each test, so each test starts with an empty log.
		Console.SetOut(this.log);
	}

	// Puts a port into the device map, as Windows does when it appears; null takes it out.
	protected static void SetPort(string name, string port)
	{
		RegistryKey key = Registry.LocalMachine.CreateSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
		if (port == null)
		{
			// Passing false means no exception when the value is already gone.
			key.DeleteValue(name, false);
		}
		else
		{
			key.SetValue(name, port);
		}
	}

	protected static ComNodeInfo Load(Plugin plugin, string xml)
	{
		return plugin.LoadNode(new XmlTextReader(new StringReader(xml)));
	}

	protected static bool WaitFor(Func<bool> condition)
	{
		// Polls up to 100 times at 50 ms, about five seconds, then checks once more so the result
		// reflects the final state.
		for (int i = 0; i < 100 && !condition(); i++)
		{
			Thread.Sleep(50);
		}
		return condition();
	}
}

public class PluginTests : LogTests
{
	[Fact]
	public void DialogListsPortsAndTakesOnlyACheckedName()
	{
		SetPort("Dialog", "COM7");
		NewSerialNodeForm form = new NewSerialNodeForm();
		ComboBox comboBox = (ComboBox)form.Controls.Find("comboBox", true)[0];
		Control buttonOk = form.Controls.Find("buttonOk", true)[0];
		Assert.Contains("COM7", comboBox.Items.Cast<string>());
		// Surrounding spaces are trimmed, while the space and slash inside the name are kept.
		comboBox.Text = " COM 3/ ";
		Assert.True(buttonOk.Enabled);
		Assert.Equal("COM 3/", form.SerialPort);
		foreach (string text in new string[] { "!!", "", new string('A', 32) })
		{
			// Setting a good name first makes each bad text a real change away from an accepted
			// state.
			comboBox.Text = "COM3";
			comboBox.Text = text;
			Assert.False(buttonOk.Enabled);
			Assert.Null(form.SerialPort);
		}
	}

	[Fact]
	public void AddNodeRegistersAPortOnceAndRemoveNodeClearsIt()
	{
		SetPort("Register", "/dev/ttyREG");
		Plugin plugin = new Plugin();
		List<ComNode> added = new List<ComNode>();
		int nodesAtClear = -1;
		plugin.NewNode += delegate(object sender, NodeChangedEventArgs e) { added.Add(e.Node); };
		// Records the count while ClearNode runs, which shows the node is still listed when the
		// event fires.
		plugin.ClearNode += delegate(object sender, NodeChangedEventArgs e) { nodesAtClear = plugin.GetNodes().Count; };
		ComNodeInfo info = Load(plugin, "<node><serial>/DEV/ttyreg</serial></node>");
		plugin.AddNode(info);
		// The same port in other letter case is not added again, so NewNode fires only once.
		plugin.AddNode(Load(plugin, "<node><serial>/DEV/ttyreg</serial></node>"));
		Assert.Single(added);
		Assert.Same(info, added[0].Info);
		Assert.Equal(added, plugin.GetNodes());
		Assert.True(info.Active);
		plugin.RemoveNode(info);
		Assert.Equal(1, nodesAtClear);
		Assert.Empty(plugin.GetNodes());
	}

	[Fact]
	public void SavedNodeLoadsBackAndABadSerialTextLoadsNothing()
	{
		Plugin plugin = new Plugin();
		StringWriter text = new StringWriter();
		XmlTextWriter xml = new XmlTextWriter(text);
		xml.WriteStartElement("node");
		Load(plugin, "<node><serial>COM9</serial></node>").SaveXML(xml);
		xml.WriteEndElement();
		xml.Flush();
		Assert.Equal("COM9", Load(plugin, text.ToString()).Name);
		Assert.Null(Load(plugin, "<node><serial>!!</serial></node>"));
		Assert.Null(Load(plugin, "<node><serial>" + new string('A', 32) + "</serial></node>"));
	}

	[Fact]
	public void NodeFollowsItsPortInTheDeviceMap()
	{
		SetPort("Follow", "/dev/ttyFOLLOW");
		Plugin plugin = new Plugin();
		ComNodeInfo info = Load(plugin, "<node><serial>/dev/ttyFOLLOW</serial></node>");
		plugin.AddNode(info);
		int changes = 0;
		plugin.StatusChanged += new EventHandler(delegate(object sender, EventArgs e) { changes++; });
		SetPort("Follow", null);
		plugin.UsbDeviceRemoved();
		// Both calls run after the port is gone, yet StatusChanged must fire only once.
		plugin.QueryNodes();
		Assert.False(info.Active);
		Assert.Equal(1, changes);
		SetPort("Follow", "/dev/ttyFOLLOW");
		plugin.UsbDeviceArrived();
		Assert.True(info.Active);
	}

	[Fact]
	public void EnabledAndOpenMakeTheNodeActive()
	{
		SetPort("Open", "/dev/ttyOPEN");
		Plugin plugin = new Plugin();
		plugin.AddNode(Load(plugin, "<node><serial>/dev/ttyOPEN</serial></node>"));
		ComNode node = plugin.GetNodes()[0];
		node.Info.Enabled = false;
		Assert.False(node.Info.Active);
		node.Info.Enabled = true;
		Assert.True(node.Info.Active);
		node.Close();
		Assert.False(node.Info.Active);
		node.Open();
		Assert.True(node.Info.Active);
	}

	[Fact]
	public void PackageToAMissingPortIsNotWaitedFor()
	{
		Plugin plugin = new Plugin();
		plugin.AddNode(Load(plugin, "<node><serial>ttyABSENT</serial></node>"));
		ComNode node = plugin.GetNodes()[0];
		node.Send(new DataPackage(1, 2, 3, 4, new byte[] { 5 }));
		node.Send(new DataPackage(1, 2, 3, 4, new byte[] { 6 }));
		// Splitting on the message gives three pieces when it appears twice, once per package.
		Assert.True(WaitFor(() => this.log.ToString().Split(new string[] { "ttyABSENT Serial Port not ready" }, StringSplitOptions.None).Length == 3));
		// No "package ... got no acknowledge" line appears, because a failed transmit is not
		// waited for.
		Assert.DoesNotContain("ttyABSENT package", this.log.ToString());
	}

	[Fact]
	public void PackageGoesOverTheLineToTheDevice()
	{
		string path = Path.Combine(Path.GetTempPath(), "tty" + Guid.NewGuid().ToString("N").Substring(0, 8));
		// The script path is relative to the test's base directory. The test waits for the stub to
		// create the file at path, and expects the stub to print the fields of each frame it
		// receives.
		ProcessStartInfo start = new ProcessStartInfo("python3", "../../../../stubs/serial-device " + path);
		start.UseShellExecute = false;
		start.RedirectStandardOutput = true;
		start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
		Process device = Process.Start(start);
		StringBuilder output = new StringBuilder();
		device.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { lock (output) { output.AppendLine(e.Data); } };
		device.BeginOutputReadLine();
		try
		{
			Assert.True(WaitFor(() => File.Exists(path)));
			SetPort("Line", path);
			Plugin plugin = new Plugin();
			plugin.AddNode(Load(plugin, "<node><serial>" + path + "</serial></node>"));
			ComNode node = plugin.GetNodes()[0];
			node.Send(new DataPackage(0x12, 0x34, 0x56, 0x78, new byte[] { 0x9A, 0xBC }));
			Assert.True(WaitFor(() => output.ToString().Contains("address 12 command 34 MSB 56 LSB 78 data 9A BC")), output + this.log.ToString());
			// A removed node has let go of its port.
			plugin.RemoveNode(node.Info);
			// The node object still exists, but after removal this send must fail with "not
			// ready".
			node.Send(new DataPackage(0x12, 0x34, 0x56, 0x78, new byte[] { 0x9A, 0xBC }));
			Assert.True(WaitFor(() => this.log.ToString().Contains(path + " Serial Port not ready")), output + this.log.ToString());
		}
		finally
		{
			// Runs even if an assertion fails, so the stub and its file do not outlive the test.
			device.Kill();
			File.Delete(path);
		}
	}
}
