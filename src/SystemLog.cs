using System;

namespace Calderix.Communication
{
	#region public class SystemLog
	/// <summary>
	/// Writes the log to standard output, one line at a time, with the time before it.
	/// </summary>
	public class SystemLog
	{
		private static SystemLog instance = new SystemLog();
		private object lockObject = new object();

		#region public static SystemLog Instance
		public static SystemLog Instance
		{
			get
			{
				return instance;
			}
		}
		#endregion

		#region public void WriteLine(string line)
		public void WriteLine(string line)
		{
			lock (this.lockObject)
			{
				Console.Out.WriteLine("{0:HH:mm:ss.fff} {1}", DateTime.Now, line);
			}
		}
		#endregion

		#region public static string GetHexString(byte[] data)
		public static string GetHexString(byte[] data)
		{
			return BitConverter.ToString(data).Replace('-', ' ');
		}
		#endregion
	}
	#endregion
}
