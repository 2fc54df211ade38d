using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Samples
{
	/// <summary>
    /// Summary description for DataBase.
    /// </summary>
    public class DataBase
    {
        /// <summary>
        /// Only stores the instance name; nothing connects until a method below runs, so a bad name
        /// surfaces later as a false result or a log entry.
        /// </summary>
        public DataBase(string ServerName)
        {
            this.ServerName = ServerName;
        }

        /// <summary>
        /// Constructs a database Connection string based on the server
        /// name field, which is then used for all subsequent methods
        /// on this class.
        /// For example:
        /// server=(local)\NetSDK;Trusted_Connection=yes;database=
        /// </summary>
        private string ConnectionString { get {

            // The string ends with "database=" so each caller appends a catalog name, for example
            // "master" or a sample database name; with nothing appended, the login's default
            // database is used.
            return
                "server=" + serverName +
                ";Trusted_Connection=yes" +
                ";database=";
            }
        }

        private string serverName;
        /// <summary>
        /// The name of the SQL Server instance that will be connected to
        /// in subsequent methods.
        /// For example for the local computer its "(local)\InstanceName".
        /// For another machine name it would be "MachineName\InstanceName".
        /// </summary>
        public string ServerName
		{
			get { return serverName; }
			set { serverName = value; }
		}

        /// <summary>
        /// Adds the ASP.NET userId to the SqlServerLogins table under the instance
        /// defined by the ServerName
        /// </summary>
        /// <returns>true if it succeedes otherwise false</returns> 
        public bool AddUserToSqlServer()
        {
            // Starts true so an "already exists" answer from the server still counts as success.
            bool ret = true;
            try {
                // Get userId of the IIS Account used to run ASP.NET (see machine.config for proper
                // user name - by default this is
                //      ASPNET
                // under non-localized operating systems.
                string userId = Environment.MachineName;
                // The account name is built as "MACHINE\ASPNET" from the local machine name, so it
                // only matches the local ASPNET account and not one on another host.
                userId += "\\ASPNET";

                // Create a new SqlConnection that will perform the grant on the server.
                SqlConnection conn = new SqlConnection(ConnectionString + "master");
                // Using a command object, pass the T-SQL command to create the login
			    // note - this also can be accomplished by using SQL-DMO / etc..
			    SqlCommand cmd = new SqlCommand("sp_grantlogin", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                // Add a new parameter to the sp_grantlogin stored procedure that specifies the
                // row to add.
                cmd.Parameters.Add(new SqlParameter("@loginame", SqlDbType.NVarChar));
                cmd.Parameters["@loginame"].Value = userId;

                try {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    Tools.Log("SQL_User_Pass");
                }
                catch(Exception e) {
                    // Error 15025 from sp_grantlogin is treated as informational and keeps the
                    // result true, so running setup twice does not report a failure.
                    if (e is SqlException && ((SqlException) e).Number == 15025){
                        Tools.Log("SQL_User_Info", e);
                    }
                    else {
                        Tools.Log("SQL_User_Fail", e);
                        ret = false;
                    }
                }
                finally {
                    // Closed in finally so a failed Open or ExecuteNonQuery does not leave the
                    // pooled connection open.
                    if (conn.State != ConnectionState.Closed)
                    conn.Close();
                }
            }
			catch {
                // The outer catch covers failures while building the connection or command, such
                // as a malformed connection string, which never reach the inner handlers.
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Adds the ASP.NET accountId to the specified database with access rights to
        /// read and write.
        /// </summary>
        /// <param name="dbase">The name of the database to add the user to.</param>
        /// <returns>True if it succeeds otherwise false.</returns> 
        internal bool AddUserToDatabase(string dbase)
        {
            bool ret = true;
            try {
                // Get userId of the IIS Account used to run ASP.NET (see machine.config for proper
                // user name - by default this is
                //      ASPNET
                // under non-localized operating systems.
                string userId = Environment.MachineName;
                // Must match the login created by AddUserToSqlServer, or sp_grantdbaccess has no
                // login to map.
                userId += "\\ASPNET";

                // Create a new SqlConnection that will perform the grant on the server.
                SqlConnection conn = new SqlConnection(ConnectionString + dbase);
	            
                // Using a command object, pass the T-SQL command to create the database user for the
			    // login and add them to the db_owner database role.
			    // note - this also can be accomplished with SQL-DMO
			    SqlCommand cmd = new SqlCommand("sp_grantdbaccess", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                // Add a new parameter to the sp_grantdbaccess stored procedure that specifies the
			    // row to add.
			    cmd.Parameters.Add(new SqlParameter("@loginame", SqlDbType.NVarChar));
			    cmd.Parameters["@loginame"].Value = userId;

                // Using a command object, pass the T-SQL command to add the user to the  db_owner role
                // This is not absolutely necessary for most of the SDK Samples, but is neccessary when the
                // application will create a database of its own.
                SqlCommand cmdOwner = new SqlCommand("sp_addrolemember", conn);
                cmdOwner.CommandType = CommandType.StoredProcedure;

                // Add a new parameter to the sp_addrolemember stored procedure that specifies the
			    // row to add.
			    cmdOwner.Parameters.Add(new SqlParameter("@rolename", SqlDbType.NVarChar));
                cmdOwner.Parameters.Add(new SqlParameter("@membername", SqlDbType.NVarChar));
                cmdOwner.Parameters["@rolename"].Value = "db_owner";
			    cmdOwner.Parameters["@membername"].Value = userId;
                
                // Attempt to execute the grant.
                try {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    // Role membership runs only after sp_grantdbaccess succeeds, because
                    // sp_addrolemember needs the database user to exist.
                    cmdOwner.ExecuteNonQuery();
                    Tools.Log("Database_User_Pass", dbase);
                }
                catch (Exception e) {
                    // Error 15023 from sp_grantdbaccess is treated as informational. The role
                    // command after it is then skipped, so an existing user keeps whatever roles
                    // it already had.
                    if (e is SqlException && ((SqlException) e).Number == 15023){
                        Tools.Log("Database_User_Info", dbase, e);
                    }
                    else {
                        Tools.Log("Database_User_Fail", dbase, e);
                        ret = false;
                    }
                }
                finally {
                    if (conn.State != ConnectionState.Closed)
                        conn.Close();
                }
            }
			catch {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// This method checks whether the QuickStart database instance exists.
        /// This is done by searching the specified registry key for an
        /// entry, and if one is found it assumes this instance of SQL server
        /// is installed.  The detection for this instance is the SDK instance
        /// "NetSDK".
        /// </summary>
        /// <returns>True if its found otherwise false</returns>
        public bool SQLExists ()
			// return true if SQL has been set up correctly
		{
			try
				// in case we can access registry
			{
				RegistryKey k = null;
				// Only the key's presence is checked; its values are not read, so an empty Setup
				// key still counts as installed.
				k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\NetSDK\Setup");
				if (k == null)
				{
					Tools.Log("SQL_Detect_Fail_0");
					return false;
				}
				else{
					k.Close();
					Tools.Log("SQL_Detect_Pass");
					return true;
				}
			}
			catch (Exception e)
				// in case we can't access registry
			{
				// Any failure to read the registry is reported as "not found", not thrown.
				Tools.Log("SQL_Detect_Fail_1", e);
				return false;
			}
		}

        /// <summary>
        /// Checks whether a specified database already exists
        /// </summary>
        /// <param name="Name">The name of the database to search for</param>
        /// <returns>True if it does exists otherwise false</returns>
        public bool DataBaseExists(string Name)
        {
            bool ret = false;
            try {
                SqlConnection conn = new SqlConnection(ConnectionString + "master");
                SqlCommand cmd = new SqlCommand("select name from sysdatabases", conn);
                try {
                    conn.Open();
                    SqlDataReader r = cmd.ExecuteReader();
                    while(r.Read()) {
                        // The comparison ignores case, and ret stays true once set, so duplicate
                        // names do not matter.
                        if (r.GetString(0).ToLower() == Name.ToLower())
                            ret = true;
                    }
                }
                catch {
                    // A failure to connect or query reports the database as absent, which leads
                    // the caller to try installing it.
                    ret = false;
                }
                finally {
                    if (conn.State != ConnectionState.Closed)
                    conn.Close();
                }
            }
            catch { }

            // Log any databases that are found on the SQL Server instance
            if (ret) {
                Tools.Log("Database_Found_Info", Name);
            }
            return ret;
        }

		public bool InstallDatabase (string sqlScript)
			// install SQL File / sqlScript
		{
			bool ret = true;

			try {
				string SQLExe = string.Empty;
				using(RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\80\Tools\ClientSetup", true))
				{
					// Throws if the ClientSetup key or the SQLPath value is missing; the outer
					// catch turns that into false. The key is also opened for writing, so this
					// needs write access to HKLM.
					SQLExe = key.GetValue("SQLPath").ToString() + @"\Binn";
				}

				// A short path keeps the spaces in the folder name out of the command line built
				// below.
				SQLExe = Tools.GetShortPathName(SQLExe);
				string SetupFolder = QuickStart.ShortSetupDirectory;
				//Build the OSQL Command Arguments
				string cmdLine = "-S " + serverName + " -E -i " + SetupFolder + "\\" + sqlScript;  

				//Setup the process
				ProcessStartInfo psi = new ProcessStartInfo (SQLExe + "\\osql.exe", cmdLine);                  
				///Hide the OSQL window
				psi.WindowStyle = ProcessWindowStyle.Hidden;          
				//Start the Process                  
				Process pr = Process.Start(psi);
				//wait until the process has exited before continuing
				pr.WaitForExit();                 
				//Check for the exit code of the process.
				if (pr.ExitCode == 0) {
					// Success here rests only on osql exiting with 0.
					Tools.Log("Install_Database_Pass", sqlScript);
				}
				else {
					Tools.Log("Install_Database_Fail_0", sqlScript + "/" + pr.ExitCode);
					ret = false;				}
			}
			catch(Exception e) {
				Tools.Log("Install_Database_Fail_1", sqlScript, e);
				ret = false;			}
			return ret;
		}
        
        /// <summary>
        /// Starts the SQL Server instance supplied by running
        /// 'sqlservr.exe -s [InstanceName]'.
        /// </summary>
        /// <param name="InstanceName">The name of the instance</param>
        /// <returns>A process which represents the sqlservr.exe with a complete path </returns>
        public static Process SqlStart(string InstanceName)        
		{
			Process returnProcess = null;

			// open the registry key
			RegistryKey rk = null;
			// If the key is missing, no process starts, nothing is logged, and null is returned
			// after the wait below.
			rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\NetSDK\Setup");

			// ensure there is a registry key
			if (rk != null)
			{				
				// Throws if SQLPath is absent; nothing in this method catches it.
				string path = rk.GetValue("SQLPath").ToString();
				rk.Close();
				string strExeLoc = Path.Combine(path, "Binn");

				// ensure there is a binary
				if (File.Exists(strExeLoc + @"\sqlservr.exe"))
				{
					// in case it's already running or fails
					try
					{
						// run 'sqlservr -s netsdk'
						ProcessStartInfo startInfo = new ProcessStartInfo();
						startInfo.FileName = Tools.GetShortPathName(strExeLoc) + @"\sqlservr.exe";
						// Uses "-c" together with "-s" and the instance name, so the instance runs
						// as a process rather than as the service.
						startInfo.Arguments = "-c -s " + InstanceName;
						startInfo.WindowStyle = ProcessWindowStyle.Hidden;
						returnProcess = Process.Start(startInfo);
						Tools.Log("SQL_Start_Pass");
					}
					catch (Exception e)
					{
						Tools.Log("SQL_Start_Fail_0", e);
					}
				}
				else
				{
					// no SQL Server binary
					Tools.Log("SQL_Start_Fail_1");
				}
			}
			// give the database a chance to start
			System.Threading.Thread.Sleep(10000);
			// The 10 second sleep runs on every path, including when nothing was started, and the
			// returned process may still be starting up.
			return returnProcess;
		}        
        
		/// <summary>
        /// Stops the MSSQL$NetSDK service via System.ServiceProcess.ServiceController.Stop().
        /// </summary>           
		public static void SqlServiceStop()
		{
            // get the controller and the status
			ServiceController sc = new ServiceController(@"MSSQL$NetSDK");
            // Stop is called only when the service is not already stopped, which avoids the
            // exception a stopped service raises.
            if (sc.Status != ServiceControllerStatus.Stopped)
                sc.Stop();
				
			// Polls at most 120 times, 250 ms apart (about 30 seconds), then logs and returns
			// whether or not the service has stopped.
			for(int i=0;(sc.Status != ServiceControllerStatus.Stopped) && i < 120;i++)
		    {
					sc.Refresh();
					System.Threading.Thread.Sleep(250);
			}
			Tools.Log("SQL_Stop_Info");
		}

		/// <summary>
        /// Starts the MSSQL$NetSDK service via System.ServiceProcess.ServiceController.Start().
        /// </summary>
        public static void SqlServiceStart()
		{
            try {
                // get the controller and the status
			    ServiceController sc = new ServiceController(@"MSSQL$NetSDK");
                if (sc.Status != ServiceControllerStatus.Running)
                    sc.Start();
				
				// The same 30 second limit applies; any failure, including a missing service, is
				// swallowed with no log entry.
				for(int i=0;(sc.Status != ServiceControllerStatus.Running) && i < 120;i++)
				{
					sc.Refresh();
					System.Threading.Thread.Sleep(250);
				}
			} catch { }
		}

    	
    }
}
