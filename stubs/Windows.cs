// Stand-in for the Windows SDK structures that the native code names: SYSTEMTIME and GUID.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit, Size = 16)]
internal struct _SYSTEMTIME
{
	[FieldOffset(0)] internal ushort wYear;
	[FieldOffset(2)] internal ushort wMonth;
	[FieldOffset(4)] internal ushort wDayOfWeek;
	[FieldOffset(6)] internal ushort wDay;
	[FieldOffset(8)] internal ushort wHour;
	[FieldOffset(10)] internal ushort wMinute;
	[FieldOffset(12)] internal ushort wSecond;
	[FieldOffset(14)] internal ushort wMilliseconds;
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
internal struct _GUID
{
}
