/*
 * Reads coordinates out of an XML geometry fragment and derives single values or a centre point
 * from them for the Map script functions. __GetCoordinates loads the text as XML and collects the
 * text of every coordinates element at any depth. It flattens that text into one decimal list in
 * longitude, latitude, altitude order, padding two-value points with a zero altitude. Latitude and
 * Longitude take the first point's second and first values. ToPoint scans every point for a
 * bounding box and writes the box's centre back as a Point element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using Dralenex.System;

namespace Dralenex.System {

	[ScriptFunctions ("Map")]
	public static class MapFunctions {

		[Nonpublic]
		[ReturnType ("Number")]
		public static ScriptValue Latitude (ScriptValue point) {
			// A null input comes back unchanged, and a geometry with no coordinates gives null.
			if (point.IsNull)
				return point;
			List<decimal> coordinates = __GetCoordinates (point.AsString ());
			if (coordinates.Count > 0)
				return coordinates[1];
			return ScriptValue.Null;
		}

		[Nonpublic]
		[ReturnType ("Number")]
		public static ScriptValue Longitude (ScriptValue point) {
			if (point.IsNull)
				return point;
			List<decimal> coordinates = __GetCoordinates (point.AsString ());
			if (coordinates.Count > 0)
				return coordinates[0];
			return ScriptValue.Null;
		}

		[Nonpublic]
		[ReturnType ("String")]
		public static ScriptValue ToPoint (ScriptValue geometry) {
			if (geometry.IsNull)
				return geometry;
			// The bounds start inverted so the first point sets all four. With no coordinates they
			// stay inverted, each sum cancels to zero, and the result is a point at 0,0,0.
			decimal west = decimal.MaxValue;
			decimal east = -decimal.MaxValue;
			decimal south = decimal.MaxValue;
			decimal north = -decimal.MaxValue;
			List<decimal> coordinates = __GetCoordinates (geometry.AsString ());
			// Points are taken as longitude, latitude, altitude triples; a point written with only
			// two numbers is read with an altitude of zero.
			for (int i = 0; i < coordinates.Count; i += 3) {
				if (coordinates[i] > east)
					east = coordinates[i];
				if (coordinates[i] < west)
					west = coordinates[i];
				if (coordinates[i + 1] > north)
					north = coordinates[i + 1];
				if (coordinates[i + 1] < south)
					south = coordinates[i + 1];
			}
			StringBuilder value = new StringBuilder ();
			value.Append ("<Point>");
			// The centre is the midpoint of the box, not an average of the points: points 10,20
			// and 30,40 give 20,30. Invariant culture keeps a dot as the decimal separator
			// whatever the server culture.
			value.Append ("<coordinates>" + (((east + west) / 2).ToString (CultureInfo.InvariantCulture)) + "," + (((north + south) / 2).ToString (CultureInfo.InvariantCulture)) + ",0</coordinates>");
			value.Append ("</Point>");
			return value.ToString ();
		}

		private static List<decimal> __GetCoordinates (string geometry) {
			List<decimal> coordinates = new List<decimal> ();
			XmlDocument document = new XmlDocument ();
			// With a null resolver, no external resources are fetched while the text is parsed.
			document.XmlResolver = null;
			document.LoadXml (geometry);
			XmlNodeList list = document.SelectNodes ("//coordinates");
			foreach (XmlElement element in list) {
				// Points are separated by spaces, tabs or line breaks; empty pieces from repeated
				// separators are skipped.
				string[] points = element.InnerText.Split (new char[] { ' ', '\n', '\r', '\t' });
				foreach (string point in points) {
					if (!string.IsNullOrEmpty (point)) {
						// Each number is parsed with invariant culture, so a comma inside a number
						// is always read as the separator between values.
						decimal[] values = Array.ConvertAll (point.Split (new char[] { ',' }), s => Convert.ToDecimal (s, CultureInfo.InvariantCulture));
						coordinates.AddRange (values);
						if (values.Length == 2)
							coordinates.Add (0m);
					}
				}
			}
			return coordinates;
		}
	}

}
