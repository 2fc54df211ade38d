using System;
using System.DirectoryServices;
using System.Collections;
using System.Runtime.InteropServices;
using System.Reflection;

namespace Samples {

	/// <summary>
	///    IIsIPSecurity class has been added for managed IP Security support, this is not available
	///    elsewhere in the framework.
	/// 
	///    This is a managed wrapper around the COM IIsIPSecurity class
	///    that is found on all IIsWebDirectory and IIsWebVirtualDir
	///    DirectoryEntries.
	///    
	///    Get an instance of this class by constructing it with a
	///    DirectoryEntry object, which was creted with a schema class name
	///    of IIsWebDirectory or IIsWebVirtualDir.  This class must have
	///    a value for the path that already exists on IIS.  The following
	///    is an example of how to construct this class:
	///    
	///    IIsIPSecurity ipSecurity = new IIsIPSecurity(new DirectoryEntry("IIS://localhost/w3svc/1/root/Foo"));
	///    
	///    
	///    Assuming the DirectoryEntry "Foo" already existed in IIS you would
	///    use the ipSecurity object to allow access to two ipAddresses by setting
	///    the GrantByDefault to false, and to the IPGrant collection.
	///    
	///    ipSecurity.GrantByDefault = false
	///    ipSecurity.IPGrant = new ArrayList("192.168.1.1",
	///                                       "192.168.1.2");
	///    ipSecurity.SetInfo();
	/// </summary>
	public class IIsIPSecurity
	{ 
		
		/// <summary>
		/// The entry that receives the updated IPSecurity value; nothing reaches IIS until SetInfo.
		/// </summary>
		private DirectoryEntry	entry;
		private object			ipSecurity;
		private Type			iisIPSecurity;
	
		/// <summary>
		/// The schema check only looks for "iisweb" anywhere in the class name, ignoring case, so
		/// other IIsWeb* classes also pass.
		/// </summary>
		public IIsIPSecurity(DirectoryEntry Entry)
		{
			// Throws ArgumentException before any COM call if the entry is not an IIsWeb class.
			if (Entry.SchemaClassName.ToLower().IndexOf("iisweb") < 0)
				throw new ArgumentException("DirectoryEntry must be of SchemaType IIsWebVirtualDir or IIsWebDirectory");
		
			entry = Entry;
		
			// invoke a method on the orginial DirectoryEntry to get the raw com object
			IntPtr	iUnknown = Marshal.GetIUnknownForObject(entry.Invoke("Get", new object[] { "IPSecurity"}));
		
			// get a Type instance off the COM class
			iisIPSecurity = Type.GetTypeFromCLSID(new Guid("{F3287520-BBA3-11D0-9BDC-00A0C922E703}"));
		
			// bind the raw com object to the Type witch is callable from this class
			ipSecurity = Marshal.GetTypedObjectForIUnknown(iUnknown, iisIPSecurity);
			Marshal.Release(iUnknown);
		}

		/// <summary>
		/// Save the instance of this IIsIPSecurity class.
		/// </summary>
		public void SetInfo()
		{
			// Both steps are needed: Put stages the changed object on the entry, and the entry's
			// SetInfo writes it to the metabase. Setters on this class alone change nothing in
			// IIS.
			entry.Invoke("Put", new object[] {"IPSecurity", ipSecurity});
			entry.Invoke("SetInfo", new object[0]);
		}
	
		/// <summary>
		/// Set GrantByDefault (set to true if IP address are not present in IPDeny).
		/// </summary>
		public bool GrantByDefault
		{
			get
			{
				// The COM value is read through a string, so it must print as "True" or "False"
				// for Parse to succeed.
				return Boolean.Parse(iisIPSecurity.InvokeMember("GrantByDefault", BindingFlags.GetProperty, null, ipSecurity, new object[0]).ToString());
			}
			set
			{
				iisIPSecurity.InvokeMember("GrantByDefault", BindingFlags.SetProperty, null, ipSecurity, new object[] { value });
			}
		}
	
		/// <summary>
		/// Get/Set the IPGrant ArrayList, entries may include IP address, but not domain names.
		/// </summary>
		public ArrayList IPGrant
		{
			get
			{
				// Each get returns a new copy; editing the list has no effect until it is assigned
				// back through the setter.
				return new ArrayList(((ICollection)iisIPSecurity.InvokeMember("IPGrant", BindingFlags.GetProperty, null, ipSecurity, new object[0])));
			}
			set
			{
				// The list is copied into an object[], the array form passed to the COM property;
				// a null value throws here.
				object[]	o = new object[value.Count];
				value.CopyTo(o);
				iisIPSecurity.InvokeMember("IPGrant", BindingFlags.SetProperty, null, ipSecurity, new object[] { o });
			}
		}

		/// <summary>
		/// Get/Set the IPDeny ArrayList, entries may include IP address, but not domain names.
		/// </summary>
		public ArrayList IPDeny
		{
			get
			{
				return new ArrayList(((ICollection)iisIPSecurity.InvokeMember("IPDeny", BindingFlags.GetProperty, null, ipSecurity, new object[0])));
			}
			set
			{
				object[]	o = new object[value.Count];
				value.CopyTo(o);
				iisIPSecurity.InvokeMember("IPDeny", BindingFlags.SetProperty, null, ipSecurity, new object[] { o });
			}
		}
		
		/// <summary>
		/// Get/Set the DomainGrant ArrayList, entries may include domain names and subnetted address (192.168.1.6:255.255.255.192)
		/// </summary>
		public ArrayList DomainGrant
		{
			get
			{
				return new ArrayList(((ICollection)iisIPSecurity.InvokeMember("DomainGrant", BindingFlags.GetProperty, null, ipSecurity, new object[0])));
			}
			set
			{
				object[]	o = new object[value.Count];
				value.CopyTo(o);
				iisIPSecurity.InvokeMember("DomainGrant", BindingFlags.SetProperty, null, ipSecurity, new object[] { o });
			}
		}

		/// <summary>
		/// Get/Set the DomainDeny ArrayList, entries may include domain names and subnetted address (192.168.1.6:255.255.255.192)
		/// </summary>
		public ArrayList DomainDeny
		{
			get
			{
				return new ArrayList(((ICollection)iisIPSecurity.InvokeMember("DomainDeny", BindingFlags.GetProperty, null, ipSecurity, new object[0])));
			}
			set
			{
				object[]	o = new object[value.Count];
				value.CopyTo(o);
				iisIPSecurity.InvokeMember("DomainDeny", BindingFlags.SetProperty, null, ipSecurity, new object[] { o });
			}
		}
	}
}
