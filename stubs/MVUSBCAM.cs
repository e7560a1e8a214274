// Stand-in for the camera's gyro sensor SDK (MVUSBCAM), a device library: the report that its
// callback hands to Module1.OnGyroInfoReceived, kept whole by the recorder, and the orientation
// quaternion (w, x, y, z floats, w first) that Module1.Conjugate works on.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit, Size = 32)]
internal struct MVUSBCAM_GYRO_INFO
{
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
internal struct Quaternion
{
}
