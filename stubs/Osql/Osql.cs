// Stand-in for SQL Server's command-line client osql.exe, for the setup program's database
// install on a machine without SQL Server. `osql -S server -E -i file` runs the file's batches,
// split at GO lines, through SqlClient with a trusted connection, prints the server's messages,
// and exits with 0 when every batch passed, else 1.
// Mono splits a ProcessStartInfo's Arguments as a shell does, so backslashes are dropped:
// `-S (local)\NetSDK -i <Setup folder>\<script>` arrives as `(local)NetSDK` and
// `<Setup folder><script>`. The instance name gets its backslash back, and the script is looked
// for in the folder whose path the argument begins with.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace Samples.Stubs
{
	public sealed class Osql
	{
		public static int Main(string[] args)
		{
			string server = null;
			string input = null;
			for (int i = 0; i < args.Length - 1; i++) {
				if (args[i] == "-S")
					server = args[i + 1];
				else if (args[i] == "-i")
					input = args[i + 1];
			}
			if (server == null || input == null) {
				Console.WriteLine("usage: osql -S server -E -i file");
				return 1;
			}
			if (server.StartsWith("(local)") && server.Length > 7 && server[7] != '\\')
				server = "(local)\\" + server.Substring(7);
			string script = FindScript(input);
			if (script == null) {
				Console.WriteLine("osql: cannot open the input file " + input);
				return 1;
			}

			int exitCode = 0;
			SqlConnection connection = new SqlConnection("server=" + server + ";Trusted_Connection=yes;database=master");
			try {
				connection.Open();
				StringBuilder batch = new StringBuilder();
				foreach (string line in File.ReadAllLines(script)) {
					if (line.Trim().ToUpper() == "GO") {
						exitCode = Run(connection, batch.ToString()) | exitCode;
						batch.Length = 0;
					}
					else
						batch.Append(line).Append('\n');
				}
				exitCode = Run(connection, batch.ToString()) | exitCode;
			}
			catch (SqlException e) {
				Console.WriteLine(e.Message);
				exitCode = 1;
			}
			finally {
				connection.Close();
			}
			return exitCode;
		}

		/// <summary>
		/// Runs one batch; 0 when it passed, else 1.
		/// </summary>
		private static int Run(SqlConnection connection, string batch)
		{
			if (batch.Trim().Length == 0)
				return 0;
			try {
				new SqlCommand(batch, connection).ExecuteNonQuery();
				return 0;
			}
			catch (SqlException e) {
				Console.WriteLine("Msg " + e.Number + ": " + e.Message);
				return 1;
			}
		}

		/// <summary>
		/// The file as named, or the file named by the rest of the argument in the longest folder
		/// that the argument begins with.
		/// </summary>
		private static string FindScript(string input)
		{
			if (File.Exists(input))
				return input;
			for (int i = input.Length - 1; i > 0; i--)
				if (Directory.Exists(input.Substring(0, i)) && File.Exists(Path.Combine(input.Substring(0, i), input.Substring(i))))
					return Path.Combine(input.Substring(0, i), input.Substring(i));
			return null;
		}
	}
}
