using System;

namespace SilkSharp
{
	public static class Extensions
	{
		/// <summary>
		/// Limits the value to the range from min to max, both included.
		/// </summary>
		public static Int32 Clamp(this Int32 value, Int32 min, Int32 max) => Math.Min(Math.Max(value, min), max);
	}
}
