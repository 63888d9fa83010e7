/*
 * Implements the script language's String function group: each public static method takes and
 * returns ScriptValue arguments, and its attributes supply the return type, documentation and
 * example shown to script authors. The methods keep no shared state, and EscapeFilter is the only
 * one that calls another, passing a fixed character set to Escape. Many treat a null string as
 * empty through AsString() ?? "", while Clean, Escape, Replace, HtmlEncode, QueryStringEncode and
 * UrlEncode pass a null value straight back. Random and Password draw from a cryptographic random
 * generator, and Hash digests UTF-8 bytes and returns Base64.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic;
using System.Security.Cryptography;

namespace Dralenex.System
{
    /// <summary>
    /// Groups these methods under the String name that the documented examples call them by, such
    /// as String.Clean.
    /// </summary>
    [ScriptFunctions("String")]
    public static class StringFunctions
    {
        /// <summary>
        /// Removes every occurrence of each substring in argument order, each pass working on the
        /// previous result, so the example strips the parentheses, hyphen and spaces to give
        /// 8005551212. A null value or a null argument array returns the input unchanged.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a string and a variable set of of substrings, removes all of the substrings from the string."),
         ScriptFunctionExample("String.Clean('(800) 555-1212', '(', ')', '-', ' ')")]
        public static ScriptValue Clean(ScriptValue value, ScriptValue[] cleanSubstrings)
        {
            if (value.IsNull) return value;
            if (cleanSubstrings == null) return value;
            string r = value.AsString();
            foreach (ScriptValue substring in cleanSubstrings)
            {
                // Null entries in the argument list are skipped rather than converted.
                if (!substring.IsNull) r = r.Replace(substring.AsString(), "");
            }
            return r;
        }

        /// <summary>
        /// Returns false when either argument is null; otherwise the check is ordinal and
        /// case-sensitive, so Contains('Hello', 'E') is false.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a string and a substring, returns true if the string contains the substring."),
         ScriptFunctionExample("String.Contains('Hello', 'e')")]
        public static ScriptValue Contains(ScriptValue value, ScriptValue substring)
        {
            if (value.IsNull) return false;
            if (substring.IsNull) return false;
            return (value.AsString()??"").Contains(substring.AsString());
        }

        /// <summary>
        /// Doubles each embedded single quote before wrapping, so O'Brien becomes 'O''Brien'; a
        /// null value yields a pair of quotes with nothing between them.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation("Given a string, returns a string delimited with single-quotes."),
         ScriptFunctionExample("String.Delimit('Hello')")]
        public static ScriptValue Delimit(ScriptValue value)
        {
            return "'" + ((value.AsString() ?? "").Replace("'", "''")) + "'";
        }

        /// <summary>
        /// Scores a string by splitting it into runs of one character class (lowercase, uppercase,
        /// digit, other) and adding points per run, plus half the run count when there are more
        /// than three runs; null or empty input scores 0.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation("Given a string, returns a numeric estimate of the complexity of that string."),
         ScriptFunctionExample("String.Entropy('low')", "String.Entropy('HigH$EnTrOpY')")
             ]
        public static ScriptValue Entropy(ScriptValue value)
        {
            if (value.IsNull) return 0;
            var segments = new List<StringBuilder>();
            // priorCharacterType starts at 0, which no character maps to, so the first character
            // always opens a new run.
            int characterType = 0;
            int priorCharacterType = 0;
            foreach (var c in value.AsString())
            {
                if (Char.IsLower(c)) characterType = 1;
                else if (Char.IsUpper(c)) characterType = 2;
                else if (Char.IsDigit(c)) characterType = 3;
                else characterType = 4;
                // A new run starts whenever the class changes; the current character is then
                // appended to the last run.
                if (priorCharacterType != characterType) segments.Add(new StringBuilder());
                segments[segments.Count - 1].Append(c);
                priorCharacterType = characterType;
            }
            var r = 0;
            foreach (var s in segments)
            {
                // Letter runs earn 1 to 4 points in length bands (1-3, 4-6, 7-9, 10 or more),
                // while digit and other runs earn 1 for a single character and 2 for longer.
                // Example: 'low' is one letter run of 3, scoring 1.
                if (char.IsLetter(s[0]))
                {
                    if (s.Length <= 3) r += 1;
                    else if (s.Length <= 6) r += 2;
                    else if (s.Length <= 9) r += 3;
                    else r += 4;
                }
                else if (char.IsDigit(s[0])) r += s.Length == 1 ? 1 : 2;
                else r += s.Length == 1 ? 1 : 2;
            }
            // Integer division adds half the run count, rounded down. Example: 'HigH$EnTrOpY'
            // splits into 11 runs of one or two characters worth 1 each, so 11 + 11/2 gives 16.
            if (segments.Count > 3) r += segments.Count / 2;
            return r;
        }

        /// <summary>
        /// Builds the set of characters to escape from the first character of each non-null
        /// argument, then copies the value with a back-quote before each matching character, so 50%
        /// with argument % gives 50`%. A null value, a null array or no usable characters return
        /// the input unchanged.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a string and a variable set of characters to escape, returns a string with each escape character preceded by a back-quote (`)."),
         ScriptFunctionExample("")]
        public static ScriptValue Escape(ScriptValue value, ScriptValue[] escapeCharacters)
        {
            if (value.IsNull) return value;
            if (escapeCharacters == null) return value;
            var r = new StringBuilder();
            var ecs = new List<char>();
            foreach (ScriptValue escapeCharacter in escapeCharacters)
            {
                if (!escapeCharacter.IsNull) ecs.Add(escapeCharacter.AsString()[0]);
            }
            if (ecs.Count == 0) return value;
            foreach (char c in value.AsString())
            {
                if (ecs.Contains(c)) r.Append('`');
                r.Append(c);
            }
            return r.ToString();
        }

        /// <summary>
        /// Passes a fixed set of comma, exclamation mark, asterisk, percent, question mark and
        /// underscore to Escape, so a_b% becomes a`_b`%.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a string, returns the string with each of the following escape characters preceded by a back-quote (`): ',', '!', '*', '%', '?', '_'"),
         ScriptFunctionExample("")]
        public static ScriptValue EscapeFilter(ScriptValue value)
        {
            return Escape(value, new ScriptValue[] {",", "!", "*", "%", "?", "_"});
        }

        /// <summary>
        /// Splices the format into a composite format item and formats the raw object, so value 3.5
        /// with format 0.00 builds {0:0.00} and produces 3.50; culture-dependent parts follow the
        /// current culture.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given an object value, returns the string equivalent. Given a value and a format, returns the string equivalent of the value, formatted as indicated. For a greater discussion of formatting, consult the documentation on the C# String.Format function."),
         ScriptFunctionExample("")]
        public static ScriptValue Format(ScriptValue value, ScriptValue format)
        {
            return string.Format("{0:" + (format.AsString()) + "}", value.AsObject());
        }

        /// <summary>
        /// Turns an identifier into spaced words and wraps it: an identifier with no space or pipe
        /// is capitalized and split at case changes, any other text is copied as is, and in both
        /// cases spaces are then turned into pipes to break lines longer than maximumLineWidth.
        /// </summary>
        [ReturnType("String"), ScriptFunctionDocumentation(""), ScriptFunctionExample("")]
        public static ScriptValue FormatIdentifier(ScriptValue identifier, ScriptValue maximumLineWidth)
        {
            var result = new StringBuilder();

            // A space or pipe marks the text as already formatted, so only the wrapping pass below
            // applies to it.
            if ((identifier.AsString() ?? "").IndexOfAny(new char[] { ' ', '|' }) == -1)
            {
                // Mode 2 capitalizes the first character only; mode 0 follows an uppercase letter
                // or the first character and waits for a lowercase letter; mode 1 is inside a
                // lowercase run and switches to 0 at the next uppercase letter.
                int mode = 2; // uppercaseNextCharacter
                // Underscores become spaces, so order_id yields Order id: only the first character
                // is capitalized and words after a space keep their case.
                var replaced = (identifier.AsString() ?? "").Replace('_', ' ');
                foreach (char c in replaced)
                {
                    switch (mode)
                    {
                        case 0:
                            // A lowercase letter after capitals means the last capital begins a
                            // new word, so a space goes before it; when the capital run is two or
                            // more letters long and follows other text, a second space separates
                            // it from what precedes. Example: myHTMLParser holds MyHTMLP when a
                            // arrives; the scan stops at y, one space goes after y and another
                            // before P, giving My HTML P and finally My HTML Parser.
                            if (char.IsLower(c))
                            {
                                // Requiring more than one character skips the split for the second
                                // character, so Ab is not turned into A b.
                                if (result.Length > 1)
                                {
                                    int i = result.Length - 1;
                                    for (; i >= 0 && char.IsUpper(result[i]); i--)
                                    {
                                    }
                                    // If the capitals reach the start, as in HTMLParser, the scan
                                    // ends at -1 and only the space before P is added, giving HTML
                                    // Parser.
                                    if (i >= 0 && i < result.Length - 2) result.Insert(i + 1, ' ');
                                    result.Insert(result.Length - 1, ' ');
                                }
                                result.Append(c);
                                mode = 1;
                            }
                            else
                            {
                                result.Append(c);
                            }
                            break;
                        case 1:
                            result.Append(c);
                            if (char.IsUpper(c)) mode = 0;
                            break;
                        case 2:
                            result.Append(char.ToUpperInvariant(c));
                            mode = 0;
                            break;
                    }
                }
                // After the loop, a trailing capital run that follows other text is split off, so
                // customerID becomes Customer ID and pageX becomes Page X; an all-capital
                // identifier such as ID is left whole.
                if (mode == 0 && result.Length > 1)
                {
                    int i = result.Length - 1;
                    for (; i >= 0 && char.IsUpper(result[i]); i--)
                    {
                    }
                    if (i >= 0 && i < result.Length - 1) result.Insert(i + 1, ' ');
                }
            }
            else
            {
                result.Append(identifier.AsString() ?? "");
            }

            // Wrapping counts characters since the last break; once the count exceeds the width
            // and a space has been seen, that space becomes a pipe. A null width falls back to
            // int.MaxValue, so nothing wraps. Example: Customer ID Number at width 10 passes the
            // width at the D, turns the space at index 8 into a pipe and gives Customer|ID Number.
            decimal currentLineWidth = 0;
            var lastSpaceIndex = -1;
            for (var i = 0; i < result.Length; i++)
            {
                currentLineWidth++;
                if (result[i] == ' ') lastSpaceIndex = i;
                if (currentLineWidth > (maximumLineWidth.AsDecimal() ?? int.MaxValue) && lastSpaceIndex != -1)
                {
                    result[lastSpaceIndex] = '|';
                    // Setting i to the replaced index lets the loop's increment restart counting
                    // at the character after the pipe.
                    i = lastSpaceIndex;
                    currentLineWidth = 0;
                    lastSpaceIndex = -1;
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Accepts an algorithm name optionally followed by * and a pass count: SHA1*3 hashes the
        /// UTF-8 bytes, then hashes each digest again, three passes in all, and returns the last
        /// digest in Base64. Names match case-insensitively, and null or an unrecognized name
        /// selects SHA256.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a value and a hash algorithm option, returns a hashed string value. Hash algorithm options include: MD5, SHA1, SHA256,and SHA512. If no algorithm is specified, SHA256 is used."),
         ScriptFunctionExample("")]
        public static ScriptValue Hash(ScriptValue value, ScriptValue algorithm)
        {
            if (algorithm.IsNull) algorithm = "SHA256";
            var bits = algorithm.AsString().Split(new[] {'*'});
            var algorithmName = bits[0];
            var n = 1;
            // The count is parsed with Convert.ToInt32, so non-numeric text after * throws; a
            // count of 0 or less runs no pass and returns the Base64 of the raw UTF-8 bytes.
            if (bits.Length > 1) n = Convert.ToInt32(bits[1]);
            HashAlgorithm provider;
            if (algorithmName.Equals("MD5", StringComparison.OrdinalIgnoreCase))
            {
                provider = new MD5CryptoServiceProvider();
            }
            else if (algorithmName.Equals("SHA1", StringComparison.OrdinalIgnoreCase))
            {
                provider = new SHA1Managed();
            }
            else if (algorithmName.Equals("SHA256", StringComparison.OrdinalIgnoreCase))
            {
                provider = new SHA256Managed();
            }
            else if (algorithmName.Equals("SHA512", StringComparison.OrdinalIgnoreCase))
            {
                provider = new SHA512Managed();
            }
            else
            {
                provider = new SHA256Managed();
            }
            // A null value hashes as the empty string.
            byte[] valueBytes = Encoding.UTF8.GetBytes(value.AsString() ?? "");
            for (int i = 1; i <= n; i++)
            {
                valueBytes = provider.ComputeHash(valueBytes);
            }
            // Output length depends only on the algorithm: 24 Base64 characters for MD5, 28 for
            // SHA1, 44 for SHA256 and 88 for SHA512.
            return Convert.ToBase64String(valueBytes);
        }

        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a string value, returns an encoded string. HTML encoding converts characters that are not allowed in HTML into character-entity equivalents."),
         ScriptFunctionExample("")]
        public static ScriptValue HtmlEncode(ScriptValue value)
        {
            if (value.IsNull) return value;
            return HttpUtility.HtmlEncode(value.AsString());
        }

        /// <summary>
        /// Uses ordinal, case-sensitive equality, so the example Identical('abc', 'aBc') is false.
        /// </summary>
        [ReturnType("Boolean"),
         ScriptFunctionDocumentation("Given two strings, returns true if the strings are identical."),
         ScriptFunctionExample("String.Identical('abc', 'aBc')")]
        public static ScriptValue Identical(ScriptValue value1, ScriptValue value2)
        {
            return String.Equals(value1.AsString(), value2.AsString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Converts the list through AsType to a List&lt;string&gt; and puts the separator text
        /// between elements; a null list returns ScriptValue.Null instead of an empty string.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a separator character value, and a list of objects, returns a concatenated string of the list values with the separator concatenated between each element of the list, yielding a single concatenated string. "),
         ScriptFunctionExample("")]
        public static ScriptValue Join(ScriptValue separator, ScriptValue list)
        {
            if (list.IsNull) return ScriptValue.Null;
            return String.Join(separator.AsString(), ((List<string>) list.AsType(typeof (List<string>))).ToArray());
        }

        /// <summary>
        /// A null value or search text is treated as empty; the result counts from 0, and -1 means
        /// no match.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a value and a search value, returns the zero-based index position of the search value if that value is found, or -1 if it is not."),
         ScriptFunctionExample("")]
        public static ScriptValue LastIndexOf(ScriptValue value, ScriptValue searchValue)
        {
            return (value.AsString() ?? "").LastIndexOf(searchValue.AsString() ?? "");
        }

        /// <summary>
        /// A null length counts as 0 and gives an empty string, a length past the end returns the
        /// whole string as Strings.Left does, and a negative length returns ScriptValue.Null.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation("Given a value and length n, returns the n characters from the left side of the string value."),
         ScriptFunctionExample(""),
         BuiltIn(BuiltInFunction.StringLeft)]
        public static ScriptValue Left(ScriptValue value, ScriptValue length)
        {
            int n = length.AsInt() ?? 0;
            if (n >= 0) return Strings.Left(value.AsString() ?? "", n);
            else return ScriptValue.Null;
        }

        /// <summary>
        /// A null value counts as the empty string, so its length is 0.
        /// </summary>
        [ReturnType("Number"),
         ScriptFunctionDocumentation("Given a value, returns the number of characters in the string value."),
         ScriptFunctionExample(""),
         BuiltIn(BuiltInFunction.StringLength)]
        public static ScriptValue Length(ScriptValue value)
        {
            return (value.AsString() ?? "").Length;
        }

        /// <summary>
        /// Casing follows the current culture, unlike the invariant casing ProperCase uses.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation("Given a value, returns the string value converted to lower case."),
         ScriptFunctionExample("")]
        public static ScriptValue LowerCase(ScriptValue value)
        {
            return (value.AsString() ?? "").ToLower();
        }

        /// <summary>
        /// A null width counts as 0 and leaves the string unchanged; 42 at width 5 gives three
        /// spaces followed by 42.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a value and a width, returns a new String that is equivalent to this instance, but right-aligned and padded on the left with as many spaces as needed to create a length indicated as width. Or, if width is less than the length of this instance, a new String that is identical to this instance."),
         ScriptFunctionExample("")]
        public static ScriptValue PadLeft(ScriptValue value, ScriptValue width)
        {
            return (value.AsString() ?? "").PadLeft(width.AsInt() ?? 0);
        }

        /// <summary>
        /// Pads with zeros instead of spaces, so 42 at width 5 gives 00042; a null width leaves the
        /// string unchanged.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a value and a width, returns a new String that is equivalent to this instance, but right-aligned and padded on the left with as many zeros as needed to create a length indicated as width. Or, if width is less than the length of this instance, a new String that is identical to this instance."),
         ScriptFunctionExample("")]
        public static ScriptValue PadLeftZeros(ScriptValue value, ScriptValue width)
        {
            return (value.AsString() ?? "").PadLeft(width.AsInt() ?? 0, '0');
        }

        /// <summary>
        /// A null width counts as 0 and leaves the string unchanged; ab at width 4 gives ab
        /// followed by two spaces.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a value and a width, returns a new String that is equivalent to this instance, but left-aligned and padded on the right with as many spaces as needed to create a length indicated as width. Or, if width is less than the length of this instance, a new String that is identical to this instance."),
         ScriptFunctionExample("")]
        public static ScriptValue PadRight(ScriptValue value, ScriptValue width)
        {
            return (value.AsString() ?? "").PadRight(width.AsInt() ?? 0);
        }

        /// <summary>
        /// Uppercases the first letter or digit at the start or after any non-alphanumeric
        /// character and keeps every other character as it is, so o'neil-smith becomes O'Neil-Smith
        /// while hELLO stays HELLO.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a value, converts a lower case string value equivalent to proper case. For upper case strings, conversion to lower case is required."),
         ScriptFunctionExample("")]
        public static ScriptValue ProperCase(ScriptValue value)
        {
            var result = new StringBuilder();
            var uppercaseNextLetter = true;
            foreach (char c in value.AsString() ?? "")
            {
                if (char.IsLetterOrDigit(c) && uppercaseNextLetter)
                {
                    result.Append(char.ToUpperInvariant(c));
                    uppercaseNextLetter = false;
                }
                else
                {
                    result.Append(c);
                    if (!char.IsLetterOrDigit(c)) uppercaseNextLetter = true;
                }
            }
            return result.ToString();
        }

        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a querystring value, returns an encoded string. URL encoding converts characters that are not allowed in a URL into character-entity equivalents. "),
         ScriptFunctionExample("")]
        public static ScriptValue QueryStringEncode(ScriptValue value)
        {
            if (value.IsNull) return value;
            return HttpUtility.QueryStringEncode(value.AsString());
        }

        /// <summary>
        /// The byte count defaults to 8 when null and is capped at 256; 8 bytes encode to 12 Base64
        /// characters and 256 bytes to 344.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation("Given a number of bytes, returns a random base64 string."),
         ScriptFunctionExample(""),
         Nondeterministic]
        public static ScriptValue Random(ScriptValue numberOfBytes)
        {
            var provider = new RNGCryptoServiceProvider();
            var bytes = new byte[Math.Min(numberOfBytes.AsInt() ?? 8, 256)];
            provider.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// A null new value counts as empty, so the old text is removed.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a value, an old value, and a new value, returns the string value, with the new value replacing the old value in the original string value."),
         ScriptFunctionExample("")]
        public static ScriptValue Replace(ScriptValue value, ScriptValue oldValue, ScriptValue newValue)
        {
            if (value.IsNull || oldValue.IsNull) return value;
            return (value.AsString() ?? "").Replace((oldValue.AsString() ?? ""), (newValue.AsString() ?? ""));
        }

        /// <summary>
        /// Caps the requested length at 16, default 8, and fills a template, so lengths 8 to 16
        /// come out in hyphen-separated groups that are longer than the count of random characters:
        /// 8 gives xxxx-xxxx, nine characters in all. Shorter lengths give that many characters
        /// with no hyphens.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a length less than or equal to 16, returns a random alpha-numeric password of the given length. If length is not provided, an 8 character password will be generated."),
         ScriptFunctionExample("")]
        public static ScriptValue Password(ScriptValue length)
        {
            // The alphabet holds 32 symbols, lowercase letters plus the digits 2 to 7, matching
            // the 5-bit mask below.
            const string alphabet = "abcdefghijklmnopqrstuvwxyz234567";
            var n = Math.Min(length.AsInt() ?? 8, 16);
            string formatString;
            switch (n)
            {
                case 8:
                    formatString = "xxxx-xxxx";
                    break;
                case 9:
                    formatString = "xxx-xxx-xxx";
                    break;
                case 10:
                    formatString = "xxx-xxxx-xxx";
                    break;
                case 11:
                    formatString = "xxxx-xxx-xxxx";
                    break;
                case 12:
                    formatString = "xxxx-xxxx-xxxx";
                    break;
                case 13:
                    formatString = "xxxxx-xxx-xxxxx";
                    break;
                case 14:
                    formatString = "xxxx-xxx-xxx-xxxx";
                    break;
                case 15:
                    formatString = "xxxxx-xxxxx-xxxxx";
                    break;
                case 16:
                    formatString = "xxxx-xxxx-xxxx-xxxx";
                    break;
                default:
                    formatString = new string('x', n);
                    break;
            }
            var r = new StringBuilder();
            var provider = new RNGCryptoServiceProvider();
            var bytes = new byte[1];
            for (var i = 0; i < formatString.Length; i++)
            {
                if (formatString[i] == 'x')
                {
                    provider.GetBytes(bytes);
                    // Masking a random byte with 0x1f keeps its low five bits, an index from 0 to
                    // 31; since 256 is a multiple of 32, each symbol is equally likely.
                    r.Append(alphabet[bytes[0]&0x1f]);
                }
                else r.Append(formatString[i]);
            }
            return r.ToString();
        }

        /// <summary>
        /// Splits on the whole delimiter string and keeps empty entries, so a,,b with delimiter ,
        /// yields a, an empty string and b; a null value splits as the empty string.
        /// </summary>
        [ReturnType("List"),
         ScriptFunctionDocumentation("Given a value, in which substrings are separated by some delimiter, returns a list of the substrings."),
         ScriptFunctionExample("")]
        public static ScriptValue Split(ScriptValue value, ScriptValue delimiter)
        {
            return new List<string>((value.AsString() ?? "").Split(new[] {delimiter.AsString() ?? ""},
                                                                   StringSplitOptions.None));
        }

        /// <summary>
        /// A null start counts as 0, and a length that is 0, null or past the end takes the rest of
        /// the string. Example: abcdef with start 2 gives cdef for length 0 or 10, and cde for
        /// length 3.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a value, a starting index, and a length n, returns the portion of the string beginning at the zero-based starting index and including the next n characters. If the start index is null, it will default to 0. If the length is null it will default to 0."),
         ScriptFunctionExample("")]
        public static ScriptValue Substring(ScriptValue value, ScriptValue start, ScriptValue length)
        {
            string s = value.AsString() ?? "";
            var l = length.AsInt() ?? 0;
            if (l == 0 || l > s.Length - (start.AsInt() ?? 0)) l = s.Length - (start.AsInt() ?? 0);
            return (value.AsString()??"").Substring(start.AsInt() ?? 0, l);
        }

        [ReturnType("String"),
         ScriptFunctionDocumentation("Given a value, returns the string value with all leading and trailing spaces removed."),
         ScriptFunctionExample("")]
        public static ScriptValue Trim(ScriptValue value, ScriptValue trimCharacters)
        {
            char[] ch = null;
            // Each list item supplies its first character, with a null item counting as a space;
            // when no characters result, String.Trim removes white space instead.
            if (trimCharacters != ScriptValue.Null)
            {
                ch = (trimCharacters.AsList() ?? new List<ScriptValue>()).ConvertAll<char>(v => (v.AsString() ?? " ")[0]).ToArray();
            }
            return (value.AsString() ?? "").Trim(ch);
        }

        /// <summary>
        /// Returns a new GUID in its default hyphenated 36-character form.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation("Returns a globally unique identifier."),
         ScriptFunctionExample(""),
         Nondeterministic]
        public static ScriptValue Unique()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Casing follows the current culture, unlike the invariant casing ProperCase uses.
        /// </summary>
        [ReturnType("String"),
         ScriptFunctionDocumentation("Given a value, returns the string value with all charaters converted to upper case."),
         ScriptFunctionExample("")]
        public static ScriptValue UpperCase(ScriptValue value)
        {
            return (value.AsString() ?? "").ToUpper();
        }

        [ReturnType("String"),
         ScriptFunctionDocumentation(
             "Given a string value, returns an encoded string. URL encoding converts characters that are not allowed in a URL into character-entity equivalents."),
         ScriptFunctionExample("")]
        public static ScriptValue UrlEncode(ScriptValue value)
        {
            if (value.IsNull) return value;
            return HttpUtility.UrlEncode(value.AsString());
        }
    }
}
