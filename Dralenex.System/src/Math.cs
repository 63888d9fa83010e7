/*
 * Supplies numeric helper functions for scripts in two groups. The Number group returns the bounds
 * of a 32-bit signed integer. The Math group wraps decimal Ceiling, Floor and Round, treating a
 * null argument as zero, and finds the least or greatest item of a list after converting each item
 * to an int.
 */
using System;
using System.Web;
using System.Web.Security;

namespace Dralenex.System {
	[ScriptFunctions ("Number")]
	public static class NumberFunctions {

		[ReturnType ("Number")]
		[ScriptFunctionDocumentation ("")]
		public static ScriptValue MaximumValue () {
			// Returns 2147483647, the largest int.
			return int.MaxValue;
		}

		[ReturnType ("Number")]
		[ScriptFunctionDocumentation ("")]
		public static ScriptValue MinmumValue () {
			// Returns -2147483648, the smallest int.
			return int.MinValue;
		}
	}

	[ScriptFunctions ("Math")]
	public static class MathFunctions {

		[ReturnType ("Number")]
		[ScriptFunctionDocumentation ("Given a number, n, returns the smallest integral value that is greater than or equal to n.  If n is positive, the presence of any fractional component causes a to be rounded to the next highest integer. If n is negative, the rounding operation causes any fractional component of a to be discarded. A null value returns zero.")]
		public static ScriptValue Ceiling (ScriptValue value) {
			return Math.Ceiling (value.AsDecimal () ?? 0);
		}

		[ReturnType ("Number")]
		[ScriptFunctionDocumentation ("Given a number, n, returns the largest integer less than or equal to n. If n is positive, any fractional component is truncated. If n is negative, the presence of any fractional component causes it to be rounded to the smaller integer. A null value returns zero.")]
		public static ScriptValue Floor (ScriptValue value) {
			return Math.Floor (value.AsDecimal () ?? 0);
		}

		[ReturnType ("Number")]
		[ScriptFunctionDocumentation ("Given a list of numbers, returns the least value. A null value list, returns zero.")]
		public static ScriptValue Min (ScriptValue list) {
			if (list.IsNull)
				return 0;
			// The running minimum starts at int.MaxValue, so an empty list returns int.MaxValue.
			// Null items count as zero, so the list 5, null gives 0.
			int min = int.MaxValue;
			foreach (ScriptValue value in list.AsList ()) {
				int v = value.AsInt () ?? 0;
				if (v < min)
					min = v;
			}
			return min;
		}

		[ReturnType ("Number")]
		[ScriptFunctionDocumentation ("Given a list of numbers, returns the greatest value. A null value list, returns zero.")]
		public static ScriptValue Max (ScriptValue list) {
			if (list.IsNull)
				return 0;
			// Mirrors Min: the start value int.MinValue is what an empty list returns, and null
			// items count as zero, so the list -5, null gives 0.
			int max = int.MinValue;
			foreach (ScriptValue value in list.AsList ()) {
				int v = value.AsInt () ?? 0;
				if (v > max)
					max = v;
			}
			return max;
		}

		[ReturnType ("Number")]
		[ScriptFunctionDocumentation ("Given a decimal value (d) and number of decimal places (n), returns the decimal value rounded to a specified number of fractional digits.If the value of the first digit in d to the right of the decimal position represented by the decimals parameter n is 5, the digit in the decimals position is rounded up if it is odd, or left unchanged if it is even. That is, if the digit to be rounded is exactly half way between the lower and higher digts, it is rounded towards the even number. If the precision of d is less than the decimals n, d is returned unchanged. This kind of rounding is sometimes called rounding to nearest, or banker's rounding.")]
		public static ScriptValue Round (ScriptValue value, ScriptValue decimals) {
			// Math.Round throws ArgumentOutOfRangeException when the digit count is outside 0 to
			// 28; a null count rounds to a whole number.
			return Math.Round (value.AsDecimal () ?? 0M, decimals.AsInt () ?? 0);
		}
	}

}
