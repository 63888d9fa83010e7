/*
 * Renders a clustered map page and serves the later requests for its tiles, drill-down links and
 * run statistics. Html.WriteReport creates a Context that queries the map's layers on a background
 * thread and builds one MapData per layer, then writes the page shell, whose data attributes carry
 * the context handle. Later Tile, Link and Statistics requests find that same Context through the
 * handle in the query string and read its MapData. MapData groups each row's Mercator point into
 * square cells, and its coarser levels are built on demand from the finest one. Callers wait on
 * the context's initialization events before touching MapData, and row lookups after
 * initialization go through Context.Evaluate, which holds the context lock while it moves a layer
 * cursor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using Dralenex.Compose.Map;
using Dralenex.Compose.Map.Criteria;
using Dralenex.System;
using HttpWriter = Dralenex.System.HttpWriter;

namespace Dralenex.Compose
{
	public sealed class MapWriter
	{
		/// <summary>
		/// Set by Html.WriteReport to the writer that received the rendered page.
		/// </summary>
		public HttpWriter Http = null;
		/// <summary>
		/// Map definition read by the Context constructor; it supplies the layers, criteria and
		/// display options.
		/// </summary>
		public MapProperties Map = null;

		/// <summary>
		/// Geographic extent of a layer's located rows: Left and Right receive the smallest and
		/// largest longitude, Top and Bottom the smallest and largest latitude. Because of the
		/// starting extremes, a layer with no located rows keeps Left at double.MaxValue and Right
		/// at double.MinValue.
		/// </summary>
		internal class Bounds
		{
			public double Left = double.MaxValue;
			public double Right = double.MinValue;
			public double Top = double.MaxValue;
			public double Bottom = double.MinValue;
		}

		/// <summary>
		/// One aggregated cell as handed to WriteTile. Point is the cell's key in zoom-20 pixel
		/// space, Left and Top are its pixel offset inside the requested 256-pixel tile, Intensity
		/// is the index of the first scale step the cell doesn't exceed (0 to 11), and RowNumber is
		/// the single row in the cell, or -1 when the cell holds several.
		/// </summary>
		internal struct Tile
		{
			public int Level;
			public Point Point;
			public int Left, Top, Intensity, Count, RowNumber;
			public decimal? Value;

			public Tile(int level, Point point, int left, int top, int opacity, int count, decimal? value, int rowNumber)
			{
				Level = level;
				Point = point;
				Left = left;
				Top = top;
				Intensity = opacity;
				Count = count;
				Value = value;
				RowNumber = rowNumber;
			}
		}

		/// <summary>
		/// Holds one layer's points aggregated into square cells at up to 24 levels, plus a 12-step
		/// scale per level used to shade the cells. Level 0 is built in the constructor, and
		/// coarser levels are built on demand by GetTiles.
		/// </summary>
		internal class MapData
		{
			/// <summary>
			/// Accumulated content of one cell: the number of rows, the sum of their values (null
			/// while no row has supplied one) and the row numbers that fell in it.
			/// </summary>
			public class TileValue
			{
				public int Count;
				public decimal? Total;
				public List<int> RowNumbers;
				
				public TileValue()
				{
					this.RowNumbers = new List<int>();
				}
			}
			
			/// <summary>
			/// One step of a level's shading scale; Total stays null when no cell on that level has
			/// a total.
			/// </summary>
			public class TileScaleValue
			{
				public double Count;
				public double? Total;
			}

			/// <summary>
			/// Width of the world in pixels at zoom 0.
			/// </summary>
			public const double MercatorRange = 256.0;
			public const int TileMask = 3;
			/// <summary>
			/// Points are stored at zoom 20, where the world is 256 * 2^20 = 268,435,456 pixels
			/// wide, which still fits an int.
			/// </summary>
			public const int MaxZoom = 20;
			/// <summary>
			/// Largest tileSize argument to GetTiles. The cell level is offset by it, so the
			/// per-level arrays need MaxZoom + MaxTileSize + 1 = 24 slots.
			/// </summary>
			public const int MaxTileSize = 3;
			/// <summary>
			/// Number of entries _Partition produces for each scale.
			/// </summary>
			public const int ScaleSteps = 12;
			public const double PixelsPerLonDegree = MercatorRange / 360.0;
			public const double PixelsPerLonRadian = MercatorRange / (2.0 * Math.PI);

			/// <summary>
			/// Guards the lazy construction of _Tiles entries in _InitializeTiles.
			/// </summary>
			private object _Lock = new object();
			/// <summary>
			/// Zoom-20 pixel position per cursor row, or (-1, -1) for a row that has no
			/// coordinates.
			/// </summary>
			private Point[] _MercatorCoordinates;
			private Bounds _Bounds;
			/// <summary>
			/// Cell tables indexed by level. An entry is null until it is built, and a level's key
			/// is the point with its low 3 + level bits cleared.
			/// </summary>
			private Dictionary<Point, TileValue>[] _Tiles;
			/// <summary>
			/// Shading scale per level; null when that level has no cells.
			/// </summary>
			private List<TileScaleValue>[] _Scales;

			/// <summary>
			/// Reads every row of the cursor once. A row is located by the geocoder when one is
			/// given, else by the longitude and latitude columns, else by a geometry XML column.
			/// Each located row is added to the level 0 table with a count of 1 and, when tileValue
			/// is given, the value it computes for that row.
			/// </summary>
			public MapData(DataCursor cursor, Geocoder geocoder, ScriptClosure tileValue)
			{
				lock (_Lock)
				{
					_MercatorCoordinates = new Point[cursor.RowCount];
					_Bounds = new Bounds();
					_Tiles = new Dictionary<Point, TileValue>[MaxZoom + MaxTileSize + 1];
					_Scales = new List<TileScaleValue>[MaxZoom + MaxTileSize + 1];

					IDataBufferColumn c1 = cursor.Columns[(Tag)"Map.Geometry"];
					IDataBufferColumn c2 = cursor.Columns[(Tag)"Map.Longitude"];
					IDataBufferColumn c3 = cursor.Columns[(Tag)"Map.Latitude"];

					Dictionary<Point, TileValue> tiles = new Dictionary<Point, TileValue>();
					
					// Rows are walked with MoveNext from a reset cursor, so index n matches the
					// row numbers recorded in the cells and later used by Evaluate.
					cursor.Reset();
					
					for (int n = 0; n < cursor.RowCount; n++)
					{
						cursor.MoveNext();

						// double.MinValue marks "not located"; the row is skipped unless both
						// coordinates get replaced.
						double lng = double.MinValue;
						double lat = double.MinValue;

						if (geocoder != null)
						{
							geocoder.GetPoint(ref lng, ref lat);
						}
						else if (c2 != null && c3 != null)
						{
							if (cursor[c2] != null && cursor[c3] != null)
							{
								lng = Convert.ToDouble(cursor[c2]);
								lat = Convert.ToDouble(cursor[c3]);
							}
						}
						else if (c1 != null)
						{
							if (cursor[c1] != null)
							{
								string document = (string)cursor[c1];

								XmlDocument doc = new XmlDocument();
								doc.LoadXml(document);
		
								// Every coordinates element is examined, and the last one holding
								// exactly two or three numbers (longitude, latitude and an
								// optional third value) wins. Elements with more numbers, such as
								// lines or polygons, leave the point unchanged.
								XmlNodeList nodes = doc.SelectNodes("//coordinates");
								
								foreach (XmlElement e in nodes)
								{
									string text = e.InnerText;
									
									if (text != null)
									{
										String[] parts = text.Split(new char[] { ' ', ',', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
										// Parsed with the invariant culture, so a period is the
										// decimal separator whatever the server culture is.
										double[] numbers = Array.ConvertAll(parts, new Converter<String, double>(s => Convert.ToDouble(s, CultureInfo.InvariantCulture)));
										if (numbers.Length == 2 || numbers.Length == 3)
										{
											lng = numbers[0];
											lat = numbers[1];
										}
									}
								}
							}
						}
		
						if (lat != double.MinValue && lng != double.MinValue)
						{
							_ExtendBounds(_Bounds, lng, lat);
							_MercatorCoordinates[n] = _ComputeMercatorCoordinates(lng, lat);
							
							if (tileValue != null)
							{
								// Each located row starts as its own count of 1 at level 0 and
								// carries its row number, so the cell can be traced back to rows
								// for drill-down and descriptions.
								_UpdateTiles(tiles, 0, _MercatorCoordinates[n].X, _MercatorCoordinates[n].Y, 1, tileValue._Execute<decimal>(cursor), new int[] { n });
							}
							else
							{
								_UpdateTiles(tiles, 0, _MercatorCoordinates[n].X, _MercatorCoordinates[n].Y, 1, null, new int[] { n });
							}
						}
						else
						{
							// Sentinel that _UpdateTiles ignores.
							_MercatorCoordinates[n] = new Point(-1, -1);
						}
					}
					
					_Tiles[0] = tiles;
					
					// The scale values must be computed last because the initial level may have 0 tiles
					
					_InitializeScales(0);
				}
			}
	
			/// <summary>
			/// Mean of values[start] through values[start + count - 1]; a count of 0 yields NaN.
			/// </summary>
			private static double _Average(List<double> values, int start, int count)
			{
				double result = 0.0;
				for (int n = start; n < start + count; n++)
				{
					result += values[n];
				}
				return result / count;
			}

			/// <summary>
			/// Clamps value into [min, max]. It keeps sin(latitude) away from ±1, where the
			/// Mercator logarithm would be infinite.
			/// </summary>
			private static double _Bound(double value, double min, double max)
			{
				value = Math.Max(value, min);
				value = Math.Min(value, max);
				return value;
			}

			public Bounds Bounds
			{
				get { return _Bounds; }
			}

			/// <summary>
			/// Projects degrees to zoom-20 Web Mercator pixels, truncating toward zero, with y
			/// growing southward because of the -1 factor. For example, lng 0 and lat 0 give x = y
			/// = 128 * 2^20 = 134,217,728, the center of the world.
			/// </summary>
			private static Point _ComputeMercatorCoordinates(double lng, double lat)
			{
				int x = Convert.ToInt32(Math.Truncate((MercatorRange / 2.0 + lng * PixelsPerLonDegree) * Math.Pow(2, MaxZoom)));
				double f = _Bound(Math.Sin(_DegreesToRadians(lat)), -0.9999, 0.9999);
				int y = Convert.ToInt32(Math.Truncate((MercatorRange / 2.0 + 0.5 * Math.Log((1.0 + f) / (1.0 - f)) * PixelsPerLonRadian * -1) * Math.Pow(2, MaxZoom)));
				return new Point(x, y);
			}

			private static double _DegreesToRadians(double degrees)
			{
				return degrees * (Math.PI / 180.0);
			}

			/// <summary>
			/// Widens bounds to include the point, with x as longitude and y as latitude.
			/// </summary>
			private static void _ExtendBounds(Bounds bounds, double x, double y)
			{
				if (bounds.Left > x)
					bounds.Left = x;
				if (bounds.Right < x)
					bounds.Right = x;
				if (bounds.Top > y)
					bounds.Top = y;
				if (bounds.Bottom < y)
					bounds.Bottom = y;
			}

			/// <summary>
			/// Returns the rows of the cell keyed exactly by (x, y) at a level that is already
			/// built; a key not present in that level throws KeyNotFoundException. Link passes back
			/// the Point and Level that WriteTile emitted, so the key matches.
			/// </summary>
			public List<int> GetRowNumbers(int x, int y, int level)
			{
				Point p = new Point(x, y);
				TileValue tileValue = _Tiles[level][p];
				return tileValue.RowNumbers;
			}

			/// <summary>
			/// Yields the cells of level 20 - z + tileSize that fall in the 256-pixel map tile (x,
			/// y) at zoom z, building that level first if needed. Each cell spans 2^(3 + tileSize)
			/// screen pixels at zoom z, so tileSize 0 gives 8-pixel cells and 3 gives 64-pixel
			/// cells. The level must stay within 0 to 23; for example, z = 10 with tileSize 1 reads
			/// level 11.
			/// </summary>
			public IEnumerable<Tile> GetTiles(int x, int y, int z, int tileSize)
			{
				int level = _Tiles.Length - z - (MaxTileSize - tileSize) - 1;

				_InitializeTiles(level);

				Dictionary<Point, TileValue> tiles = _Tiles[level];
				List<TileScaleValue> scales = _Scales[level];

				// Tile width in zoom-20 pixels. At z = 10 it is 256 * 1024 = 262,144, so one
				// screen pixel covers 1024 stored pixels.
				int width = 256 * (1 << (MaxZoom - z));

				Rectangle r = new Rectangle(x * width, y * width, width, width);

				foreach (Point point in tiles.Keys)
				{
					if (r.Contains(point))
					{
						TileValue tileValue = tiles[point];
						// Converts the cell key to a screen offset within the tile; for example, a
						// key 5,120 stored pixels right of the tile edge at z = 10 lands at left
						// 5.
						int left = (point.X - r.X) / (width / 256);
						int top = (point.Y - r.Y) / (width / 256);
						
						int opacity = 0;
						
						// Picks the first scale step whose count or total reaches the cell's,
						// stopping at step 11. A null scale total compares false, so only counts
						// decide when the layer has no values. With the scale
						// 1,1,1,1,2,4,6,8,10,10,10,10, a cell of 5 rows gets intensity 6 and one
						// of 10 rows gets 8.
						while (opacity < ScaleSteps - 1)
						{
							if (scales[opacity].Count >= tileValue.Count || scales[opacity].Total >= Convert.ToDouble(tileValue.Total))
								break;
							
							opacity++;
						}
	
						yield return new Tile(level, point, left, top, opacity, tileValue.Count, tileValue.Total, tileValue.RowNumbers.Count == 1 ? tileValue.RowNumbers[0] : -1); 
					}
				}
			}
	
			/// <summary>
			/// Builds the level's 12-step scale from the spread of its cell counts and, when any
			/// cell has one, of its totals. An empty level keeps a null scale, which GetTiles never
			/// reads because that level then has no cells to shade.
			/// </summary>
			private void _InitializeScales(int level)
			{
				if (_Tiles[level].Count == 0)
					return;

				List<TileScaleValue> levelScales = new List<TileScaleValue>();
				
				List<int> counts = new List<int>();
				List<decimal> totals = new List<decimal>();
				
				foreach (TileValue value in _Tiles[level].Values)
				{
					counts.Add(value.Count);
					// Only cells with a total feed the total scale, so cells without one don't
					// pull it toward zero.
					if (value.Total != null)
						totals.Add(value.Total ?? 0);
				}
				
				List<double> countPartition = _Partition(counts.ConvertAll<double>((n) => { return Convert.ToDouble(n); }));
				
				List<double> totalPartition = _Partition(totals.ConvertAll<double>((n) => { return Convert.ToDouble(n); }));

				for (int n = 0; n < countPartition.Count; n++)
				{
					var scaleValue = new TileScaleValue();
					scaleValue.Count = countPartition[n];
					// totalPartition is null when no cell had a total. countPartition always has
					// 12 entries here, since the level is not empty.
					if (totalPartition != null)
						scaleValue.Total = totalPartition[n];
					levelScales.Add(scaleValue);
				}
				
				_Scales[level] = levelScales;
			}

			/// <summary>
			/// Builds a missing level under the lock by re-bucketing the cells of the nearest lower
			/// level that is already built. Each level's mask clears more bits than the one below,
			/// so masking an existing cell key gives the same cell as masking the original points,
			/// and counts, totals and row lists carry over unchanged.
			/// </summary>
			private void _InitializeTiles(int level)
			{
				lock (_Lock)
				{
					if (_Tiles[level] != null)
						return;
					
					var tiles = new Dictionary<Point, TileValue>();
	
					for (int n = level - 1; n >= 0; n--)
					{
						if (_Tiles[n] != null)
						{
							foreach (KeyValuePair<Point, TileValue> pair in _Tiles[n])
							{
								// ToArray copies the row list, so the coarser cell owns its own
								// list.
								_UpdateTiles(tiles, level, pair.Key.X, pair.Key.Y, pair.Value.Count, pair.Value.Total, pair.Value.RowNumbers.ToArray());
							}
							break;
						}
					}
	
					_Tiles[level] = tiles;
					
					// The scale values must be computed last because the initial level may have 0 tiles
	
					_InitializeScales(level);
				}
			}

			/// <summary>
			/// Returns 12 ascending thresholds, each truncated to a whole number, spread between
			/// the smallest and largest values; returns null for an empty list. Values below the
			/// mean and at or above it are counted. When one side has more than twice as many
			/// values as the other, a second split point is added and three bands of 4 steps are
			/// used; otherwise two bands of 6 steps meet at the mean.
			/// </summary>
			private static List<double> _Partition(List<double> values)
			{
				if (values.Count == 0)
					return null;

				List<double> partition = new List<double>();
		
				// Sorting works in place on the list passed in; both callers pass a fresh list
				// built by ConvertAll.
				values.Sort();

				double average = _Average(values, 0, values.Count);

				int countLow = 0;
				int countHigh = 0;
				
				for (int n = 0; n < values.Count; n++)
				{
					if (values[n] < average) countLow++;
					if (values[n] >= average) countHigh++;
				}
				
                if (countHigh != 0 && countLow != 0)
                {
					// Example: the values 1,1,1,1,1,1,10 have a mean of 16/7 ≈ 2.29, with six
					// values below it and one above, so skew = (6 - 1) / 1 = 5.
					float skew = (countLow - countHigh) / (float) Math.Min(countHigh, countLow);

					double two = -1;
					
					// Most values are low, so the extra split point is the mean of the high
					// values. In the example, two = 10 and the result is
					// 1,1,1,1,2,4,6,8,10,10,10,10.
					if (skew > 1.0)
					{
						two = _Average(values, countLow, countHigh);
					}
					else if (skew < -1.0)
					{
						two = average;
						average = _Average(values, 0, countLow);
					}

					// -1 is the "no extra split" marker set above.
					if (two != -1)
					{
						for (int n = 0; n < 4; n++)
						{
							partition.Add(Math.Truncate((average - values[0]) / 4 * n + values[0]));
						}
						for (int n = 0; n < 4; n++)
						{
							partition.Add(Math.Truncate((two - average) / 4 * n + average));
						}
						for (int n = 0; n < 4; n++)
						{
							partition.Add(Math.Truncate((values[values.Count - 1] - two) / 4 * n + two));
						}
                    }
					else
					{
						for (int n = 0; n < 6; n++)
						{
							partition.Add(Math.Truncate((average - values[0]) / 6 * n + values[0]));
						}
						for (int n = 0; n < 6; n++)
						{
							partition.Add(Math.Truncate((values[values.Count - 1] - average) / 6 * n + average));
						}
					}
                }
                else
				{
					// One side is empty, as when all values are equal, so all 12 steps repeat the
					// smallest value.
					for (int n = 0; n < ScaleSteps; n++)
					{
						partition.Add(values[0]);
					}
				}

				return partition;
			}

			/// <summary>
			/// Adds count, total and row numbers to the cell containing (x, y) at the given level,
			/// creating the cell on first use. The mask clears the low 3 + level bits: at level 0,
			/// points within the same 8 by 8 block of zoom-20 pixels share a key, and at level 2 a
			/// key covers 32 by 32.
			/// </summary>
			private static void _UpdateTiles(Dictionary<Point, TileValue> tiles, int level, int x, int y, int count, decimal? total, int[] rowNumbers)
			{
				// Skips the sentinel position of unlocated rows.
				if (x == -1 && y == -1)
					return;

				int mask = ~((1 << (MaxTileSize + level)) - 1);

				Point upper = new Point(x & mask, y & mask);

				TileValue tile;
			
				if (!tiles.ContainsKey(upper))
				{
					tile = new TileValue();
					tiles.Add(upper, tile);	
				}
				else
				{
					tile = tiles[upper];
				}
	
				tile.Count += count;

				// A null total leaves the cell's total unchanged, so it stays null until some row
				// supplies a value.
				if (total != null)
					tile.Total = (tile.Total ?? 0) + total;

				tile.RowNumbers.AddRange(rowNumbers);
			}
		}
		
		/// <summary>
		/// Handles the map page and its follow-up requests. The page request renders through
		/// WriteReport, while Link, Statistics and Tile run as HTTP methods that restore the page's
		/// Context from the query string.
		/// </summary>
		internal class Html : IHttpResponse, IRequiresQueryString
		{
			/// <summary>
			/// Per-page state shared between the page request and its later requests, found by a
			/// random handle. It runs the data query and builds the layers' MapData on a background
			/// thread, and it signals progress through two events that readers wait on for at most
			/// Timeout milliseconds.
			/// </summary>
			public class Context : ILongLivedObject
			{
				private delegate void Initializer();

				/// <summary>
				/// Query string key that carries the handle back to Restore.
				/// </summary>
				public const string HandleKey = "__Map";

				private static object __ContextsLock = new object();
				/// <summary>
				/// Live contexts by handle.
				/// </summary>
				private static Dictionary<string, Context> __Contexts;
				/// <summary>
				/// Live contexts grouped by request path plus query string.
				/// </summary>
				private static Dictionary<string, List<Context>> __ContextsIndex;

				[InvokeDuringInitialization]
				private static void __Initialize()
				{
					__Contexts = new Dictionary<string, Context>();
					__ContextsIndex = new Dictionary<string, List<Context>>();
				}

				private object _Lock = new object();
				private string _Handle;
				private string _Id;
				private MapProperties _Map = null;
				private Exception _Exception = null;
				private Template _Template;
				private Configuration _Configuration;
				private string _ResourcePathAndName;
				private string _QueryString;
				private string _UserId;
				private string _Title;
				/// <summary>
				/// Set once the map query has run or failed; it gates the statistics text.
				/// </summary>
				private ManualResetEvent _InitializedData;
				private List<MapData> _MapData;
				/// <summary>
				/// Set once every layer's MapData is built or initialization has failed; it gates
				/// map and link output.
				/// </summary>
				private ManualResetEvent _InitializedMapData;
				private Initializer _Initializer;
				/// <summary>
				/// Wait passed to the events: -1 waits without limit and 0 only tests.
				/// </summary>
				private int _Timeout;
				private DataGovernor _DataGovernor;
				private HttpRequestStatic _HttpRequestStatic;
				private string _IFrame;
				/// <summary>
				/// Time of the last KeepAlive call; Purge drops the context once this is more than
				/// 19 minutes old.
				/// </summary>
				private DateTime _KeepAlive;

				/// <summary>
				/// Captures everything the background work needs from the current request and
				/// registers the context under its handle and under its path plus query. It then
				/// starts _Initialize asynchronously, so the request thread goes on while the query
				/// runs.
				/// </summary>
				public Context(Template template, MapWriter compose, ITemplateContext context)
				{
					lock (_Lock)
					{
						_Handle = _CreateHandle();
						_Id = "compose-map-" + context.Configuration.NextId;
						_Map = compose.Map;
						_Template = template;
						_Configuration = context.Configuration;
						_ResourcePathAndName = context.HttpContext.Request.Url.AbsolutePath;
						_QueryString = context.HttpContext.Request.Url.Query;
						_UserId = context.User.Id;
						_Title = context.HttpHandler.Description;
						_MapData = new List<MapData>();
						_InitializedData = new ManualResetEvent(false);
						_InitializedMapData = new ManualResetEvent(false);
						_Initializer = new Initializer(_Initialize);
						// The ambient data governor and request state are captured here and
						// reinstated on the worker thread by _Initialize.
						_DataGovernor = DataGovernor.Current;
						_HttpRequestStatic = HttpRequestStatic.Current;
						_IFrame = HttpRequestStatic.IFrame;
						KeepAlive();
					}

					lock (__ContextsLock)
					{
						__Contexts.Add(_Handle, this);

						if (!__ContextsIndex.ContainsKey(_ResourcePathAndName + _QueryString))
						{
							__ContextsIndex.Add(_ResourcePathAndName + _QueryString, new List<Context>());
						}

						__ContextsIndex[_ResourcePathAndName + _QueryString].Add(this);
					}

					_Initializer.BeginInvoke(_InitializeComplete, null);
				}

				/// <summary>
				/// Twelve random bytes encode to a 16-character Base64 string without padding. It
				/// can contain '+' and '/', which is why WriteMap and WriteStatistics encode it for
				/// the query string.
				/// </summary>
				private string _CreateHandle()
				{
					RNGCryptoServiceProvider p = new RNGCryptoServiceProvider();
					byte[] b = new byte[3 * 4];
					p.GetBytes(b);
					return Convert.ToBase64String(b);
				}

				/// <summary>
				/// Positions the layer's shared cursor on rowNumber and runs the closure against it
				/// under the context lock, so concurrent tile and link requests can't move the
				/// cursor between the two steps.
				/// </summary>
				public T Evaluate<T>(MapLayer layer, ScriptClosure closure, int rowNumber)
				{
					lock (_Lock)
					{
						layer.Cursor.RowNumber = rowNumber;
						return closure._Execute<T>(layer.Cursor);
					}
				}

				public Exception Exception
				{
					get { lock (_Lock) return _Exception; }
				}

				public string GetName()
				{
					return "Compose Map Context for " + _ResourcePathAndName + _QueryString;
				}

				public string Handle
				{
					get { return _Handle; }
				}

				public string Id
				{
					get { return _Id; }
				}

				public string IFrame
				{
					get { return _IFrame; }
				}

				/// <summary>
				/// Runs on a worker thread. The events are set in order: data first, as soon as the
				/// query finishes, then map data once all layers are aggregated. Any failure is
				/// recorded and both events are still set, so waiters wake and see Exception
				/// instead of timing out.
				/// </summary>
				private void _Initialize()
				{
					try
					{
						DataGovernor.Initialize(_DataGovernor);
						HttpRequestStatic.Current = _HttpRequestStatic;

						try
						{
							_Map.QueryData();
							_InitializedData.Set();
							foreach (MapLayer layer in _Map.Layers)
							{
								// MapData entries are added in layer order, so the layer index l
								// in requests addresses both Map.Layers and this list.
								_MapData.Add(new MapData(layer.Cursor, layer.Geocoder, layer.Value));
							}
							_InitializedMapData.Set();
						}
						finally
						{
							// The ambient state is cleared whether or not the work succeeded.
							HttpRequestStatic.Current = null;
							DataGovernor.Reset();
						}
					}
					catch (Exception e)
					{
						lock (_Lock)
						{
							_Exception = e;
						}
						_InitializedData.Set();
						_InitializedMapData.Set();
					}
				}

				/// <summary>
				/// Completion callback: EndInvoke ends the asynchronous call, and only then is the
				/// context handed to the long-lived object manager.
				/// </summary>
				private void _InitializeComplete(IAsyncResult initializeResult)
				{
					lock (_Lock)
					{
						_Initializer.EndInvoke(initializeResult);

						LongLivedObjectManager.Add(this, ObjectSize.Small);
					}
				}

				/// <summary>
				/// Same wait as InitializedMapData, bounded by Timeout.
				/// </summary>
				public Boolean Initialized
				{
					get { return InitializedMapData; }
				}

				public Boolean InitializedData
				{
					get { return _InitializedData.WaitOne(Timeout, false); }
				}
			
				public Boolean InitializedMapData
				{
					get { return _InitializedMapData.WaitOne(Timeout, false); }
				}

				public void KeepAlive()
				{
					lock (_Lock)
					{
						_KeepAlive = DateTime.UtcNow;
					}
				}

				public MapProperties Map
				{
					get { lock (_Lock) return _Map; }
				}

				public List<MapData> MapData
				{
					get { lock (_Lock) return _MapData; }
				}

				/// <summary>
				/// Removes the context when it has been idle for more than 19 minutes or when
				/// re-adding it to the long-lived object manager returns null. The whole index
				/// entry for its path and query is removed, including any other contexts listed
				/// under it. The static lock is always taken before the instance lock.
				/// </summary>
				public void Purge()
				{
					lock (__ContextsLock)
					{
						lock (_Lock)
						{
							if (DateTime.UtcNow.Subtract(_KeepAlive).TotalMinutes > 19 ||
								LongLivedObjectManager.Add(this, ObjectSize.Small) == null)
							{
								__Contexts.Remove(_Handle);
								__ContextsIndex.Remove(_ResourcePathAndName + _QueryString);
								LongLivedObjectManager.Remove(this, ObjectSize.Small);
							}
						}
					}
				}

				/// <summary>
				/// Returns the context whose handle is in the query string's __Map value, or null
				/// for a missing, empty or unknown handle.
				/// </summary>
				public static Context Restore(NameValueCollection queryString)
				{
					string handle = queryString[HandleKey];
					
					lock (__ContextsLock)
						return (!string.IsNullOrEmpty(handle) && __Contexts.ContainsKey(handle))
							? __Contexts[handle]
							: null;
				}

				public Int32 Timeout
				{
					get
					{
						lock (_Lock)
						{
							return _Timeout;
						}
					}
					set
					{
						lock (_Lock)
						{
							_Timeout = value;
						}
					}
				}

				public string Title
				{
					get { return _Title; }
				}
			}
			
			/// <summary>
			/// Set through the write-only properties below before ProcessRequest or an HTTP method
			/// runs; WriteReport shows the order for a page request.
			/// </summary>
			private Context _Context;
			private Configuration _Configuration;
			private HttpContext _HttpContext;
			private NameValueCollection _QueryString;
			private HttpTextWriter _Http;

			public Html()
			{
			}

			/// <summary>
			/// Builds the CSS class list: the prefix "report" under YUI 2 and "compose-map"
			/// otherwise, then "-" plus the given suffix when it isn't empty, then the context's
			/// IFrame class. For example, CssClass("map") without an IFrame class gives
			/// "compose-map-map".
			/// </summary>
			private string CssClass(String @class)
			{
				return ((YuiVersion == 2 ? "report" : "compose-map") +
						(!String.IsNullOrEmpty(@class) ? "-" : "") +
						@class + " " +
						(_Context.IFrame ?? "")).Trim();
			}

			public Configuration Configuration
			{
				set { _Configuration = value; }
			}

			public string GetVersion()
			{
				return null;
			}

			/// <summary>
			/// HTML-encodes the object's text; null becomes an empty string.
			/// </summary>
			private static string __Encode(object o)
			{
				if (o == null) return "";
				return global::System.Web.HttpUtility.HtmlEncode(o.ToString());
			}

			public Context HtmlContext
			{
				get { return _Context; }
				set { _Context = value; }
			}

			public HttpContext HttpContext
			{
				set { _HttpContext = value; }
			}

			public HttpTextWriter Http
			{
				get { return _Http; }
				set { _Http = value; }
			}

			/// <summary>
			/// Redirects to the drill-down target for one cell. x, y and z are the cell key and
			/// level that WriteTile put on its anchor, and l is the layer index; a missing query
			/// value converts to 0.
			/// </summary>
			[HttpMethod]
			public HttpWriter Link()
			{
				_Context = Context.Restore(_QueryString);
				_Http = new HttpTextWriter(_HttpContext, "text/plain");

				int x = Convert.ToInt32(_HttpContext.Request.QueryString["x"]);
				int y = Convert.ToInt32(_HttpContext.Request.QueryString["y"]);
				int z = Convert.ToInt32(_HttpContext.Request.QueryString["z"]);
				int l = Convert.ToInt32(_HttpContext.Request.QueryString["l"]);

				if (_Context != null)
				{
					// Waits up to Timeout for the layer data. If the data isn't ready, or
					// initialization failed, the request is redirected to the not-found page.
					if (_Context.InitializedMapData)
					{
						lock (_Context)
						{
							if (_Context.Exception != null) throw new HttpRedirectException(HttpHandler.NotFound);
							
							MapLayer layer = _Context.Map.Layers[l];

							List<string> arguments = new List<string>();
							// The drill-down parameter becomes the comma-joined list of each row's
							// escaped value. A single-row cell uses ItemDrillDownLink when the
							// layer has one.
							List<int> rowNumbers = _Context.MapData[l].GetRowNumbers(x, y, z);

							foreach (int rowNumber in rowNumbers)
							{
								arguments.Add(StringFunctions
									.EscapeFilter(new ScriptValue(_Context.Evaluate<string>(layer, layer.DrillDownParameterValue, rowNumber)))
									.AsString());
							}

							Url drillDownLink = new Url(rowNumbers.Count == 1 && layer.ItemDrillDownLink != null ? layer.ItemDrillDownLink : layer.DrillDownLink);
							drillDownLink.QueryString[layer.DrillDownParameterName] = String.Join(",", arguments);

							// The redirect is always raised as an exception; the method returns
							// normally only when no context matches the handle.
							throw new HttpRedirectException(Root.AppendPath(drillDownLink.ToString()));
						}
					}

					throw new HttpRedirectException(HttpHandler.NotFound);
				}

				return _Http;
			}

			/// <summary>
			/// Renders the full page into the HTML writer: script and stylesheet references, then a
			/// container holding the header, map and footer.
			/// </summary>
			public HttpWriter ProcessRequest()
			{
				HttpHtmlWriter http = (HttpHtmlWriter)_Http;
				
				http.Description = _Context.Title;

				if (YuiVersion == 2)
				{
					http.AddScript("/yui/build/connection/connection-min.js");
					http.AddScript("/yui/build/selector/selector-min.js");
					http.AddScript("/dralenex-compose-map.js");
					http.AddScript("/custom-compose.js");
					http.AddScript("http://maps.google.com/maps/api/js?sensor=false");
					http.AddLink("/dralenex-compose-map.css", "stylesheet", "text/css");
					http.AddLink("/custom-compose.css", "stylesheet", "text/css");
				}
				else
				{
					http.AddScript("http://maps.google.com/maps/api/js?sensor=false");
				}
				
				http.AddRelatedResource("/images/loading.gif");
				
				this.Write("<div" + (http.YuiVersion == 2 ? " id=\"report\"" : " id=\"" + _Context.Id + "\"") + " class=\"" + CssClass("") + " dock dock-fill\" style=\"overflow: hidden\">", Indent.Indent);

				Boolean logging = Log.Enabled;

				// Setting Timeout to -1 makes the Initialized check block until every layer is
				// built, so any failure is rethrown before WriteMap reads MapData[0].
				_Context.Timeout = -1;

				if (_Context.Initialized)
				{
					lock (_Context)
					{
						if (_Context.Exception != null)
							_Context.Exception.Rethrow();
					}
				}

				_Context.Timeout = 0500; WriteReportHeader();
				_Context.Timeout = 0000; WriteMap();
				WriteReportFooter();

				this.Write("</div>", Indent.Unindent);

				// Left at 1000 for the later Tile, Link and Statistics requests that wait on this
				// context.
				_Context.Timeout = 1000;

				return _Http;
			}

			public NameValueCollection QueryString
			{
				set { _QueryString = value; }
			}

			/// <summary>
			/// Answers the asynchronous statistics placeholder; an unknown handle produces an empty
			/// response.
			/// </summary>
			[HttpMethod]
			public HttpWriter Statistics()
			{
				_Context = Context.Restore(_QueryString);
				_Http = new HttpTextWriter(_HttpContext, "text/plain");

				if (_Context != null)
				{
					WriteStatistics(false);
				}
				
				return _Http;
			}

			/// <summary>
			/// Renders the cells of one map tile as HTML fragments; an unknown handle produces an
			/// empty response.
			/// </summary>
			[HttpMethod]
			public HttpWriter Tile()
			{
				_Context = Context.Restore(_QueryString);
				_Http = new HttpTextWriter(_HttpContext, "text/plain");

				if (_Context != null)
				{
					WriteTile();
				}
				
				return _Http;
			}

			public void Unindent()
			{
				Unindent(_Http);
			}

			public static void Unindent(HttpTextWriter http)
			{
				Write(http, null, false, Indent.Unindent);
			}

			public void Write(string s)
			{
				Write(_Http, s);
			}

			public static void Write(HttpTextWriter http, string s)
			{
				Write(http, s, true, Indent.None);
			}

			public void Write(string s, Boolean newLine)
			{
				Write(_Http, s, newLine);
			}

			public static void Write(HttpTextWriter http, string s, Boolean newLine)
			{
				Write(http, s, newLine, Indent.None);
			}

			public void Write(string s, Indent indent)
			{
				Write(_Http, s, indent);
			}

			public static void Write(HttpTextWriter http, string s, Indent indent)
			{
				Write(http, s, true, indent);
			}

			public void Write(string s, Boolean newLine, Indent indent)
			{
				Write(_Http, s, newLine, indent);
			}

			/// <summary>
			/// Every overload ends here. newLine and indent are not used, so Unindent writes
			/// nothing and only non-null text reaches the writer.
			/// </summary>
			public static void Write(HttpTextWriter http, string s, Boolean newLine, Indent indent)
			{
				if (s != null) http.Write(s);
			}

			public void Write(HttpTextWriter http)
			{
				_Http.Write(http);
			}

			/// <summary>
			/// Writes the criteria parameters whose location, or the criteria default when a
			/// parameter has none, matches location. Plain "label = value" text is written under
			/// YUI 2, in the footer, when search is disabled, or when the writer has no SearchUrl
			/// frame value; otherwise a toolbar placeholder pointing at the search URL is written.
			/// </summary>
			public void WriteCriteria(string location)
			{
				CriteriaProperties criteria = _Context.Map.Criteria;
			
				if (criteria == null)
					return;

				var parameters = new List<ParameterProperties>();

				foreach (ParameterProperties parameter in criteria.Parameters)
					if ((parameter.Location ?? criteria.DefaultLocation) == location)
						parameters.Add(parameter);

				if (parameters.Count == 0)
					return;

				string value;

				if (YuiVersion == 2 || location == "Footer" || criteria.SearchEnabled == false ||
					!(_Http is HttpHtmlWriter) || ((HttpHtmlWriter)_Http).Frame["SearchUrl"] == null)
				{
					StringBuilder p = new StringBuilder();

					foreach (ParameterProperties parameter in parameters)
					{
						// A fixed parameter value wins over the request's query string value.
						// Empty values are left out, and "None" is shown when nothing remains.
						value = parameter.Value ?? _QueryString[parameter.Name];
						if (!string.IsNullOrEmpty(value))
						{
							if (p.Length > 0)
								p.Append("; ");
							p.Append((parameter.Label ?? parameter.Name) + " = " + value);
						}
					}
					
					if (p.Length == 0)
						p.Append("None");

					this.Write("<div class=\"" + CssClass("criteria") + "\">" + __Encode((criteria.Label ?? "Criteria") + ": " + p.ToString()) + "</div>");
				}
				else
				{
					StringBuilder p = new StringBuilder();

					foreach (ParameterProperties parameter in parameters)
					{
						// The toolbar receives only the names of parameters present in the query
						// string, comma separated; "0" is sent when there are none.
						if (false == string.IsNullOrEmpty((string)_QueryString[parameter.Name]))
						{
							if (p.Length > 0)
								p.Append(",");
							p.Append(parameter.Name);
						}
					}
					
					if (p.Length == 0)
						p.Append("0");

					string id = "compose-table-toolbar-" + _Configuration.NextId;
					
					// The search URL keeps the current request's query string and adds Input and
					// Extension.
					Url url = new Url((string)((HttpHtmlWriter)_Http).Frame["SearchUrl"], Dralenex.System.HttpUtility.ParseQueryString(_HttpContext.Request.Url.Query));
					
					url.QueryString["Input"] = p.ToString();
					url.QueryString["Extension"] = "map";
					
					this.Write("<div id=\"" + id + "\" class=\"" + CssClass("criteria") + " iframe\" data-src=\"" + url.ToString(false, true, true) + "\" data-type=\"toolbar\"></div>");
				}
			}

			/// <summary>
			/// Writes the map container, whose data attributes give the client script the tile and
			/// link endpoints, the handle, the first layer's bounds as left, top, right, bottom,
			/// and the starting center and zoom. It reads MapData[0], so it must run after the
			/// layers are built.
			/// </summary>
			public void WriteMap()
			{
				this.Write("<div class=\"" + CssClass("map") + " dock-fill\" style=\"width: 100%; height: 100%\" data-tile-url=\"" + Root.AppendPath("/compose/map/html.sys;Tile") + "\" data-link-url=\"" + Root.AppendPath("/compose/map/html.sys;Link") + "\" data-handle-key=\"" + Context.HandleKey + "\" data-handle=\"" + Dralenex.System.HttpUtility.QueryStringEncode(_Context.Handle) + "\" data-bounds=\"" + _Context.MapData[0].Bounds.Left + "," + _Context.MapData[0].Bounds.Top + "," + _Context.MapData[0].Bounds.Right + "," + _Context.MapData[0].Bounds.Bottom + "\" data-latitude=\"" + _Context.Map.Latitude + "\" data-longitude=\"" + _Context.Map.Longitude + "\" data-zoom=\"" + _Context.Map.Zoom + "\">", Indent.Indent);
				this.Write("<div id=\"googleMap\" style=\"width: 100%; height: 100%\"></div>");
				this.Write("</div>", Indent.Unindent);
			}

			/// <summary>
			/// Renders a map into an existing HTML writer. It creates the Context, which starts the
			/// background query, renders the page, and stores the writer on compose.Http.
			/// </summary>
			public static void WriteReport(HttpHtmlWriter http, Template template, MapWriter compose, ITemplateContext templateContext)
			{
				Html html = new Html();
	
				html.Configuration = templateContext.Configuration;
				html.HttpContext = templateContext.HttpContext;
				html.QueryString = templateContext.HttpContext.Request.QueryString;
				html.HtmlContext = new Context(template, compose, templateContext);
				html.Http = http;
				html.ProcessRequest();
	
				compose.Http = html._Http;
			}
			
			/// <summary>
			/// Footer with the run time, the version label and the statistics; it is hidden with
			/// display: none when Map.Footer is false. The Unindent calls write nothing, so the td
			/// and tr elements are left for the HTML parser to close.
			/// </summary>
			public void WriteReportFooter()
			{
				this.Write("<div class=\"" + CssClass("footer") + " dock-bottom\" style=\"width: 100%; overflow: hidden" + ((_Context.Map.Footer ?? true) == false ? "; display: none" : "") + "\">", Indent.Indent);
				WriteCriteria("Footer");

				this.Write("<table style=\"width: 100%\">");
				this.Write("<tr>", Indent.Indent);
				this.Write("<td class=\"" + CssClass("version") + "\" style=\"width: 100%\">", Indent.Indent);
				this.Write("<span class=\"" + CssClass("version") + "\">Run: " + __Encode(DateTime.Now.ToString("g")) + "</span>");
				if (_Context.Map.Version != null)
				{
					if (_Context.Map.Version.Label != null)
					{
						this.Write("<span class=\"" + CssClass("version") + "\">&nbsp;&nbsp;" + __Encode(_Context.Map.Version.Label) + "</span>");
					}
				}
				this.Unindent();
				this.Write("<td class=\"" + CssClass("statistics") + "\">", Indent.Indent);
				WriteStatistics(true);
				this.Unindent();
				this.Unindent();
				this.Write("</table>");
				this.Write("</div>", Indent.Unindent);
			}

			/// <summary>
			/// Header with the title and the header criteria. The title falls back to the writer's
			/// Description, which ProcessRequest set to the context title.
			/// </summary>
			public void WriteReportHeader()
			{
				if (YuiVersion == 2)
				{
					this.Write("<div class=\"" + CssClass("header") + " dock-top\" style=\"width: 100%; overflow: hidden" + ((_Context.Map.Header ?? true) == false ? "; display: none" : "") + "\">", Indent.Indent);
				}
				else
				{
					this.Write("<div class=\"" + CssClass("header") + " dock-top\" style=\"overflow: hidden" + ((_Context.Map.Header ?? true) == false ? "; display: none" : "") + "\">", Indent.Indent);
				}
					this.Write("<div class=\"" + CssClass("title") + "\">" + __Encode(_Context.Map.Title ?? ((HttpHtmlWriter) _Http).Description) + "</div>");
				WriteCriteria("Header");
				this.Write("</div>", Indent.Unindent);
			}

			/// <summary>
			/// Writes the rows processed and the elapsed time when the query has finished within
			/// Timeout, or an empty span if it failed. Otherwise, the first page gets a placeholder
			/// whose content URL returns to Statistics with the handle, and a later Statistics call
			/// sets status code 399 on its response.
			/// </summary>
			public void WriteStatistics(Boolean initialResponse)
			{
				if (_Context.InitializedData)
				{
					lock (_Context)
					{
						if (_Context.Exception != null)
						{
							this.Write("<span class=\"" + CssClass("statistics") + "\">&nbsp;</span>");
						}
						else
						{
							this.Write("<span class=\"" + CssClass("statistics") + "\">" + _Context.Map.RowsProcessed.ToString("#,##0") + " rows in " + _Context.Map.ElapsedTime.TotalSeconds.ToString("0.0") + " seconds</span>");
						}
					}
						
					return;
				}

				if (initialResponse)
				{
					this.Write("<span" + (YuiVersion == 2 ? " id=\"report-statistics\"" : "") + " class=\"" + CssClass("statistics") + " async\" data-content-url=\"" + Root.AppendPath("/compose/html.sys;Statistics?__Map=" + Dralenex.System.HttpUtility.QueryStringEncode(_Context.Handle)) + "\">&nbsp;</span>");
				}
				else
				{
					_Http.StatusCode = 399;
				}
			}

			/// <summary>
			/// Emits an absolutely positioned container with one element per cell of tile (x, y) at
			/// zoom z of layer l: a shaded div below the marker zoom, and a pin image at or above
			/// it.
			/// </summary>
			public void WriteTile()
			{
				this.Write("<div style=\"position: absolute\">", Indent.Indent);

				int size, maxZoom;
				int x = Convert.ToInt32(_HttpContext.Request.QueryString["x"]);
				int y = Convert.ToInt32(_HttpContext.Request.QueryString["y"]);
				int z = Convert.ToInt32(_HttpContext.Request.QueryString["z"]);
				int l = Convert.ToInt32(_HttpContext.Request.QueryString["l"]);

				MapLayer layer = _Context.Map.Layers[l];
				MapData mapData = _Context.MapData[l];

				// Only layer 0 clusters. Its cell size grows by one step two zooms before the
				// marker threshold and by two steps one zoom before it, capped at 3. With
				// MarkerThreshold unset (15) and TileSize 1, zoom 13 uses size 2, zoom 14 uses
				// size 3, and zoom 15 switches to pins.
				if (l == 0)
				{
					maxZoom = _Context.Map.MarkerThreshold ?? 15;

					size = _Context.Map.TileSize;

					if (z == maxZoom - 2)
					{
						size = size + 1;
					}
					else if (z == maxZoom - 1)
					{
						size = size + 2;
					}

					if (size > MapData.MaxTileSize)
					{
						size = MapData.MaxTileSize;
					}
				}
				else
				{
					// Other layers use size 0 and maxZoom 0, so every cell is drawn as a pin.
					maxZoom = 0;
					size = 0;
				}

				foreach (var tile in mapData.GetTiles(x, y, z, size))
				{
					StringBuilder p = new StringBuilder();

					// Tooltip text: the value, prefixed "Total" for multi-row cells, then either
					// the row count or, for a single row with an item description, that row's
					// evaluated description.
					if (layer.Value != null)
					{
						if (tile.Count > 1)
						{
							p.Append("Total ");
						}
						
						p.Append(layer.ValueLabel ?? "Value");
						p.Append(": ");
						p.Append((tile.Value ?? 0).ToString(layer.ValueFormat ?? "#,##0"));
						p.Append(", ");
					}

					if (tile.Count > 1 || layer.ItemDescription == null)
					{
						if (layer.ItemLabel != null)
						{
							p.Append(layer.ItemLabel + " ");
						}
						
						p.Append("Count: ");
						p.Append(tile.Count.ToString("#,##0"));
					}
					else
					{
						if (layer.ItemLabel != null)
						{
							p.Append(layer.ItemLabel + ": ");
						}
						
						p.Append(_Context.Evaluate<string>(layer, layer.ItemDescription, tile.RowNumber));
					}
					
					// Cells are clickable when a drill-down link exists and they hold fewer than
					// 10 rows, or when an item link exists and they hold one row; the same test
					// closes the anchor below. The anchor carries the cell key and level for Link.
					if ((layer.DrillDownLink != null && tile.Count < 10) || (layer.ItemDrillDownLink != null && tile.Count == 1))
					{
						this.Write("<a href=\"#\" data-x=\"" + tile.Point.X.ToString() + "\" data-y=\"" + tile.Point.Y.ToString() + "\" data-z=\"" + tile.Level + "\" data-l=\"" + l.ToString() + "\" target=\"_top\">", Indent.Indent);
					}

					if (z < maxZoom)
					{
						// The class names encode size (-s), intensity (-i) and a single-row cell
						// (-u).
						this.Write("<div class=\"-t -s" + size + " -i" + tile.Intensity + ((tile.Count == 1) ? " -u" : "") + "\" style=\"left: " + tile.Left + "px; top: " + tile.Top + "px\" title=\"" + __Encode(p.ToString()) + "\"></div>");
					}
					else
					{
						string pin = "red";

						// A single-row cell whose Highlight expression is true gets a green pin
						// instead of a red one.
						if (layer.Highlight != null && tile.Count == 1 && _Context.Evaluate<bool>(layer, layer.Highlight, tile.RowNumber))
						{
							pin = "green";
						}

						this.Write("<img style=\"border: 0px none; margin: 0px; padding: 0px; position: absolute; left: " + (tile.Left - 12) + "px; top: " + (tile.Top - 28) + "px; width: 32px; height: 32px;\" src=\"http://maps.gstatic.com/intl/en_us/mapfiles/ms/micons/" + pin + "-dot.png\" title=\"" + __Encode(p.ToString()) + "\">");
						this.Write("<img style=\"border: 0px none; margin: 0px; padding: 0px; position: absolute; left: " + (tile.Left - 12) + "px; top: " + (tile.Top - 28) + "px; width: 59px; height: 32px; -moz-user-select: none; z-index: -1;\" src=\"http://maps.gstatic.com/intl/en_us/mapfiles/ms/micons/msmarker.shadow.png\">");
					}

					if ((layer.DrillDownLink != null && tile.Count < 10) || (layer.ItemDrillDownLink != null && tile.Count == 1))
					{
						this.Write("</a>", Indent.Unindent);
					}
				}

				this.Write("</div>", Indent.Unindent);
			}

			/// <summary>
			/// YUI version of the current writer; it decides the class prefixes and the script
			/// references.
			/// </summary>
			public int YuiVersion
			{
				get { return _Http.YuiVersion; }
			}
			
			/// <summary>
			/// Requested indentation; it is passed through the Write overloads but not applied.
			/// </summary>
			public enum Indent
			{
				None = 0,
				Indent = 1,
				Unindent = 2
			}
		}
	}
}
