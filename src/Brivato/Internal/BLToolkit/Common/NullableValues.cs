/*
 * Holds one public static default value per primitive and common value type: zero, false, '\0',
 * the MinValue of DateTime, TimeSpan and DateTimeOffset, Guid.Empty or string.Empty. The fields
 * are mutable statics, so an assignment anywhere changes the value every reader sees across the
 * process. The unsigned types and SByte are marked as not CLS-compliant.
 */
using System;

#pragma warning disable 1591

namespace Brivato.Internal.BLToolkit.Common
{
	internal static class Configuration
	{
		public static class NullableValues
		{
			public static Int32          Int32          = 0;
			public static Double         Double         = 0;
			public static Int16          Int16          = 0;
			public static Boolean        Boolean        = false;

			[CLSCompliant(false)] public static SByte  SByte  = 0;

			public static Int64          Int64          = 0;
			public static Byte           Byte           = 0;

			[CLSCompliant(false)] public static UInt16 UInt16 = 0;
			[CLSCompliant(false)] public static UInt32 UInt32 = 0;
			[CLSCompliant(false)] public static UInt64 UInt64 = 0;

			public static Single         Single         = 0;
			public static Char           Char           = '\0';
			public static DateTime       DateTime       = DateTime.MinValue;
			public static TimeSpan       TimeSpan       = TimeSpan.MinValue;
			public static DateTimeOffset DateTimeOffset = DateTimeOffset.MinValue;
			public static Decimal        Decimal        = 0;
			public static Guid           Guid           = Guid.Empty;
			public static String         String         = string.Empty;
		}
	}
}
