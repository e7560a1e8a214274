// Stand-in for OpenCV's cv::Mat: a frame buffer of rows x cols elements, step bytes a row.
using System;
using System.Runtime.InteropServices;

namespace cv
{
	[StructLayout(LayoutKind.Explicit, Size = 24)]
	internal unsafe struct Mat
	{
		[FieldOffset(0)] internal int rows;
		[FieldOffset(4)] internal int cols;
		[FieldOffset(8)] internal int step;
		[FieldOffset(16)] internal byte* data;

		/// <summary>
		/// Allocates rows x cols elements of elemSize bytes, unless the buffer has that shape already.
		/// </summary>
		internal void create(int rows, int cols, int elemSize)
		{
			if (this.data != null && this.rows == rows && this.cols == cols && this.step == cols * elemSize)
			{
				return;
			}
			this.release();
			this.rows = rows;
			this.cols = cols;
			this.step = cols * elemSize;
			this.data = (byte*)Marshal.AllocHGlobal(rows * this.step);
		}

		internal void release()
		{
			Marshal.FreeHGlobal((IntPtr)this.data);
			this = default(Mat);
		}
	}
}
