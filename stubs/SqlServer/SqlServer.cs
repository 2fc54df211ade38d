// Stand-in for SQL Server's sqlservr.exe, for the setup program's database jobs on a machine
// without SQL Server. Started as `sqlservr.exe -c -s NetSDK`, it serves until it is ended: it
// answers the instance lookup (SSRP) on UDP port 1434 of 127.0.0.1 with its TCP port, and speaks
// enough TDS on 127.0.0.1 for Mono's System.Data.SqlClient: a login with integrated security, the
// statements `select name from sysdatabases` and `CREATE DATABASE name`, and the procedures
// sp_grantlogin, sp_grantdbaccess and sp_addrolemember. Its catalog lives in files under
// Data in the SQLDataRoot folder that the instance's registry key names: databases.txt and
// logins.txt a name a line, and in each database's name.mdf a line a user ("user NAME") and a
// line a role member ("member ROLE NAME").
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Microsoft.Win32;

namespace Samples.Stubs
{
	/// <summary>
	/// The stand-in server: one thread answers the instance lookup, one a TDS connection.
	/// </summary>
	public sealed class SqlServer
	{
		private static string instanceName = "MSSQLSERVER";
		private static string dataFolder;
		private static int port;
		private static object catalogLock = new object();

		private NetworkStream stream;
		private string database = "master";

		public static void Main(string[] args)
		{
			for (int i = 0; i < args.Length - 1; i++)
				if (args[i].ToLower() == "-s")
					instanceName = args[i + 1];
			RegistryKey setup = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + instanceName + @"\Setup");
			dataFolder = Path.Combine((string)setup.GetValue("SQLDataRoot"), "Data");
			Directory.CreateDirectory(dataFolder);

			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Thread lookup = new Thread(new ThreadStart(AnswerLookups));
			lookup.IsBackground = true;
			lookup.Start();
			while (true) {
				SqlServer connection = new SqlServer();
				connection.stream = listener.AcceptTcpClient().GetStream();
				Thread serve = new Thread(new ThreadStart(connection.Serve));
				serve.IsBackground = true;
				serve.Start();
			}
		}

		/// <summary>
		/// SSRP: a 0x04 request with an instance name gets 0x05, its length and the instance's
		/// description with the TCP port.
		/// </summary>
		private static void AnswerLookups()
		{
			UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
			while (true) {
				IPEndPoint client = new IPEndPoint(IPAddress.Any, 0);
				byte[] request = udp.Receive(ref client);
				if (request.Length < 2 || request[0] != 0x04)
					continue;
				string name = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
				if (name.ToLower() != instanceName.ToLower())
					continue;
				byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + instanceName.ToUpper()
					+ ";IsClustered;No;Version;8.0;tcp;" + port + ";;");
				byte[] answer = new byte[text.Length + 3];
				answer[0] = 0x05;
				answer[1] = (byte)text.Length;
				answer[2] = (byte)(text.Length >> 8);
				text.CopyTo(answer, 3);
				udp.Send(answer, answer.Length, client);
			}
		}

		/// <summary>
		/// Reads one TDS message after another and answers each, until the client goes.
		/// </summary>
		private void Serve()
		{
			try {
				byte type;
				byte[] message;
				while ((message = ReadMessage(out type)) != null) {
					Reply reply = new Reply();
					if (type == 0x12)
						PreLogin(reply);
					else if (type == 0x10)
						Login(message, reply);
					else if (type == 0x01)
						Batch(Encoding.Unicode.GetString(message, ReadInt(message, 0), message.Length - ReadInt(message, 0)), reply);
					else if (type == 0x03)
						Rpc(message, reply);
					else
						reply.Done(0x20, 0, 0xFD);
					Send(reply.ToArray());
				}
			}
			catch (IOException) { }
			stream.Close();
		}

		private byte[] ReadMessage(out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do {
				if (!ReadFully(header))
					return null;
				type = header[0];
				byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadFully(body))
					return null;
				message.Write(body, 0, body.Length);
			} while ((header[1] & 0x01) == 0);
			return message.ToArray();
		}

		private bool ReadFully(byte[] buffer)
		{
			int read = 0;
			while (read < buffer.Length) {
				int count = stream.Read(buffer, read, buffer.Length - read);
				if (count == 0)
					return false;
				read += count;
			}
			return true;
		}

		/// <summary>
		/// Sends a reply as one type 4 message, split into packets of at most 4096 bytes.
		/// </summary>
		private void Send(byte[] data)
		{
			int offset = 0;
			byte packet = 1;
			do {
				int count = Math.Min(4096 - 8, data.Length - offset);
				byte[] header = new byte[] {0x04, (byte)(offset + count == data.Length ? 1 : 0), (byte)((count + 8) >> 8), (byte)(count + 8), 0, 0, packet++, 0};
				stream.Write(header, 0, 8);
				stream.Write(data, offset, count);
				offset += count;
			} while (offset < data.Length);
		}

		/// <summary>
		/// PRELOGIN: version 8.0, and no encryption.
		/// </summary>
		private void PreLogin(Reply reply)
		{
			reply.Bytes(new byte[] {0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 8, 0, 0, 0, 0, 0, 2});
		}

		/// <summary>
		/// LOGIN7: an integrated login is taken, as Windows would; the database it names must
		/// exist.
		/// </summary>
		private void Login(byte[] message, Reply reply)
		{
			int offset = message[68] | (message[69] << 8);
			int length = message[70] | (message[71] << 8);
			if (length > 0)
				database = Encoding.Unicode.GetString(message, offset, length * 2);
			if (!Contains(Databases(), database)) {
				reply.Error(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 0xFD);
				return;
			}
			byte[] program = Encoding.Unicode.GetBytes("Microsoft SQL Server");
			reply.Byte(0xAD);
			reply.Short(1 + 4 + 1 + program.Length + 4);
			reply.Bytes(new byte[] {1, 0x74, 0, 0, 4});
			reply.Byte(program.Length / 2);
			reply.Bytes(program);
			reply.Bytes(new byte[] {8, 0, 0, 0});
			reply.EnvChange(1, database, "master");
			reply.Byte(0xE3);
			reply.Short(8);
			reply.Bytes(new byte[] {7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0});
			reply.EnvChange(4, "4096", "4096");
			reply.Done(0, 0, 0xFD);
		}

		/// <summary>
		/// SQL batch: `select name from sysdatabases` and `CREATE DATABASE name`.
		/// </summary>
		private void Batch(string text, Reply reply)
		{
			string[] words = text.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			string statement = String.Join(" ", words).ToLower();
			if (statement == "select name from sysdatabases") {
				ArrayList names = Databases();
				reply.Byte(0x81);
				reply.Short(1);
				reply.Bytes(new byte[] {0, 0, 0, 0, 0, 0, 0xE7, 0x00, 0x01, 0x09, 0x04, 0xD0, 0x00, 0x34});
				reply.Text("name");
				foreach (string name in names) {
					reply.Byte(0xD1);
					reply.Short(name.Length * 2);
					reply.Bytes(Encoding.Unicode.GetBytes(name));
				}
				reply.Done(0x10, 0xC1, 0xFD, names.Count);
			}
			else if (words.Length == 3 && statement.StartsWith("create database ")) {
				string name = words[2].Trim('[', ']');
				lock (catalogLock) {
					if (Contains(Databases(), name)) {
						reply.Error(1801, "Database '" + name + "' already exists.", 0xFD);
						return;
					}
					File.AppendAllText(Path.Combine(dataFolder, name + ".mdf"), "");
					File.AppendAllText(Path.Combine(dataFolder, "databases.txt"), name + "\n");
				}
				reply.Done(0, 0, 0xFD);
			}
			else
				reply.Error(50000, "The SQL Server stand-in does not run this statement: " + text.Trim(), 0xFD);
		}

		/// <summary>
		/// RPC: sp_grantlogin, sp_grantdbaccess and sp_addrolemember, with NVARCHAR parameters.
		/// </summary>
		private void Rpc(byte[] message, Reply reply)
		{
			int offset = ReadInt(message, 0);
			int length = message[offset] | (message[offset + 1] << 8);
			string procedure = Encoding.Unicode.GetString(message, offset + 2, length * 2).ToLower();
			offset += 2 + length * 2 + 2;
			Hashtable parameters = new Hashtable();
			while (offset < message.Length) {
				string name = Encoding.Unicode.GetString(message, offset + 1, message[offset] * 2).ToLower();
				offset += 1 + message[offset] * 2 + 1 + 8;
				int size = message[offset] | (message[offset + 1] << 8);
				offset += 2;
				parameters[name] = size == 0xFFFF ? null : Encoding.Unicode.GetString(message, offset, size);
				if (size != 0xFFFF)
					offset += size;
			}
			lock (catalogLock) {
				if (procedure == "sp_grantlogin") {
					string login = (string)parameters["@loginame"];
					if (Contains(Lines("logins.txt"), login)) {
						reply.Error(15025, "The server principal '" + login + "' already exists.", 0xFE);
						return;
					}
					File.AppendAllText(Path.Combine(dataFolder, "logins.txt"), login + "\n");
				}
				else if (procedure == "sp_grantdbaccess") {
					string user = (string)parameters["@loginame"];
					if (Contains(Lines(database + ".mdf"), "user " + user)) {
						reply.Error(15023, "User, group, or role '" + user + "' already exists in the current database.", 0xFE);
						return;
					}
					File.AppendAllText(Path.Combine(dataFolder, database + ".mdf"), "user " + user + "\n");
				}
				else if (procedure == "sp_addrolemember") {
					string member = "member " + parameters["@rolename"] + " " + parameters["@membername"];
					if (!Contains(Lines(database + ".mdf"), member))
						File.AppendAllText(Path.Combine(dataFolder, database + ".mdf"), member + "\n");
				}
				else {
					reply.Error(2812, "Could not find stored procedure '" + procedure + "'.", 0xFE);
					return;
				}
			}
			reply.Byte(0x79);
			reply.Bytes(new byte[4]);
			reply.Done(0, 0xE0, 0xFE);
		}

		/// <summary>
		/// The system databases, then those that CREATE DATABASE made.
		/// </summary>
		private static ArrayList Databases()
		{
			ArrayList names = new ArrayList(new string[] {"master", "tempdb", "model", "msdb"});
			names.AddRange(Lines("databases.txt"));
			return names;
		}

		private static ArrayList Lines(string file)
		{
			string path = Path.Combine(dataFolder, file);
			ArrayList lines = new ArrayList();
			if (File.Exists(path))
				foreach (string line in File.ReadAllLines(path))
					if (line.Length > 0)
						lines.Add(line);
			return lines;
		}

		private static bool Contains(ArrayList names, string name)
		{
			foreach (string each in names)
				if (String.Compare(each, name, true) == 0)
					return true;
			return false;
		}

		private static int ReadInt(byte[] data, int offset)
		{
			return BitConverter.ToInt32(data, offset);
		}

		/// <summary>
		/// The tokens of one answer, little-endian as TDS has them.
		/// </summary>
		private sealed class Reply
		{
			private MemoryStream data = new MemoryStream();

			public void Byte(int value)
			{
				data.WriteByte((byte)value);
			}

			public void Short(int value)
			{
				Bytes(BitConverter.GetBytes((ushort)value));
			}

			public void Bytes(byte[] value)
			{
				data.Write(value, 0, value.Length);
			}

			/// <summary>
			/// B_VARCHAR: a byte of characters, then UTF-16.
			/// </summary>
			public void Text(string value)
			{
				Byte(value.Length);
				Bytes(Encoding.Unicode.GetBytes(value));
			}

			public void EnvChange(int type, string newValue, string oldValue)
			{
				Byte(0xE3);
				Short(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2);
				Byte(type);
				Text(newValue);
				Text(oldValue);
			}

			public void Done(int status, int command, int token)
			{
				Done(status, command, token, 0);
			}

			public void Done(int status, int command, int token, long rows)
			{
				Byte(token);
				Short(status);
				Short(command);
				Bytes(BitConverter.GetBytes(rows));
			}

			/// <summary>
			/// ERROR, then DONE (or DONEPROC) with the error bit.
			/// </summary>
			public void Error(int number, string message, int doneToken)
			{
				Byte(0xAA);
				Short(4 + 1 + 1 + 2 + message.Length * 2 + 1 + instanceName.Length * 2 + 1 + 4);
				Bytes(BitConverter.GetBytes(number));
				Byte(1);
				Byte(16);
				Short(message.Length);
				Bytes(Encoding.Unicode.GetBytes(message));
				Text(instanceName);
				Byte(0);
				Bytes(BitConverter.GetBytes(1));
				Done(0x02, 0, doneToken);
			}

			public byte[] ToArray()
			{
				return data.ToArray();
			}
		}
	}
}
