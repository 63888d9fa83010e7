/*
 * Runs a GET request in-process with no network connection. The URL is resolved against localhost,
 * cookies and uploaded files go into the request headers and body, and the response status,
 * headers and body are captured into fields that callers read afterwards. Chunked response bodies
 * are stripped of their framing as they arrive. ConvertToMhtml replaces the captured body with a
 * multipart MHTML archive, fetching related resources through Host.ProcessRequest and keeping them
 * in a static cache shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Mime;
using System.Text;
using System.Web;

namespace Dralenex.Host
{
	public class HostWorkerRequest : HttpWorkerRequest
	{
		/// <summary>
		/// Separates the parts of the upload body and is also reported in the Content-Type request
		/// header.
		/// </summary>
		public static readonly string Boundary = "__-__-__";
		/// <summary>
		/// Keyed by URL, ignoring case; every access is locked, and entries are only ever added.
		/// </summary>
		private static Dictionary<string, HostWorkerRequest> __CachedRequests =
			new Dictionary<string, HostWorkerRequest>(StringComparer.OrdinalIgnoreCase);

		private Uri _Uri;
		private string _CacheControl;
		private ContentType _ContentType;
		private MemoryStream _ResponseStream;
		private int _StatusCode;
		private string _StatusDescription;
		private int _ResponseLength;
		private string _RedirectUrl;
		private List<string> _RequestCookies;
		private List<string> _ResponseCookies;
		private byte[] _RequestBody;
		private Boolean _Chunked;
		/// <summary>
		/// -1 means a chunk-size line is expected, a positive value means chunk data is arriving,
		/// and 0 means the chunk's trailing CRLF is expected.
		/// </summary>
		private Int32 _ChunkLength;

		public HostWorkerRequest(string url) : this(url, null, null) { }
		public HostWorkerRequest(string url, IEnumerable<string> cookies) : this(url, cookies, null) { }

		/// <summary>
		/// url is a path and query starting with '/', since it is appended directly to the host;
		/// "/page?x=1" gives localhost/page?x=1.
		/// </summary>
		public HostWorkerRequest(string url, IEnumerable<string> cookies, IEnumerable<string> files)
		{
			_Uri = new Uri("http://localhost" + url);
			if (cookies != null)
				_RequestCookies = new List<string>(cookies);
			if (files != null)
			{
				var stream = new MemoryStream();
				var query = HttpUtility.ParseQueryString(_Uri.Query);
				// Each id names a query parameter whose value is a local file path; ids with
				// missing or empty values add no part. Each part is a header block followed by the
				// file's bytes, deflate-compressed.
				foreach (var id in files)
				{
					var path = query[id];
					if (!String.IsNullOrEmpty(path))
					{
						using (var file = File.OpenRead(path))
						{
							byte[] bytes;
							bytes = Encoding.UTF8.GetBytes(
								"--" + Boundary + "\r\n" +
								"Content-Disposition: form-data name=\"" + id + "\"; " +
								"filename=\"" + path + "\"\r\n" +
								"Content-Type: application/vnd.telvato-upload\r\n" +
								"\r\n");
							stream.Write(bytes, 0, bytes.Length);

							bytes = new byte[4096];
							int n;
							// leaveOpen is true so disposing the deflate stream writes its
							// compressed tail but keeps the body stream open for the next part.
							using (var deflate = new DeflateStream(stream, CompressionMode.Compress, true))
							{
								while ((n = file.Read(bytes, 0, bytes.Length)) != 0)
									deflate.Write(bytes, 0, n);
							}
						}
					}
				}

				// The closing boundary is added only when some part was written; otherwise
				// _RequestBody stays null and the request has no body.
				if (stream.Length > 0)
				{
					var bytes = Encoding.UTF8.GetBytes("\r\n--" + Boundary + "--\r\n");
					stream.Write(bytes, 0, bytes.Length);
					_RequestBody = stream.ToArray();
				}
			}

			_ResponseLength = 0;
			_ResponseStream = new MemoryStream();
			_ResponseCookies = new List<string>();
			_ChunkLength = -1;
		}

		/// <summary>
		/// Builds a multipart/related MIME document with boundary "=_". The constructor writes the
		/// headers and the first part, AppendResource adds further parts, and GetBytes closes the
		/// document. GetBytes must be the last call, since every call appends another closing
		/// boundary.
		/// </summary>
		class Mhtml
		{
			StringBuilder _Mhtml;

			public Mhtml(string subject, string contentLocation, ContentType contentType, MemoryStream resourceStream)
			{
				_Mhtml = new StringBuilder();
				_Write("From: <Saved by Dralenex Suite>");
				_Write("Subject: " + subject);
				_Write("MIME-Version: 1.0");
				_Write("Content-Type: multipart/related; type=\"text/html\"; boundary=\"=_\"");

				AppendResource(contentLocation, contentType, resourceStream);
			}

			public void AppendResource(string contentLocation, ContentType contentType, MemoryStream resourceStream)
			{
				_Write("");
				_Write("--=_");
				_Write("Content-Type: " + contentType.ToString());
				_Write("Content-Transfer-Encoding: base64");
				_Write("Content-Location: http://localhost" + contentLocation);
				_Write("");
				_Write(Convert.ToBase64String(resourceStream.ToArray(), Base64FormattingOptions.InsertLineBreaks));
			}

			public byte[] GetBytes()
			{
				_Write("");
				_Write("--=_--");
				return Encoding.ASCII.GetBytes(_Mhtml.ToString());
			}

			void _Write(string s)
			{
				_Mhtml.Append(s);
				_Mhtml.Append("\r\n");
			}
		}

		public string CacheControl
		{
			get { return _CacheControl; }
		}

		public ContentType ContentType
		{
			get { return _ContentType; }
		}

		/// <summary>
		/// Must run after the request has been processed, so _ContentType and _ResponseStream hold
		/// the page; the page's part is labelled with rootUrlPath rather than its own path.
		/// </summary>
		public void ConvertToMhtml(IEnumerable<string> relatedResourceUrls, string rootUrlPath, string rootFilePath, Dictionary<string, string> cookies, Host.HandleException handleException)
		{
			var mhtml = new Mhtml(_Uri.AbsolutePath, rootUrlPath, _ContentType, _ResponseStream);
			foreach (var relatedResourceUrl in relatedResourceUrls)
			{
				HostWorkerRequest request;
				bool cached;
				lock (__CachedRequests)
					cached = __CachedRequests.ContainsKey(relatedResourceUrl);
				// A resource whose processing fails or yields no stream is left out of the archive
				// and not cached, so a later conversion tries it again.
				if (!cached)
				{
					request = new HostWorkerRequest(relatedResourceUrl, cookies.Values);
					var context = new HttpContext(request);
					context.Items["Identity"] = global::System.Security.Principal.WindowsIdentity.GetCurrent();
					if (!Host.ProcessRequest(rootUrlPath, rootFilePath, context, handleException) || request.ResponseStream == null)
						continue;

					lock (__CachedRequests)
						__CachedRequests[relatedResourceUrl] = request;
				}
				else lock (__CachedRequests) request = __CachedRequests[relatedResourceUrl];
				mhtml.AppendResource(request._Uri.PathAndQuery, request.ContentType, request.ResponseStream);
			}

			var bytes = mhtml.GetBytes();
			// From here on, ResponseStream and the content type describe the MHTML archive instead
			// of the page.
			_ResponseStream = new MemoryStream(bytes);
			_ResponseLength = bytes.Length;
			_ContentType = new ContentType("text/mhtml");
		}

		public override void EndOfRequest() { }

		public override void FlushResponse(bool finalFlush) { }

		public override string GetHttpVerbName()
		{
			return "GET";
		}

		public override string GetHttpVersion()
		{
			return "HTTP/1.1";
		}

		public override string GetKnownRequestHeader(int index)
		{
			switch (index)
			{
				// The user agent is fixed. Cookies are joined with "; ", or null when none were
				// given. The content type always names the multipart boundary, even without a
				// body.
				case HttpWorkerRequest.HeaderUserAgent: return "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1)";
				case HttpWorkerRequest.HeaderCookie: if (_RequestCookies == null) return null; else return String.Join("; ", _RequestCookies.ToArray());
				case HttpWorkerRequest.HeaderContentType: return "multipart/form-data; boundary=" + Boundary;
			}
			return base.GetKnownRequestHeader(index);
		}

		/// <summary>
		/// Mono chunks an HTTP/1.1 response unless the gateway is CGI, and then sends unbuffered
		/// writes without their chunk sizes; as CGI, they arrive whole.
		/// </summary>
		public override string GetServerVariable(string name)
		{
			return name == "GATEWAY_INTERFACE" ? "CGI/1.1" : null;
		}

		public override string GetLocalAddress()
		{
			return _Uri.Host;
		}

		public override int GetLocalPort()
		{
			return _Uri.Port;
		}

		/// <summary>
		/// .NET's default is the URI path; Mono's is null, which fails every read of the server variables.
		/// </summary>
		public override string GetFilePath()
		{
			return GetUriPath();
		}

		public override byte[] GetPreloadedEntityBody()
		{
			return _RequestBody;
		}

		public override string GetQueryString()
		{
			// Strips the leading '?'; with no query the result is empty.
			return _Uri.Query != "" ? _Uri.Query.Substring(1) : "";
		}

		public override string GetRawUrl()
		{
			return _Uri.PathAndQuery;
		}

		public override string GetRemoteAddress()
		{
			// The remote side is reported as the local host, with port 0.
			return GetLocalAddress();
		}

		public override int GetRemotePort()
		{
			return 0;
		}

		public override string GetUriPath()
		{
			return _Uri.LocalPath;
		}

		public override bool IsEntireEntityBodyIsPreloaded()
		{
			return true;
		}

		public string RedirectUrl
		{
			get { return _RedirectUrl; }
		}

		public IEnumerable<string> ResponseCookies
		{
			get { return _ResponseCookies; }
		}

		public MemoryStream ResponseStream
		{
			get { return _ResponseStream; }
		}

		/// <summary>
		/// Set-Cookie keeps only the name=value text before the first ';', so the value can be sent
		/// back as a request cookie. Transfer-Encoding switches on chunk parsing, and other headers
		/// are ignored.
		/// </summary>
		public override void SendKnownResponseHeader(int index, string value)
		{
			switch (index)
			{
				case HeaderCacheControl:
					_CacheControl = value; break;
				case HeaderContentType:
					_ContentType = new ContentType(value); break;
				case HeaderLocation:
					_RedirectUrl = value; break;
				case HeaderSetCookie:
					_ResponseCookies.Add(value.Substring(0, value.IndexOf(';'))); break;
				case HeaderTransferEncoding:
					_Chunked = value.StartsWith("chunked", StringComparison.OrdinalIgnoreCase); break;
			}
		}

		public override void SendResponseFromFile(IntPtr handle, long offset, long length)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override void SendResponseFromMemory(byte[] data, int length)
		{
			// Each chunk arrives as separate writes. A size line "1A\r\n" drops its CRLF, parses
			// as hex 26, and raises the expected total. Data writes then append until the stream
			// reaches that total, setting 0, and the following CRLF resets to -1. The final
			// "0\r\n" gives 0, so its CRLF resets too; a bare CRLF while a size is expected
			// changes nothing.
			if (_Chunked)
			{
				if (_ChunkLength == -1)
				{
					var s = Encoding.ASCII.GetString(data, 0, length - 2);
					if (s.Length > 0)
					{
						_ChunkLength = Convert.ToInt32(s, 16);
						_ResponseLength += _ChunkLength;
					}
				}
				else if (_ChunkLength > 0)
				{
					_ResponseStream.Write(data, 0, length);
					if (_ResponseStream.Length == _ResponseLength)
						_ChunkLength = 0;
				}
				else _ChunkLength = -1;
			}
			else
			{
				// Without chunking, every write is appended whole and counted.
				_ResponseStream.Write(data, 0, length);
				_ResponseLength += length;
			}
		}

		public override void SendStatus(int statusCode, string statusDescription)
		{
			_StatusCode = statusCode;
			_StatusDescription = statusDescription;
		}

		public override void SendUnknownResponseHeader(string name, string value)
		{
		}

		public int StatusCode
		{
			get { return _StatusCode; }
		}

		public string StatusDescription
		{
			get { return _StatusDescription; }
		}
	}
}
