using System;

namespace Samples
{
    /// <summary>
    /// XP = 7 gives XP the same value as ASPNet; Win2kPro, Win2kSrv and Failed follow as 8, 9 and
    /// 10.
    /// </summary>
    public enum	OperatingSystem {Win95 = 1, Win98, WinME, XPPersonal, WinNTSrv, WinNTWks, ASPNet, XP = 7, Win2kPro, Win2kSrv, Failed};

	internal enum PlatformId : uint
	{
		Win32s = 0,
		Windows_9x_Kernel = 1,
		Windows_NT_Kernel = 2
	}

	internal enum ProductType : byte
	{
		Windows_Workstation = 1,
		Windows_Domain_Controller = 2,
		Windows_Server = 3
	}
}
