/*
 * Four-byte native value type whose copy and destroy hooks hand off to Module1's
 * AssignFrameChangedHandle and FreeFrameChangedHandle.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct NativeValue
{
	[SpecialName]
	public unsafe static void CopyFrom(NativeValue* target, NativeValue* source)
	{
		Module1.AssignFrameChangedHandle(target, source);
	}

	[SpecialName]
	public unsafe static void Destroy(NativeValue* target)
	{
		Module1.FreeFrameChangedHandle(target);
	}
}
