// Stands in for the Gurock SmartInspect logging library (Gurock.SmartInspect), which is not served as a package.
// Only the members Dralenex calls. There is no viewer and no TCP/pipe transport: when enabled with a connections
// string that names a log file (e.g. text(filename="log.txt") or file(filename="log.sil")), entries are appended
// to that file as text lines; otherwise they are dropped.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Gurock.SmartInspect
{
	public enum ClockResolution
	{
		Standard,
		High
	}

	public enum LogEntryType
	{
		Message,
		Warning,
		Error,
		EnterMethod,
		LeaveMethod,
		Object,
		Source,
		WebContent,
		Watch,
		Counter
	}

	public enum SourceId
	{
		Xml
	}

	public class SmartInspect : IDisposable
	{
		private static readonly Regex __Protocol = new Regex(@"\b(?:file|text)\s*\((?<options>(?:""[^""]*""|[^)])*)\)", RegexOptions.IgnoreCase);
		private static readonly Regex __FileName = new Regex(@"(?:^|,)\s*filename\s*=\s*(?:""(?<name>[^""]*)""|(?<name>[^,]*))", RegexOptions.IgnoreCase);

		private readonly object _Lock = new object();
		private string _Connections;
		private string _FileName;

		public SmartInspect(string appName)
		{
			AppName = appName;
		}

		public string AppName { get; private set; }

		public bool Enabled { get; set; }

		public ClockResolution Resolution { get; set; }

		public string Connections
		{
			get { return _Connections; }
			set
			{
				_Connections = value;
				_FileName = null;
				Match protocol = value == null ? Match.Empty : __Protocol.Match(value);
				if (protocol.Success)
				{
					Match fileName = __FileName.Match(protocol.Groups["options"].Value);
					if (fileName.Success && fileName.Groups["name"].Value.Trim() != "")
						_FileName = fileName.Groups["name"].Value.Trim();
				}
			}
		}

		// Nothing is held open between entries, so disposing only stops further entries.
		public void Dispose()
		{
			Enabled = false;
		}

		internal void Write(string sessionName, LogEntryType type, string title, string details)
		{
			string fileName = _FileName;
			if (!Enabled || fileName == null)
				return;

			var line = new StringBuilder();
			// High only prints seven fraction digits of DateTime.Now here; SmartInspect's High
			// resolution reads a finer timer for its timestamps.
			line.Append(DateTime.Now.ToString(Resolution == ClockResolution.High ? "yyyy-MM-dd HH:mm:ss.fffffff" : "yyyy-MM-dd HH:mm:ss.fff"));
			line.Append('\t').Append(AppName).Append('\t').Append(sessionName).Append('\t').Append(type).Append('\t').Append(title);
			line.Append(Environment.NewLine);
			if (!string.IsNullOrEmpty(details))
			{
				foreach (string detail in details.Replace("\r\n", "\n").TrimEnd('\n').Split('\n'))
					line.Append('\t').Append(detail).Append(Environment.NewLine);
			}
			// An append that fails throws into the logging call here, while SmartInspect does not
			// throw from logging calls and reports connection errors through its Error event.
			lock (_Lock)
				File.AppendAllText(fileName, line.ToString());
		}
	}

	public static class SiAuto
	{
		public static readonly SmartInspect Si = new SmartInspect("Auto");
		public static readonly Session Main = new Session(Si, "Main");
	}

	public class Session
	{
		private readonly Dictionary<string, long> _Counters = new Dictionary<string, long>();

		public Session(SmartInspect parent, string name)
		{
			Parent = parent;
			Name = name;
		}

		public SmartInspect Parent { get; private set; }

		public string Name { get; private set; }

		public Color Color { get; set; }

		public bool IsOn()
		{
			// Only the parent's Enabled decides here; in SmartInspect a session is on only when it
			// is also Active.
			return Parent.Enabled;
		}

		public void ResetColor()
		{
			Color = Color.Empty;
		}

		private void Write(LogEntryType type, string title, string details)
		{
			if (IsOn())
				Parent.Write(Name, type, title, details);
		}

		public void LogMessage(string title)
		{
			Write(LogEntryType.Message, title, null);
		}

		public void LogWarning(string title)
		{
			Write(LogEntryType.Warning, title, null);
		}

		public void LogException(Exception e)
		{
			Write(LogEntryType.Error, e.GetType().FullName + ": " + e.Message, e.ToString());
		}

		public void EnterMethod(string methodName)
		{
			Write(LogEntryType.EnterMethod, methodName, null);
		}

		public void LeaveMethod(string methodName)
		{
			Write(LogEntryType.LeaveMethod, methodName, null);
		}

		public void LogSql(string title, string sql)
		{
			Write(LogEntryType.Source, title, sql);
		}

		public void LogSource(string title, string source, SourceId id)
		{
			Write(LogEntryType.Source, title + " (" + id + ")", source);
		}

		public void LogCustomContext(string title, LogEntryType type, ViewerContext context)
		{
			Write(type, title, context.ViewerData);
		}

		public void Watch(string name, object value)
		{
			Write(LogEntryType.Watch, name + " = " + (value == null ? "<null>" : value.ToString()), null);
		}

		public void IncCounter(string name)
		{
			Write(LogEntryType.Counter, name + " = " + AddToCounter(name, 1), null);
		}

		public void DecCounter(string name)
		{
			Write(LogEntryType.Counter, name + " = " + AddToCounter(name, -1), null);
		}

		private long AddToCounter(string name, long delta)
		{
			lock (_Counters)
			{
				long value;
				_Counters.TryGetValue(name, out value);
				_Counters[name] = value += delta;
				return value;
			}
		}
	}

	public abstract class ViewerContext
	{
		protected readonly StringBuilder Data = new StringBuilder();

		public string ViewerData
		{
			get { return Data.ToString(); }
		}
	}

	public class DataViewerContext : ViewerContext
	{
		public void AppendText(string text)
		{
			Data.Append(text);
		}
	}

	public class ValueListViewerContext : ViewerContext
	{
		public void AppendKeyValue(string key, object value)
		{
			Data.Append(key).Append('=').Append(value).Append(Environment.NewLine);
		}

		public void AppendLine(string line)
		{
			Data.Append(line).Append(Environment.NewLine);
		}
	}
}
