/*
 * Checks native helpers on hand-picked inputs whose results can be worked out by hand.
 */
using System;
using Xunit;

namespace RalleTra.Tests
{
	public unsafe class Module1Tests
	{
		[Fact]
		public void AddOneSecondCarriesUpToTheDayOnly()
		{
			_SYSTEMTIME time = new _SYSTEMTIME { wYear = 2026, wMonth = 12, wDayOfWeek = 4, wDay = 31, wHour = 23, wMinute = 59, wSecond = 59, wMilliseconds = 500 };
			// 23:59:59.500 plus one second gives 00:00:00 on day 32: milliseconds are cleared and
			// the carry stops at the day, leaving month, year and weekday as they were.
			Module1.AddOneSecond(&time);
			Assert.Equal("2026-12-32 (4) 00:00:00.0", Format(time));
			time.wHour = 10;
			time.wMinute = 20;
			time.wSecond = 30;
			Module1.AddOneSecond(&time);
			Assert.Equal("2026-12-32 (4) 10:20:31.0", Format(time));
		}

		private static string Format(_SYSTEMTIME t)
		{
			return string.Format("{0}-{1}-{2} ({3}) {4:D2}:{5:D2}:{6:D2}.{7}", t.wYear, t.wMonth, t.wDay, t.wDayOfWeek, t.wHour, t.wMinute, t.wSecond, t.wMilliseconds);
		}

		[Fact]
		public void RotationsAboutTheAxesAreRightHandedAndKeepTheAxis()
		{
			float rad = (float)(Math.PI / 2);
			float x = 5f, y = 1f, z = 0f;
			// A quarter turn about X moves y into z, about Y moves x into negative z, and about Z
			// moves x into y; the coordinate on the axis stays 5.
			Module1.RotateX(&x, &y, &z, rad);
			AssertPoint(5f, 0f, 1f, x, y, z);
			x = 1f; y = 5f; z = 0f;
			Module1.RotateY(&x, &y, &z, rad);
			AssertPoint(0f, 5f, -1f, x, y, z);
			x = 1f; y = 0f; z = 5f;
			Module1.RotateZ(&x, &y, &z, rad);
			AssertPoint(0f, 1f, 5f, x, y, z);
		}

		private static void AssertPoint(float expectedX, float expectedY, float expectedZ, float x, float y, float z)
		{
			Assert.Equal(expectedX, x, 5);
			Assert.Equal(expectedY, y, 5);
			Assert.Equal(expectedZ, z, 5);
		}

		[Fact]
		public void RotateMultipliesTheOldPointByTheMatrixRows()
		{
			cv.Mat matrix = default(cv.Mat);
			matrix.create(3, 3, sizeof(float));
			for (int i = 0; i < 9; i++)
			{
				((float*)matrix.data)[i] = i + 1;
			}
			float x = 1f, y = 10f, z = 100f;
			// With rows 1 2 3, 4 5 6, 7 8 9 and the point (1, 10, 100), each result is one row
			// dotted with the point, e.g. 1 + 20 + 300 = 321.
			Module1.Rotate(&x, &y, &z, &matrix);
			matrix.release();
			AssertPoint(321f, 654f, 987f, x, y, z);
		}

		[Fact]
		public void ToSystemGuidKeepsTheWindowsByteOrder()
		{
			_GUID guid;
			for (int i = 0; i < 16; i++)
			{
				((byte*)&guid)[i] = (byte)i;
			}
			// The first three GUID fields are little-endian, so their bytes read reversed in the
			// string while the last eight keep their order.
			Assert.Equal(new Guid("03020100-0504-0706-0809-0a0b0c0d0e0f"), Module1.ToSystemGuid(&guid));
		}
	}
}
