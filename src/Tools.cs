using System;
using System.ComponentModel;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.XPath;

using Microsoft.Win32;

namespace Samples
{
	/// <summary>
	/// Helpers shared by the setup steps: the log, the string resources, short paths, the setup
	/// file and the machine environment.
	/// </summary>
	public static class Tools
	{
		/// <summary>
		/// The registry key that holds the machine-wide environment variables.
		/// </summary>
		private const string EnvironmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

		private static ResourceManager resources = new ResourceManager("Samples.Strings", typeof(Tools).Assembly);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern int GetShortPathName(string longPath, StringBuilder shortPath, int bufferSize);

		public static void Log(string key)
		{
			Log(key, null, null);
		}

		public static void Log(string key, Exception e)
		{
			Log(key, null, e);
		}

		public static void Log(string key, string detail)
		{
			Log(key, detail, null);
		}

		/// <summary>
		/// Appends one line to log.txt in the samples' Setup folder: the key's text, the detail and
		/// the exception's message. It reads the long SetupDirectory, since the Short* properties
		/// log their own failures; a log that cannot be written is skipped.
		/// </summary>
		public static void Log(string key, string detail, Exception e)
		{
			string line = ReadResource(key);
			if (detail != null)
				line += " " + detail;
			if (e != null)
				line += " : " + e.Message;
			try {
				using (StreamWriter writer = File.AppendText(Path.Combine(QuickStart.SetupDirectory, "log.txt"))) {
					writer.WriteLine(line);
				}
			}
			catch { }
		}

		/// <summary>
		/// Returns the key's text from the program's string resources.
		/// </summary>
		public static string ReadResource(string key)
		{
			return resources.GetString(key);
		}

		/// <summary>
		/// Returns the short form of an existing path; where the file system keeps no short names
		/// the path is returned as it is. A path that does not exist throws.
		/// </summary>
		public static string GetShortPathName(string path)
		{
			if (!File.Exists(path) && !Directory.Exists(path))
				throw new FileNotFoundException(path, path);
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				return path;
			StringBuilder shortPath = new StringBuilder(260);
			if (GetShortPathName(path, shortPath, shortPath.Capacity) == 0)
				throw new Win32Exception(Marshal.GetLastWin32Error());
			return shortPath.ToString();
		}

		/// <summary>
		/// Returns an iterator over the nodes that xpath selects in the XML file.
		/// </summary>
		public static XPathNodeIterator ReadXmlIni(string file, string xpath)
		{
			XPathDocument document = new XPathDocument(file);
			return document.CreateNavigator().Select(xpath);
		}

		/// <summary>
		/// Sets a machine-wide environment variable.
		/// </summary>
		public static void SetEnvironmentVariable(string name, string value)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(EnvironmentKey)) {
				key.SetValue(name, value);
			}
		}

		/// <summary>
		/// Removes a machine-wide environment variable.
		/// </summary>
		public static void DeleteEnvironmentVariable(string name)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(EnvironmentKey)) {
				key.DeleteValue(name, false);
			}
		}
	}
}
