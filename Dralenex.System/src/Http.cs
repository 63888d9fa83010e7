/*
 * Provides per-request storage, HTML page properties, an index of element ids for client script,
 * and a text writer that either buffers lines or streams them. HttpRequestStatic keeps one
 * instance per request in HttpContext.Items, or per thread when there is no HttpContext, and its
 * static members all go through that instance. HttpTextWriter collects writes as indented lines in
 * memory and moves them to a file once MemoryLimit is passed. When a WriteDelegate is set, WriteTo
 * instead points the writer at the target stream and runs the delegate, so writes made during that
 * call go straight to the stream as UTF-8. The file also serves a date-stamp response, offers a
 * one-time initializer guard for immutable objects, and wraps the System.Web encoding helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;

namespace Dralenex.System {
	/// <summary>
	/// Type-keyed store for objects that live for one request, plus two request flags.
	/// </summary>
	public class HttpRequestStatic {
		public HttpRequestStatic() {
			lock (this._ObjectsLock)
				this._Objects = new Dictionary<Type, Object>();
		}

		[ThreadStatic]
		private static volatile HttpRequestStatic __Current;
		private Dictionary<Type, Object> _Objects;
		private bool _RefreshCache;
		private String _IFrame;
		private Object _ObjectsLock = new Object();
		private Object _Lock = new Object();

		/// <summary>
		/// Inside a web request, the instance stored in HttpContext.Items is used, so every thread
		/// serving that request shares it. Outside a request, a thread-static instance is created
		/// on first use. The setter only changes the thread-static slot, so it has no effect while
		/// an HttpContext is present.
		/// </summary>
		public static HttpRequestStatic Current {
			get {
				if (HttpContext.Current != null) {
					var current = (HttpRequestStatic)HttpContext.Current.Items["Dralenex.System.HttpRequestStatic"];
					if (current == null) {
						current = new HttpRequestStatic();
						HttpContext.Current.Items["Dralenex.System.HttpRequestStatic"] = current;
					}
					return current;
				}
				if (HttpRequestStatic.__Current != null)
					return HttpRequestStatic.__Current;
				return HttpRequestStatic.__Current = new HttpRequestStatic();
			}
			set {
				HttpRequestStatic.__Current = value;
			}
		}

		/// <summary>
		/// Returns default(T), which is null for reference types, when no object of exactly type T
		/// has been stored. The key is the static type T, so an object stored with Set&lt;Base&gt;
		/// is not found by Get&lt;Derived&gt;.
		/// </summary>
		public static T Get<T>() {
			var current = HttpRequestStatic.Current;
			var @object = null as Object;
			lock (current._ObjectsLock) {
				if (!current._Objects.TryGetValue(typeof(T), out @object))
					return default(T);
				return (T)@object;
			}
		}

		/// <summary>
		/// Creates the object and stores it in one locked step, so two callers on the same request
		/// get the same instance.
		/// </summary>
		public static T GetOrCreate<T>() where T : new() {
			var current = HttpRequestStatic.Current;
			var @object = null as Object;
			lock (current._ObjectsLock) {
				if (!current._Objects.TryGetValue(typeof(T), out @object)) {
					@object = new T();
					current._Objects.Add(typeof(T), @object);
				}
				return (T)@object;
			}
		}

		public static String IFrame {
			get {
				var current = HttpRequestStatic.Current;
				lock (current._Lock)
					return current._IFrame;
			}
			set {
				var current = HttpRequestStatic.Current;
				lock (current._Lock)
					current._IFrame = value;
			}
		}

		public static bool RefreshCache {
			get {
				var current = HttpRequestStatic.Current;
				lock (current._Lock)
					return current._RefreshCache;
			}
			set {
				var current = HttpRequestStatic.Current;
				lock (current._Lock)
					current._RefreshCache = value;
			}
		}

		/// <summary>
		/// Overwrites any object stored under T, and a null value is stored as well.
		/// </summary>
		public static void Set<T>(T @object) {
			var current = HttpRequestStatic.Current;
			lock (current._ObjectsLock)
				current._Objects[typeof(T)] = @object;
		}
	}

	/// <summary>
	/// Page-level display settings. Five of them are typed properties, and any other setting goes
	/// into a loose attribute dictionary.
	/// </summary>
	public class HttpHtmlFrameProperties {
		private String _Style;
		private String _Title;
		private String _WindowTitle;
		private bool? _Menu;
		private List<String> _Extensions;
		private Dictionary<String, Object> _Attributes;
		private String _Html;
		private List<Link> _Links;

		public HttpHtmlFrameProperties() {
			this._Attributes = new Dictionary<String, Object>();
			this._Links = new List<Link>();
		}

		/// <summary>
		/// The keys Style, Title, WindowTitle, Menu and Extensions match case-insensitively and go
		/// to the typed properties; any other key is stored case-sensitively in _Attributes. In the
		/// setter, a value of the wrong type for a typed key throws InvalidCastException. Reading
		/// an unknown key returns null.
		/// </summary>
		public Object this[String key] {
			get {
				if (key.Equals("Style", StringComparison.OrdinalIgnoreCase))
					return this.Style;
				if (key.Equals("Title", StringComparison.OrdinalIgnoreCase))
					return this.Title;
				if (key.Equals("WindowTitle", StringComparison.OrdinalIgnoreCase))
					return this.WindowTitle;
				if (key.Equals("Menu", StringComparison.OrdinalIgnoreCase))
					return this.Menu;
				if (key.Equals("Extensions", StringComparison.OrdinalIgnoreCase))
					return this.Extensions;
				if (this._Attributes.ContainsKey(key))
					return this._Attributes[key];
				return null;
			}
			set {
				if (key.Equals("Style", StringComparison.OrdinalIgnoreCase)) {
					this.Style = (String)value;
				}
				else if (key.Equals("Title", StringComparison.OrdinalIgnoreCase)) {
					this.Title = (String)value;
				}
				else if (key.Equals("WindowTitle", StringComparison.OrdinalIgnoreCase)) {
					this.WindowTitle = (String)value;
				}
				else if (key.Equals("Menu", StringComparison.OrdinalIgnoreCase)) {
					this.Menu = (bool?)value;
				}
				else if (key.Equals("Extensions", StringComparison.OrdinalIgnoreCase)) {
					this.Extensions = (List<String>)value;
				}
				else {
					this._Attributes[key] = value;
				}
			}
		}

		/// <summary>
		/// Always yields the five typed entries first, even when they are null, and then the loose
		/// attributes. Html and Links are not part of this list.
		/// </summary>
		public IEnumerable<KeyValuePair<String, Object>> Attributes {
			get {
				yield return new KeyValuePair<String, Object>("Style", this.Style);
				yield return new KeyValuePair<String, Object>("Title", this.Title);
				yield return new KeyValuePair<String, Object>("WindowTitle", this.WindowTitle);
				yield return new KeyValuePair<String, Object>("Menu", this.Menu);
				yield return new KeyValuePair<String, Object>("Extensions", this.Extensions);
				foreach (var item in this._Attributes)
					yield return item;
			}
		}

		public List<String> Extensions {
			get {
				return this._Extensions;
			}
			set {
				this._Extensions = value;
			}
		}

		public String Html {
			get {
				return this._Html;
			}
			set {
				this._Html = value;
			}
		}

		public List<Link> Links {
			get {
				return this._Links;
			}
		}

		public bool? Menu {
			get {
				return this._Menu;
			}
			set {
				this._Menu = value;
			}
		}

		public String Style {
			get {
				return this._Style;
			}
			set {
				this._Style = value;
			}
		}

		public String Title {
			get {
				return this._Title;
			}
			set {
				this._Title = value;
			}
		}

		public String WindowTitle {
			get {
				return this._WindowTitle;
			}
			set {
				this._WindowTitle = value;
			}
		}

		public class Link {
			private String _Url;
			private String _Description;

			public Link(String url, String description) {
				this._Url = url;
				this._Description = description;
			}

			public String Description {
				get {
					return this._Description;
				}
			}

			public String Url {
				get {
					return this._Url;
				}
			}
		}
	}

	/// <summary>
	/// Maps a class name to the ids of elements carrying it; the script output calls
	/// Y.Dralenex.indexDOM once per class.
	/// </summary>
	public class HttpNodeIndex {
		/// <summary>
		/// Class name to element ids. The list keeps duplicates and follows insertion order.
		/// </summary>
		public Dictionary<String, List<String>> _Index;

		internal HttpNodeIndex() {
			this._Index = new Dictionary<String, List<String>>();
		}

		/// <summary>
		/// Returns the id so that the call can be used inline where the id is written. A null id
		/// still registers each class, with no id, so that class is later written with an empty
		/// array.
		/// </summary>
		public String Add(String id, params String[] classes) {
			foreach (var @class in classes) {
				if (!this._Index.ContainsKey(@class))
					this._Index.Add(@class, new List<String>());
				if (id != null)
					this._Index[@class].Add(id);
			}
			return id;
		}

		/// <summary>
		/// Merges another index into this one, adding its ids after the ones already held for each
		/// class.
		/// </summary>
		public void Add(HttpNodeIndex nodeIndexer) {
			foreach (var @class in nodeIndexer._Index.Keys) {
				if (!this._Index.ContainsKey(@class))
					this._Index.Add(@class, new List<String>());
				this._Index[@class].AddRange(nodeIndexer._Index[@class]);
			}
		}

		/// <summary>
		/// An unknown class gets a new empty list, which is not added to the index.
		/// </summary>
		public IEnumerable<String> GetIds(String @class) {
			if (this._Index.ContainsKey(@class))
				return this._Index[@class];
			return new List<String>();
		}

		/// <summary>
		/// For a class "row" with ids "a" and "b", this writes Y.Dralenex.indexDOM('row', ['a',
		/// 'b']); and a class with no ids is written with []. Ids and class names are inserted as
		/// they are.
		/// </summary>
		public void WriteIndexDOM(HttpTextWriter http, bool scriptTag) {
			if (scriptTag)
				http.Write("<script class=\"indexDOM\" type=\"text/javascript\">");
			foreach (var item in this._Index)
				http.Write("Y.Dralenex.indexDOM('" + item.Key + "', [" + (item.Value.Count > 0 ? "'" + String.Join("', '", item.Value) + "'" : "") + "]);");
			if (scriptTag)
				http.Write("</script>");
		}
	}

	/// <summary>
	/// Text writer with two modes. With no WriteDelegate, writes collect in _Content, one
	/// StringBuilder per line. With a delegate, output is produced only when WriteTo runs it
	/// against the target stream.
	/// </summary>
	public class HttpTextWriter : HttpWriter {
		private List<StringBuilder> _Content;
		/// <summary>
		/// Nesting depth. Each level adds two leading spaces to lines started after the change.
		/// </summary>
		private int _Indent;
		/// <summary>
		/// Counts characters written, not encoded bytes, and covers both modes.
		/// </summary>
		private int _ContentLength;
		private int _LastClientConnectedCheckContentLength;
		private WriteHttp _Write;
		private Stream _OutputStream;
		/// <summary>
		/// True while the newest buffered line holds only its indent, so that repeated new lines do
		/// not stack up empty lines.
		/// </summary>
		private bool _NewLine = false;
		private HttpNodeIndex _NodeIndex;

		public HttpTextWriter(HttpContext httpContext, String contentType)
			: base(httpContext, contentType) {
			this._Content = new List<StringBuilder>();
			this._NodeIndex = new HttpNodeIndex();
		}

		public override bool Buffered {
			get {
				return this._Write == null; // Treat output stream as not buffered.
			}
		}

		public override void CloseFile() {
			if (this.FileStream != null)
				this._WriteContentToFile();
			base.CloseFile();
		}

		public override bool Compressible {
			get {
				return true;
			}
		}

		public IEnumerable<String> Content {
			get {
				foreach (var line in this._Content)
					yield return line.ToString();
			}
		}

		public override int ContentLength {
			get {
				return this._ContentLength;
			}
		}

		public void HardIndent() {
			this._Indent++;
		}

		/// <summary>
		/// In buffered mode, this starts a new line prefilled with the current indent, or does
		/// nothing when the last line has received no text yet. In stream mode, it writes CRLF and
		/// the indent at once, with no collapsing.
		/// </summary>
		public void HardNewLine() {
			var indentString = new String(' ', this._Indent * 2);
			if (this._OutputStream == null) { // Input stream.
				if (this._NewLine)
					return; // Nothing to do.
				this._Content.Add(new StringBuilder(indentString));
				this._NewLine = true;
			}
			else { // Output stream.
				var stringBytes = Encoding.UTF8.GetBytes("\r\n" + indentString);
				this._OutputStream.Write(stringBytes, 0, stringBytes.Length);
			}
		}

		public void HardUnindent() {
			this._Indent--;
		}

		public HttpNodeIndex NodeIndex {
			get {
				return this._NodeIndex;
			}
		}

		/// <summary>
		/// Calls to the Soft methods are removed by the compiler unless HTMLDEBUG is defined, so
		/// they only shape layout in debug builds, while the Hard methods always apply.
		/// </summary>
		[global::System.Diagnostics.Conditional("HTMLDEBUG")]
		public void SoftIndent() {
			this.HardIndent();
		}

		[global::System.Diagnostics.Conditional("HTMLDEBUG")]
		public void SoftNewLine() {
			this.HardNewLine();
		}

		[global::System.Diagnostics.Conditional("HTMLDEBUG")]
		public void SoftUnindent() {
			this.HardUnindent();
		}

		/// <summary>
		/// Joins buffered lines with "\n" and skips lines of zero length; a line started at indent
		/// zero that never got text is dropped. WriteTo writes the same lines with CRLF instead.
		/// </summary>
		public override string ToString() {
			var stringBuilder = new StringBuilder();
			foreach (var line in this._Content) {
				if (line.Length > 0) {
					stringBuilder.Append(line.ToString());
					stringBuilder.Append("\n");
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// After more than 131,072 characters since the last check, it sleeps for 1 ms and then
		/// checks whether the client is still connected; if not, it throws ApplicationException. In
		/// buffered mode, text is appended to the current line, and the first write creates that
		/// line.
		/// </summary>
		public override void Write(String s) {
			this._ContentLength += s.Length;
			if (this.HttpContext != null && this._ContentLength - this._LastClientConnectedCheckContentLength > 131072) {
				Thread.Sleep(1);
				if (!this.HttpContext.Response.IsClientConnected)
					throw new ApplicationException("Client disconnected.");
				this._LastClientConnectedCheckContentLength = this._ContentLength;
			}
			if (this._OutputStream == null) { // Input stream.
				if (this._Content.Count == 0)
					this.HardNewLine();
				this._Content[this._Content.Count - 1].Append(s);
				this._NewLine = false;
				// Content length minus what the file already holds approximates what is still in
				// memory. Once that passes MemoryLimit, the buffer is written to the file and
				// cleared.
				if (this._ContentLength - (this.FileStream != null ? this.FileStream.Length : 0) > this.MemoryLimit)
					this._WriteContentToFile(); // Over limit, write to file.
			}
			else { // Output stream.
				if (!String.IsNullOrEmpty(s)) {
					var stringBytes = Encoding.UTF8.GetBytes(s);
					this._OutputStream.Write(stringBytes, 0, stringBytes.Length);
				}
			}
		}

		/// <summary>
		/// Every line of the other writer is appended through Write onto the current line, so its
		/// line breaks are not kept.
		/// </summary>
		public void Write(HttpTextWriter http) {
			foreach (var line in http._Content)
				this.Write(line.ToString());
		}

		/// <summary>
		/// A writer that is not a text writer is written out and its bytes are read as UTF-8.
		/// </summary>
		public void Write(HttpWriter http) {
			if (http is HttpTextWriter)
				this.Write((HttpTextWriter)http);
			else
				using (var stream = new MemoryStream()) {
					http.WriteTo(stream);
					this.Write(Encoding.UTF8.GetString(stream.ToArray()));
				}
		}

		public WriteHttp WriteDelegate {
			get {
				return this._Write;
			}
			set {
				this._Write = value;
			}
		}

		/// <summary>
		/// If OpenFile does not produce a stream, the content stays in memory and is not cleared.
		/// </summary>
		private void _WriteContentToFile() {
			if (this.FileStream == null)
				this.OpenFile();
			if (this.FileStream != null) {
				this.WriteTo(this.FileStream);
				this._Content.Clear();
			}
		}

		/// <summary>
		/// When a delegate is set, the stream is kept as _OutputStream, so later Write and
		/// HardNewLine calls on this writer keep going to that stream.
		/// </summary>
		public override void WriteTo(Stream stream) {
			if (this._Write == null) {
				foreach (StringBuilder line in this._Content) {
					if (line.Length > 0) {
						var lineBytes = Encoding.UTF8.GetBytes(line.ToString());
						stream.Write(lineBytes, 0, lineBytes.Length);
						stream.WriteByte((byte)13);
						stream.WriteByte((byte)10);
					}
				}
			}
			else {
				this._OutputStream = stream;
				this._Write();
			}
		}
	}

	/// <summary>
	/// Responds with the most recent UTC write date among the files in the assembly's directory,
	/// formatted as yyyy.MM.dd. Files named Custom, .config files and .vshost. files are skipped.
	/// If no file qualifies, the result is DateTime.MinValue, written as 0001.01.01.
	/// </summary>
	public sealed class Version : IHttpResponse {
		private Configuration _Configuration;
		private HttpContext _HttpContext;

		public Configuration Configuration {
			set {
				this._Configuration = value;
			}
		}

		public String GetVersion() {
			return null;
		}

		public HttpContext HttpContext {
			set {
				this._HttpContext = value;
			}
		}

		public HttpWriter ProcessRequest() {
			var http = new HttpTextWriter(this._HttpContext, "text/plain");
			var lastModified = DateTime.MinValue;
			var directory = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
			foreach (var file in Directory.GetFiles(directory)) {
				if (Path.GetFileNameWithoutExtension(file) != "Custom"
					&& Path.GetExtension(file) != ".config"
					&& !file.Contains(".vshost.")
					&& File.GetLastWriteTimeUtc(file) > lastModified)
					lastModified = File.GetLastWriteTimeUtc(file);
			}
			http.Write(lastModified.ToString("yyyy.MM.dd"));
			return http;
		}
	}

	public class ImmutableObjectInitializer {
	}

	public partial class ImmutableObjectWithInitializer : IImmutableObjectWithInitializer {
		/// <summary>
		/// Set once an initializer has closed the object. After that, any new Initializer for this
		/// object throws.
		/// </summary>
		protected bool _Initialized = false;

		/// <summary>
		/// Passing true closes the object, so a second CreateInitializer call on the same object
		/// throws InvalidOperationException. Subclasses can call _CreateInitializer(false) to get
		/// an initializer that leaves the object open.
		/// </summary>
		public ImmutableObjectInitializer CreateInitializer() {
			return this._CreateInitializer(true);
		}

		protected virtual ImmutableObjectInitializer _CreateInitializer(bool initialized) {
			return new Initializer<ImmutableObjectWithInitializer>(this, initialized);
		}

		public class Initializer<T> : ImmutableObjectInitializer
			where T : ImmutableObjectWithInitializer {
			protected readonly T _Object;

			public Initializer(T @object, bool initialized) {
				if (@object._Initialized)
					throw new InvalidOperationException("Object cannot be modified after it has been created.");
				@object._Initialized = initialized;
				this._Object = @object;
			}
		}
	}

	public static class HttpUtility {
		public static String HtmlAttributeEncode(String s) {
			return global::System.Web.HttpUtility.HtmlAttributeEncode(s);
		}

		public static String HtmlEncode(String s) {
			return global::System.Web.HttpUtility.HtmlEncode(s);
		}

		public static NameValueCollection ParseQueryString(String s) {
			return global::System.Web.HttpUtility.ParseQueryString(s);
		}

		/// <summary>
		/// Letters and digits, including non-ASCII ones, and the listed punctuation pass through
		/// unchanged. A space becomes '+', and every other character is encoded through UrlEncode.
		/// For example, "a b&amp;c" gives "a+b%26c". Null and empty input both return an empty
		/// string.
		/// </summary>
		public static String QueryStringEncode(String s) {
			if (String.IsNullOrEmpty(s))
				return "";
			var encoded = new StringBuilder();
			foreach (var c in s) {
				if (Char.IsLetterOrDigit(c))
					encoded.Append(c);
				else {
					switch (c) {
						case '-':
						case '_':
						case '.':
						case '~':
							encoded.Append(c);
							break;
						case '!':
						case '$':
						case '\'':
						case '(':
						case ')':
						case '*':
						case ',':
						case ';':
							encoded.Append(c);
							break;
						case ' ':
							encoded.Append('+');
							break;
						case '/':
						case '?':
						case ':':
						case '@':
							encoded.Append(c);
							break;
						case '"':
						case '`':
						case '{':
						case '}':
							encoded.Append(c);
							break;
						default:
							encoded.Append(UrlEncode(c.ToString()));
							break;
					}
				}
			}
			return encoded.ToString();
		}

		public static String UrlDecode(String s) {
			return global::System.Web.HttpUtility.UrlDecode(s);
		}

		public static String UrlEncode(String s) {
			return global::System.Web.HttpUtility.UrlEncode(s);
		}
	}
}
