using System;

namespace Samples
{
    /// <summary>
    /// XP follows ASPNet as 8; Win2kPro, Win2kSrv and Failed follow as 9, 10 and 11.
    /// </summary>
    public enum	OperatingSystem {Win95 = 1, Win98, WinME, XPPersonal, WinNTSrv, WinNTWks, ASPNet, XP, Win2kPro, Win2kSrv, Failed};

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
