/*
 * Implements the list functions that scripts call under the "List" group. Each function takes and
 * returns ScriptValue, so arguments come straight from the script runtime and results go straight
 * back to it. Most functions first return a neutral result on a null list (Null, false, 0 or -1),
 * then convert it with AsList and walk the items in order. Matching uses ScriptValue.Equals and
 * ordering uses ScriptValue.Compare. The two Map variants send each item to
 * TemplateInterpreter.ExecuteUrl through one Url whose query string is rewritten for every item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralenex.System
{
	[ScriptFunctions("List")]
	public static class ListFunctions
	{
		[ScriptFunctionDocumentation("Given a list or a variable set of values, returns the first non-null value or null if all values are null.")]
		public static ScriptValue Coalesce(ScriptValue[] values)
		{
			// Two or more arguments are scanned directly, while a single non-null argument is
			// treated as the list to scan, so Coalesce(x) with x = [null, 5, 7] returns 5; no
			// arguments, a null array or one null argument all fall through to Null.
			if (values != null && values.Length > 1)
			{
				foreach (ScriptValue value in values)
				{
					if (!value.IsNull)
					{
						return value;
					}
				}
			}
			else if (values != null && values.Length == 1 && !values[0].IsNull)
			{
				foreach (ScriptValue value in values[0].AsList())
				{
					if (!value.IsNull)
					{
						return value;
					}
				}
			}

			return ScriptValue.Null;
		}

		[BuiltIn(BuiltInFunction.ListContains)]
		[ReturnType("Boolean")]
		[ScriptFunctionDocumentation("Given a list and a value, returns true if the list contains the value.")]
		public static ScriptValue Contains(ScriptValue list, ScriptValue value)
		{
			if (list.IsNull)
			{
				return false;
			}

			// Each item is compared with ScriptValue.Equals and the scan stops at the first match,
			// so a null list answers false instead of failing in AsList.
			foreach (ScriptValue item in list.AsList())
			{
				if (item.Equals(value))
				{
					return true;
				}
			}
			
			return false;
		}

		[ScriptFunctionDocumentation("Given a list and one or more values, returns true if the list contains any of the values.")]
		[ReturnType("Boolean")]
		public static ScriptValue ContainsAny(ScriptValue list, ScriptValue[] values)
		{
			if (list.IsNull)
			{
				return false;
			}

			// List items form the outer loop and candidate values the inner one, so the work grows
			// as items times values, and it stops at the first pair that matches.
			foreach (ScriptValue item in list.AsList())
			{
				foreach (ScriptValue value in values)
				{
					if (item.Equals(value))
					{
						return true;
					}
				}
			}

			return false;
		}

		[ScriptFunctionDocumentation("Given a list, returns the number of items in the list.")]
		[BuiltIn(BuiltInFunction.ListCount)]
		[ReturnType("Number")]
		public static ScriptValue Count(ScriptValue list)
		{
			// A null list counts as empty and gives 0.
			if (list.IsNull)
			{
				return 0;
			}

			return list.AsList().Count;
		}
		
		[ScriptFunctionDocumentation("Given a list and a character, returns a list with each item delimited by the character. If a list item contains the delimiter, the delimiter is doubled.")]
		public static ScriptValue Delimit(ScriptValue list, ScriptValue delimiter)
		{
			if (list.IsNull)
			{
				return ScriptValue.Null;
			}

			List<ScriptValue> result = new List<ScriptValue>();
			// The delimiter is placed on both sides of each item like a quote, and a null
			// delimiter falls back to a single quote; with the default, the item O'Brien becomes
			// 'O''Brien', and an item whose string form is null becomes ''.
			string quote = delimiter.AsString() ?? "'";
			
			foreach (ScriptValue item in list.AsList())
			{
				result.Add(quote + (item.AsString() ?? "").Replace(quote, quote + quote) + quote);
			}

			return result;
		}
	
		[ScriptFunctionDocumentation("Given a list, returns the first item in the list.")]
		public static ScriptValue First(ScriptValue list)
		{
			// An empty list returns Null here, so the index below is never taken on an empty list.
			if (list.IsNull || list.AsList().Count == 0)
			{
				return ScriptValue.Null;
			}
			else
			{
				return list.AsList()[0];
			}
		}

		[ScriptFunctionDocumentation("Given a list and a value, returns the zero-based index of the item in the list, or -1 if the list does not contain the value.")]
		[BuiltIn(BuiltInFunction.ListIndexOf)]
		[ReturnType("Number")]
		public static ScriptValue IndexOf(ScriptValue list, ScriptValue value)
		{
			if (list.IsNull)
			{
				return -1;
			}

			// The counter starts at -1 and is raised before each comparison, so the first item is
			// index 0; searching [a, b, c] for b gives 0 for a, then returns 1 at b.
			int index = -1;

			foreach (ScriptValue item in list.AsList())
			{
				++index;

				if (item.Equals(value))
				{
					return index;
				}
			}

			return -1;
		}

		[ScriptFunctionDocumentation("Given a list and a zero-based index, returns the item in the list at the index.")]
		[BuiltIn(BuiltInFunction.ListItemAt)]
		public static ScriptValue ItemAt(ScriptValue list, ScriptValue index)
		{
			if (list.IsNull)
			{
				return ScriptValue.Null;
			}

			// A null or non-integer index counts as 0 and returns the first item, while a negative
			// index or one past the end never equals i, so the loop finishes and Null is returned.
			int i = 0, at = index.AsInt() ?? 0;

			foreach (ScriptValue item in list.AsList())
			{
				if (i == at)
				{
					return item;
				}
				else
				{
					++i;
				}
			}

			return ScriptValue.Null;
		}

		[ScriptFunctionDocumentation("Given a list, returns the last item in the list.")]
		public static ScriptValue Last(ScriptValue list)
		{
			if (list.IsNull || list.AsList().Count == 0)
			{
				return ScriptValue.Null;
			}
			else
			{
				return list.AsList()[list.AsList().Count - 1];
			}
		}

		[ScriptFunctionDocumentation("Given a key, a list of keys, and a list of values, returns the item in the values list that has the same index as the key in the keys list.")]
		public static ScriptValue Lookup(ScriptValue key, ScriptValue keys, ScriptValue values)
		{
			if (keys.IsNull || values.IsNull)
			{
				return ScriptValue.Null;
			}

			// i tracks the position of the current key, and the value at that same position in
			// values is returned for the first matching key; key b with keys [a, b] and values [1,
			// 2] gives 2.
			int i = 0;

			foreach (ScriptValue k in keys.AsList())
			{
				if (k.Equals(key))
				{
					return values.AsList()[i];
				}
				else
				{
					++i;
				}
			}

			return ScriptValue.Null;
		}
		
		public static ScriptValue Map(ScriptFunctionContext context, ScriptValue list, ScriptValue url, ScriptValue parameterName)
		{
			if (list.IsNull || url.IsNull)
			{
				return ScriptValue.Null;
			}

			List<ScriptValue> result = new List<ScriptValue>();
			// One Url instance is reused, so each pass overwrites the parameter set by the
			// previous pass before executing, and the results are collected in list order.
			Url u = url.AsUrl();

			for (int i = 0; i < list.AsList().Count; i++)
			{
				ScriptValue item = list.AsList()[i];
				
				u.QueryString[parameterName.AsString()] = item.AsString();
				result.Add(TemplateInterpreter.ExecuteUrl(context, u));
			}

			return result;
		}

		public static ScriptValue Map2(ScriptFunctionContext context, ScriptValue list1, ScriptValue list2, ScriptValue url, ScriptValue parameterName1, ScriptValue parameterName2)
		{
			if (list1.IsNull || list2.IsNull || url.IsNull)
			{
				return ScriptValue.Null;
			}

			List<ScriptValue> result = new List<ScriptValue>();
			Url u = url.AsUrl();

			// Items are paired by position, and the loop length comes from list1 only.
			for (int i = 0; i < list1.AsList().Count; i++)
			{
				ScriptValue item1 = list1.AsList()[i];
				ScriptValue item2 = list2.AsList()[i];
				
				u.QueryString[parameterName1.AsString()] = item1.AsString();
				u.QueryString[parameterName2.AsString()] = item2.AsString();
				
				result.Add(TemplateInterpreter.ExecuteUrl(context, u));
			}

			return result;
		}

		[ScriptFunctionDocumentation("Given a list, returns the maximum value of the items in the list.")]
		public static ScriptValue Max(ScriptValue list)
		{
			if (list.IsNull || list.AsList().Count == 0)
			{
				return ScriptValue.Null;
			}

			List<ScriptValue> l = list.AsList();
			// Compare with ">" decides the winner, and a result whose AsBool is null counts as not
			// greater, so items that cannot be compared leave the current maximum in place; on
			// ties the earliest item is kept, so [3, 9, 9] keeps the first 9.
			ScriptValue max = l[0];

			for (int i = 0; i < l.Count; i++)
			{
				if (ScriptValue.Compare(l[i], max, ">").AsBool() ?? false)
				{
					max = l[i];
				}
			}

			return max;
		}

		[ScriptFunctionDocumentation("Given a list, returns the minimum value of the items in the list.")]
		public static ScriptValue Min(ScriptValue list)
		{
			if (list.IsNull || list.AsList().Count == 0)
			{
				return ScriptValue.Null;
			}

			List<ScriptValue> l = list.AsList();
			ScriptValue min = l[0];

			for (int i = 0; i < l.Count; i++)
			{
				// This mirrors Max with "<": on ties the earliest item is kept, and comparisons
				// that give no boolean are ignored.
				if (ScriptValue.Compare(l[i], min, "<").AsBool() ?? false)
				{
					min = l[i];
				}
			}

			return min;
		}
		
		[ScriptFunctionDocumentation("Given a list as a comma-delimited string value, returns the list of values in the string.")]
		public static ScriptValue Parse(ScriptValue value)
		{
			if (value.IsNull)
			{
				return ScriptValue.Null;
			}

			List<string> result = new List<string>();

			// Each comma-separated piece is trimmed and empty pieces are kept, so "a, b ,,c" gives
			// ["a", "b", "", "c"]; the List<string> becomes a ScriptValue on return.
			foreach (string item in value.AsString().Split(','))
			{
				result.Add(item.Trim());
			}

			return result;
		}

		[ScriptFunctionDocumentation("Given a list and one or more values, returns the list with the values removed.")]
		public static ScriptValue Remove(ScriptValue list, ScriptValue[] values)
		{
			if (list.IsNull)
			{
				return ScriptValue.Null;
			}

			List<ScriptValue> result = new List<ScriptValue>();

			// Order is kept and every occurrence of any listed value is dropped, so removing 2
			// from [1, 2, 3, 2] gives [1, 3].
			foreach (ScriptValue item in list.AsList())
			{
				bool remove = false;

				foreach (ScriptValue value in values)
				{
					if (item.Equals(value))
					{
						remove = true;
						break;
					}
				}

				if (!remove)
				{
					result.Add(item);
				}
			}

			return result;
		}

		[ScriptFunctionDocumentation("Given a list, a zero-based starting index, and a length, returns a sub-list of the given length starting from the given index.")]
		public static ScriptValue Slice(ScriptValue list, ScriptValue start, ScriptValue length)
		{
			List<ScriptValue> result = new List<ScriptValue>();
			int index = 0;
			int i = start.AsInt() ?? 0;
			// i and j are inclusive bounds, so start 2 with length 3 gives j = 4 and keeps indexes
			// 2 through 4; a null length makes j equal int.MaxValue - 1, which keeps everything
			// from start onward, and a null start counts as 0.
			int j = i + (length.AsInt() ?? (int.MaxValue - i)) - 1;

			foreach (ScriptValue item in list.AsList())
			{
				if (index >= i && index <= j)
				{
					result.Add(item);
				}

				++index;
			}

			return result;
		}
		
		[ScriptFunctionDocumentation("")]
		public static ScriptValue Union(ScriptValue[] lists)
		{
			List<ScriptValue> result = new List<ScriptValue>();

			// Null lists are skipped, and List.Contains drops repeats both across lists and within
			// one list; the first occurrence keeps its place, so [1, 2] and [2, 3] give [1, 2, 3],
			// at a cost that grows with the square of the result size.
			foreach (ScriptValue list in lists)
			{
				if (!list.IsNull)
				{
					foreach (ScriptValue item in list.AsList())
					{
						if (!result.Contains(item))
						{
							result.Add(item);
						}
					}
				}
			}

			return result;
		}

		[ScriptFunctionDocumentation("Given a list, returns the list without any duplicates.")]	
		public static ScriptValue Unique(ScriptValue list)
		{
			List<ScriptValue> result = new List<ScriptValue>();

			// The first occurrence of each value keeps its position, so [b, a, b] gives [b, a].
			foreach (ScriptValue item in list.AsList())
			{
				if (!result.Contains(item))
				{
					result.Add(item);
				}
			}

			return result;
		}
	}
}
