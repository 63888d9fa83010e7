/*
 * Wraps a script closure that yields a list of values for the cursor's current row. Preparation,
 * script type and tracing are delegated to the closure.
 */
using System.Collections.Generic;
using System.Xml;
using Dralenex.System;

namespace Dralenex.Compose.RS
{
	public class ReportValues
	{
		private ScriptClosure _Values;

		/// <summary>
		/// Used only by Clone, which sets _Values itself.
		/// </summary>
		private ReportValues()
		{
		}

		public ReportValues(ScriptClosure values)
		{
			_Values = values;
		}

		public ReportValues Clone()
		{
			return new ReportValues() { _Values = (ScriptClosure) _Values.Clone() };
		}

		public List<object> GetValues(ReportCursor cursor)
		{
			return _Values._Execute<List<object>>(cursor);
		}

		public void Prepare(IEnumerable<string> parameterNames, IEnumerable<ScriptType> parameterTypes)
		{
			_Values.Prepare(parameterNames, parameterTypes);
		}

		public ScriptType ScriptType
		{
			get { return _Values.ScriptType; }
		}

		public void WriteTrace(XmlTextWriter xml, string name)
		{
			_Values.WriteTrace(xml, name);
		}
	}
}
