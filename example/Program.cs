/*
 * Runs a console loop that drives one Plugin. It starts the plug-in and hooks its node events to
 * print lines. It then reads standard input a line at a time until "quit" or end of input, and
 * shuts the plug-in down. Each line is split on spaces and handed to execute, which maps the first
 * word to a plug-in call. Commands that name a port go through find, which looks the node up by
 * Info.Name. Any exception a command throws is printed with the command's name and the loop goes
 * on, so one bad line does not end the program.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;

namespace Calderix.Communication.Example
{
	#region public class Program
	/// <summary>
	/// Does the host application's part: loads the plug-in and drives it with commands read
	/// from standard input, one a line.
	/// </summary>
	public class Program
	{
		/// <summary>
		/// The one plug-in that every static method here works on. It is created with the class,
		/// before Main first uses it.
		/// </summary>
		private static Plugin plugin = new Plugin();

		#region public static void Main(string[] args)
		public static void Main(string[] args)
		{
			plugin.Init();
			plugin.Run();
			plugin.NewNode += new NodeChangedEventHandler(plugin_NewNode);
			plugin.ClearNode += new NodeChangedEventHandler(plugin_ClearNode);
			plugin.StatusChanged += new EventHandler(plugin_StatusChanged);
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				// RemoveEmptyEntries drops runs of spaces, so "send  COM3" still gives the port as
				// words[1]. A blank line gives no words and is skipped.
				string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0)
				{
					continue;
				}
				if (words[0] == "quit")
				{
					break;
				}
				try
				{
					// Commands read their arguments as words[1], words[2] and so on, so a missing
					// one throws IndexOutOfRangeException, which is reported as a missing
					// argument. Other failures, such as an unknown port or bad hex, print their
					// own message.
					execute(words);
				}
				catch (IndexOutOfRangeException)
				{
					Console.WriteLine("{0}: missing argument", words[0]);
				}
				catch (Exception e)
				{
					Console.WriteLine("{0}: {1}", words[0], e.Message);
				}
			}
			// Reached on quit and also at end of input, when ReadLine returns null.
			plugin.Shutdown();
		}
		#endregion

		#region private static void execute(string[] words)
		private static void execute(string[] words)
		{
			switch (words[0])
			{
				case "add":
					foreach (ComNodeInfo info in plugin.CreateNodesForm())
					{
						plugin.AddNode(info);
					}
					break;
				case "load":
					using (XmlTextReader xml = new XmlTextReader(words[1]))
					{
						// Visits each node element in document order. LoadNode returns null for
						// one it cannot read; that node is skipped and the rest still load.
						while (xml.ReadToFollowing("node"))
						{
							ComNodeInfo info = plugin.LoadNode(xml);
							if (info != null)
							{
								plugin.AddNode(info);
							}
						}
					}
					break;
				case "save":
					save(words[1]);
					break;
				case "list":
					foreach (ComNode node in plugin.GetNodes())
					{
						Console.WriteLine("{0} {1} {2}", node.Info.Name, node.Info.Description, node.Info.Active ? "active" : "inactive");
					}
					break;
				case "query":
					plugin.QueryNodes();
					break;
				case "arrived":
					plugin.UsbDeviceArrived();
					break;
				case "removed":
					plugin.UsbDeviceRemoved();
					break;
				case "enable":
				case "disable":
					// Both commands share this line: the flag becomes true only for "enable".
					find(words[1]).Info.Enabled = words[0] == "enable";
					break;
				case "open":
					find(words[1]).Open();
					break;
				case "close":
					find(words[1]).Close();
					break;
				case "send":
					send(find(words[1]), words);
					break;
				case "remove":
					plugin.RemoveNode(find(words[1]).Info);
					break;
				default:
					Console.WriteLine("{0}: unknown command", words[0]);
					break;
			}
		}
		#endregion

		#region private static ComNode find(string port)
		/// <summary>
		/// Linear search over GetNodes by exact, case-sensitive name, where the first match wins.
		/// No match throws ArgumentException, which Main prints.
		/// </summary>
		private static ComNode find(string port)
		{
			foreach (ComNode node in plugin.GetNodes())
			{
				if (node.Info.Name == port)
				{
					return node;
				}
			}
			throw new ArgumentException("no node has port " + port);
		}
		#endregion

		#region private static void save(string file)
		/// <summary>
		/// Writes one nodes root holding a node element per node, each filled by its own info's
		/// SaveXML. This is the shape the load command reads back.
		/// </summary>
		private static void save(string file)
		{
			using (XmlTextWriter xml = new XmlTextWriter(file, null))
			{
				xml.Formatting = Formatting.Indented;
				xml.WriteStartElement("nodes");
				foreach (ComNode node in plugin.GetNodes())
				{
					xml.WriteStartElement("node");
					node.Info.SaveXML(xml);
					xml.WriteEndElement();
				}
				xml.WriteEndElement();
			}
		}
		#endregion

		#region private static void send(ComNode node, string[] words)
		/// <summary>
		/// send PORT ADDR COMMAND MSB LSB [DATA ...], all in hex bytes.
		/// </summary>
		private static void send(ComNode node, string[] words)
		{
			// The hex bytes start after the command and port words. For "send COM3 01 10 00 20
			// FF", bytes is 01 10 00 20 FF: address 01, command 10, MSB 00, LSB 20 and one data
			// byte FF. With fewer than four bytes, bytes[3] throws IndexOutOfRangeException,
			// reported as a missing argument. A value over FF makes byte.Parse throw.
			byte[] bytes = new byte[words.Length - 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = byte.Parse(words[i + 2], NumberStyles.HexNumber);
			}
			DataPackage package = new DataPackage(bytes[0], bytes[1], bytes[2], bytes[3], new byte[bytes.Length - 4]);
			// Fills the package's own data array in place. This works because Data returns the
			// very array the constructor was given.
			Array.Copy(bytes, 4, package.Data, 0, package.Data.Length);
			package.Acknowledged += new EventHandler(package_Acknowledged);
			node.Send(package);
		}
		#endregion

		#region private static void package_Acknowledged(object sender, EventArgs e)
		private static void package_Acknowledged(object sender, EventArgs e)
		{
			// The sender is the package itself, since DataPackage.Acknowledge raises the event
			// with this.
			DataPackage package = (DataPackage)sender;
			Console.WriteLine("Package {0} answered {1} in {2} ms", package.SendId, SystemLog.GetHexString(package.ReceivedBytes), package.Milliseconds);
		}
		#endregion

		#region private static void plugin_NewNode(object sender, NodeChangedEventArgs e)
		private static void plugin_NewNode(object sender, NodeChangedEventArgs e)
		{
			Console.WriteLine("New node {0}", e.Node.Info.Name);
		}
		#endregion

		#region private static void plugin_ClearNode(object sender, NodeChangedEventArgs e)
		private static void plugin_ClearNode(object sender, NodeChangedEventArgs e)
		{
			Console.WriteLine("Cleared node {0}", e.Node.Info.Name);
		}
		#endregion

		#region private static void plugin_StatusChanged(object sender, EventArgs e)
		private static void plugin_StatusChanged(object sender, EventArgs e)
		{
			Console.WriteLine("Status changed");
		}
		#endregion
	}
	#endregion
}
