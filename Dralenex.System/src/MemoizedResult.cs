/*
 * Holds a cached script value together with the call arguments that produced it. When asked to
 * purge, it hands itself to the purge delegate supplied by its creator.
 */
using Dralenex;

namespace Dralenex.System {
	public sealed class MemoizedResult : ILongLivedObject {

		private ScriptValue _Value;
		private MemoizedParameters _Parameters;
		private PurgeLongLivedObject _Purge;

		private MemoizedResult () {
		}

		public MemoizedResult (ScriptValue value, MemoizedParameters parameters, PurgeLongLivedObject purge) {
			_Value = value;
			_Parameters = parameters;
			_Purge = purge;
		}

		public string GetName () {
			return null;
		}

		public MemoizedParameters Parameters {
			get { return _Parameters; }
		}

		public void Purge () {
			_Purge (this);
		}

		public ScriptValue Value {
			get { return _Value; }
		}

		/// <summary>
		/// A shared instance built by the private constructor, with every field left null.
		/// </summary>
		public static MemoizedResult Null = new MemoizedResult ();
	}

}
