using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Diagnostics;
using System.Windows.Forms;
 
using Microsoft.Win32;
using System.DirectoryServices;

namespace Samples
{
	/// <summary>
	/// Summary description for QuickStart.
	/// </summary>
	public sealed class QuickStart
	{
        #region Constructor
        /// <summary>
        /// Private so the class is used only through its static members.
        /// </summary>
        private QuickStart() {}
		#endregion

        public static bool SourceView() {
		
			bool ret = true;
			try {
				// open web.config
				XmlDocument xd = new XmlDocument();
				// The file is loaded and saved through the short path, but the value written is
				// the long path.
				xd.Load(ShortQuickStartDirectory + @"\web.config");
				
				//change sourceview path to QuickStart/Source
				XmlNode node = xd.SelectSingleNode( "descendant::system.web/sourceview/add" );
				// Throws if the sourceview/add node or its value attribute is missing; the catch
				// logs this and returns false.
				node.Attributes["value"].Value = QuickStartDirectory;
					
				xd.Save(ShortQuickStartDirectory + @"\web.config");
				Tools.Log("QS_Web_Config_Pass", ShortQuickStartDirectory + @"\web.config");
			}
			catch (Exception e){
				Tools.Log("QS_Web_Config_Fail", ShortQuickStartDirectory + @"\web.config", e);
				ret = false;
			}
			return ret;
		}
		
        private static string GetNetSamplePath() {
            return Environment.GetEnvironmentVariable("NetSamplePath");
        }

		public static bool DeleteVirtualDirectories() {
			// Ensure there is IIS, or cease operation
			if (!IISExists())
				return false;

			bool ret = true;
			
			try {
                DirectoryEntry iisroot = new DirectoryEntry("IIS://localhost/w3svc/1/root");
                DirectoryEntry quickStart = iisroot.Children.Find("QuickStart", "IIsWebVirtualDir");							
				// Find throws if the QuickStart entry is absent, so the Delete call is skipped and
				// a removal failure is logged.
				iisroot.Invoke("Delete", new object[] {"IIsWebVirtualDir", "QuickStart"});
				Tools.Log("IIS_VRoot_Remove_Pass", "QuickStart");
			}
			catch (Exception e) {
				Tools.Log("IIS_VRoot_Remove_Fail", "QuickStart", e);
				ret = false;
			}			
			return ret;
		}

        /// <summary>
        /// This method checks whether IIS exists on this system
        /// </summary>
        /// <returns>True if it exists otherwise returns False</returns>
        public static bool IISExists() {
            bool bExists = false;
            try {
                // Also checks that site 1 has a root; a failure to bind counts as "no IIS".
                bExists = DirectoryEntry.Exists("IIS://localhost/w3svc/1/root");
            }
            catch { }
            if (!bExists)
                Tools.Log("IIS_Detect_Fail");
            return bExists;
        }

        /// <summary>
        /// This method Creates the QuickStart and QuickStart\WindowsAuth virtual 
		/// directories in IIS.
        /// </summary>
		/// <param name="waitWindow">Update waitwindow progress meter.</param>
        /// <returns></returns>
        public static bool CreateVirtualDirectories(WaitWindow waitWindow) {
			// Ensure there is IIS, or cease operation
			if (!IISExists())
				return false;
			
			bool		ret = true;
			string		path = string.Empty;
						
			try {
				// read the xml document
				XPathNodeIterator root = Tools.ReadXmlIni(ShortSetupDirectory + @"\Setup.xml", "Setup/VirtualDirectory/Item");
				
				// create the virtual directories
				int percent=0;
                
				while(root.MoveNext()) {                    
					// Update the 'Wait' dialog progress meter
					path = root.Current.GetAttribute("Path", root.Current.NamespaceURI);
					// Paths without "quickstart" keep only the last segment after the final
					// backslash as the virtual name. For example "Tutorials\Foo" gives "Foo",
					// while QuickStart paths keep their full relative form.
					if(path.ToLower().IndexOf("quickstart") == -1)
						path = path.Substring(path.LastIndexOf (@"\") + 1);
					if (waitWindow != null)
					{
                        // The progress meter starts at 20 and rises by half a point per item, so
                        // 10 items move it from 20 to 24.5, using integer division.
                        waitWindow.Invoke(new WaitWindow.ChangeProgressMeter
                            (waitWindow.ChangeProgressMeterStatus), new object[1] {20 + percent/2});
						percent++;
					}
					// CreateVRoot is placed first so every item is attempted even after an earlier
					// failure; ret ends false if any item fails.
					ret = CreateVRoot(root.Current.GetAttribute("FriendlyName", root.Current.NamespaceURI),path, SamplesDirectory + @"\" + root.Current.GetAttribute("Path", root.Current.NamespaceURI)) && ret;
				}
			}
			catch (Exception e) {
				Tools.Log("IIS_VRoot_Create_Global_Fail", e);
				ret = false;
			}
			return ret;
		}

		/// <summary>
		/// Creates Virtual Directory with anonymous access unless the Virtual Directory
		/// that is passed to this method has "WindowsAuth" in the name.
		/// </summary>
        /// <param name="Name"></param>
        /// <param name="VRootVirtualPath"></param>
        /// <param name="VRootPhysicalPath"></param>
        /// <returns></returns>
        private static bool CreateVRoot(string Name, string VRootVirtualPath, string VRootPhysicalPath)
		{
			bool ret = true;
            try {
                DirectoryEntry iisroot = new DirectoryEntry("IIS://localhost/w3svc/1/root");
                DirectoryEntry vroot, newChild;					

				//remove the virtual directory if it already exists
				try{
					vroot = iisroot.Children.Find(VRootVirtualPath, "IIsWebVirtualDir");
					// Any existing directory of the same name is deleted first, so a rerun
					// recreates it with these settings; a missing one makes Find throw and the
					// delete is skipped.
					iisroot.Invoke("Delete", new object[] {"IIsWebVirtualDir",VRootVirtualPath});}
				catch{}

                // create the virtual directory
                newChild = iisroot.Children.Add(VRootVirtualPath, "IIsWebVirtualDir");                    
                // Committed before properties are set so the entry exists in the metabase before
                // they are written.
                newChild.CommitChanges();
                // set the basic attributes of the virtual directory
                newChild.Properties["AccessWrite"][0] = false;
                newChild.Properties["AccessRead"][0] = true;
                newChild.Properties["ContentIndexed"][0] = false;
                newChild.Properties["EnableDefaultDoc"][0] = true;
                newChild.Properties["AccessScript"][0] = true;
                newChild.Properties["KeyType"][0] = "IIsWebVirtualDir";
                newChild.Properties["EnableDirBrowsing"][0] = false;
                newChild.Properties["AppFriendlyName"][0] = Name; 
                newChild.Properties["Path"][0] = VRootPhysicalPath;
				 
                // set the windows authentication flag, default is 
				// application protection (low) along with the authentication 
				// model that we are using.
                if (VRootVirtualPath.ToLower().IndexOf("windowsauth") >= 0)
                {
					// Disable anonymous access for the WindowsAuth sample,
					// leaving Basic and Windows Integrated authentication.
                    newChild.Properties["AuthAnonymous"][0] = false;
                    newChild.Properties["AuthBasic"][0] = true;
                    newChild.Properties["AuthNTLM"][0] = true;
                }
                else
                {
					// Set Anonymous as the default authentication for 
					// all of the the samples.
					// backup Basic then Windows Intergrated if
					// anonymous access is denied
                    newChild.Properties["AuthAnonymous"][0] = true;
                    newChild.Properties["AuthBasic"][0] = true;
                    newChild.Properties["AuthNTLM"][0] = true;
                }
                // Commits the settings before the IP restriction step, which needs the entry to
                // already exist.
                newChild.CommitChanges();

                // disable the QuickStart directory from outside access
                if (Name.ToLower() == "quickstart") {
                    IIsIPSecurity ipSecurity = new IIsIPSecurity(newChild);
                    ipSecurity.GrantByDefault = false;
                    ArrayList ipGrant = ipSecurity.IPGrant;
                    string loopback = "127.0.0.1, 255.255.255.255";
                    // Both spaced and unspaced forms are checked so a rerun does not add a
                    // duplicate entry.
                    if (!ipGrant.Contains(loopback) && !ipGrant.Contains(loopback.Replace(" ","")))
                        ipGrant.Add(loopback);
                    ipSecurity.IPGrant = ipGrant;
                    ipSecurity.SetInfo();
                }

                // Application Protection - LOW (IIS process)
                newChild.Invoke("AppCreate", new object[]{true});
				
                newChild.CommitChanges();
                newChild.CommitChanges();
                newChild.Dispose();
                iisroot.Dispose();
				Tools.Log("IIS_VRoot_Create_Pass", VRootVirtualPath);
            }
            catch(Exception e) {
                Tools.Log("IIS_VRoot_Create_Fail", VRootVirtualPath, e);
                ret = false;
            }
			return ret;
		}

		public static void RunRegisterBatch()
		{
			// The batch file is optional; if it is absent, nothing runs and nothing is logged.
			string batPath = ShortSetupDirectory + @"\RegQS.bat";
			if(File.Exists(batPath))
			{
				try{
					ProcessStartInfo psi = new ProcessStartInfo(batPath);
                    psi.Arguments = ShortSamplesDirectory;
					psi.WindowStyle = ProcessWindowStyle.Hidden;                  
					using(Process pr = Process.Start(psi))
					{
                        // Waits at most 20 seconds, and success is logged even if the script is
                        // still running or failed.
                        pr.WaitForExit ( 20000 );
						Tools.Log("QS_Register_Bat_Pass");
					}
				}
				catch(Exception e)
				{
					Tools.Log("QS_Register_Bat_Fail", e);
				}
			}
		}

		/// <summary>
		/// Installs the QuickStart databases and gives the ASP.NET user access to them.
		/// </summary>
		public static bool AddQuickStartDataBases(WaitWindow waitWindow) 
		{
			bool		ret = true;			
						
			// Create a helper class to connect to the database
			DataBase db = new DataBase("(local)\\NetSDK");			
			
			try{
				// Read the default database file path
				RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\NetSDK\Setup");			
				// Throws if the NetSDK setup key is missing; the outer catch logs this and returns
				// false.
				string path = System.IO.Path.Combine((string)rk.GetValue("SQLDataRoot"), "Data");
				rk.Close();

				// Add the OS user to the SQLServer logins Table
				db.AddUserToSqlServer ();

				// Read the new database values from the setup file
				XPathNodeIterator root = Tools.ReadXmlIni(ShortSetupDirectory + @"\Setup.xml", "Setup/DataBase/Item");
				
				// Add a databases to the server
				int percent=0;
				while(root.MoveNext()) {
					
					// Update the 'Wait' dialog progress meter
					if (waitWindow != null) {
                        waitWindow.Invoke(new WaitWindow.ChangeLabelText
                            (waitWindow.ChangeStatusLabelText), new object[1] { Tools.ReadResource("DB_Create") +
                                 root.Current.GetAttribute("Name", root.Current.NamespaceURI)});
                        
                        // The meter rises 10 points per database from 50, so a fifth database
                        // already reaches 90.
                        waitWindow.Invoke(new WaitWindow.ChangeProgressMeter
                            (waitWindow.ChangeProgressMeterStatus), new object[1] {50 + 10*percent});
						percent++;
					}
					
					// Check whether the database already exists under the given name
					if (!db.DataBaseExists(root.Current.GetAttribute("Name", root.Current.NamespaceURI)))
						// Check whether the default data files exist. If they don't then the database
						// has been deleted (Perhaps not intentionally) and we don't want to install 
						// a new database over it.
						if (!File.Exists(System.IO.Path.Combine(path, root.Current.GetAttribute("DefaultData", root.Current.NamespaceURI))) 
							&& !File.Exists(System.IO.Path.Combine(path, root.Current.GetAttribute("DefaultLog", root.Current.NamespaceURI))))
							ret = db.InstallDatabase (root.Current.GetAttribute("Script", root.Current.NamespaceURI)) && ret;
						else {
							Tools.Log("QS_Database_File_Exists", 
								root.Current.GetAttribute("Name", root.Current.NamespaceURI) + " " + Tools.ReadResource("QS_Database_Not_Create"));
							ret = false;
						}

					// Give the asp.net user access rights to the databse
					db.AddUserToDatabase(root.Current.GetAttribute("Name", root.Current.NamespaceURI));
				}				
			}
			catch (Exception e) {
				Tools.Log("QS_Database_Global_Fail", e);
				ret = false;
			}
			return ret;
		}
			
		public static bool AddNetSamplePath()
		{	
			bool		ret = true;
			try
			{
				string oldpath = GetNetSamplePath();
				// The variable is written only when it differs, so running this again leaves it
				// alone.
				if (oldpath != ShortSamplesDirectory)
				{
					// Add NetSamplePath
                    Tools.SetEnvironmentVariable("NetSamplePath", ShortSamplesDirectory);
				}
				Tools.Log("QS_NetSamplePath_Add_Pass");
			}
			catch (Exception e) {
				Tools.Log("QS_NetSamplePath_Add_Fail", e);
				ret = false;
			}
			return ret;
		}

        public static bool DeleteNetSamplePath() {
            bool ret = true;
            try {
                string oldpath = GetNetSamplePath();
                // Deletes only when the variable is set to a non-empty value; the pass message is
                // logged either way.
                if (oldpath != "" && oldpath != null)
                    Tools.DeleteEnvironmentVariable("NetSamplePath");
                Tools.Log("QS_NetSamplePath_Remove_Pass", SetupDirectory);
            }
            catch { ret = false; }
            return ret;
        }
		
		public static bool SwapScaffoldingPage(string SourceFile, string DestinationFile)
		{
			bool	ret = true;
			try
			{			
				string sourcePath = Path.Combine(ShortSamplesDirectory,SourceFile);
				string destPath = Path.Combine(ShortSamplesDirectory,DestinationFile);			
				// Overwrites the destination; both names are relative to the short samples
				// directory.
				File.Copy(sourcePath, destPath, true);
				Tools.Log("SDK_Scaffolding_Pass", DestinationFile + "/" + SourceFile);
			}
			catch(Exception e)
			{
				Tools.Log("SDK_Scaffolding_Fail", DestinationFile + "/" + SourceFile, e);
				ret = false;
			}
			return ret;
		}

        public static string SDKDirectory
		{
			get{
                using (RegistryKey netKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework", false)) {
                        // Throws if the .NETFramework key or sdkInstallRoot is missing; every path
                        // property below depends on this.
                        return netKey.GetValue("sdkInstallRoot").ToString();
                }
			}
		}

		public static string SamplesDirectory
		{
			get{
				return Path.Combine(SDKDirectory, "Samples");
			}
		}

		public static string QuickStartDirectory
		{
			get{
                return Path.Combine(SamplesDirectory, "QuickStart");
			}
		}

		public static string SetupDirectory
		{
			get{
				return Path.Combine(SamplesDirectory, "Setup");
			}
		}		
	
		public static string ShortSDKDirectory
		{
			get{
                try {
                    return Tools.GetShortPathName(SDKDirectory);
                }catch(Exception e) {
					Tools.Log("SDK_Directory_Fail", "ShortSDKDirectory", e);					
					// Logs and then rethrows, so callers see the failure as an exception.
					throw e;
                }
    		}
		}
		
		public static string ShortSamplesDirectory
		{
			get{
                try {
                    return Tools.GetShortPathName(SamplesDirectory);
                }catch(Exception e) {
					Tools.Log("SDK_Directory_Fail", "ShortSamplesDirectory", e);					
					throw e;
                }
    		}
		}
		
        public static string ShortQuickStartDirectory
		{
			get{
                try {
                    return Tools.GetShortPathName(QuickStartDirectory);
                }catch(Exception e) {
					Tools.Log("SDK_Directory_Fail", "ShortQuickStartDirectory", e);					
					throw e;
                }
    		}
		}

		public static string ShortSetupDirectory
		{
			get{
                try {
                    return Tools.GetShortPathName(SetupDirectory);
                }catch(Exception e) {					
					// The exit request is queued before logging and rethrowing, so setup stops
					// once the caller returns to the message loop.
					Application.Exit();					
					Tools.Log("SDK_Directory_Fail", "ShortSetupDirectory", e);					
					throw e;
                }
    		}
		}
	}
}
