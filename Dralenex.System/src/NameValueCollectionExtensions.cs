/*
 * Copies every key and value from an exception context into a NameValueCollection, appending to
 * existing keys rather than replacing them.
 */
namespace Dralenex.System {
	public static class NameValueCollectionExtensions {
		public static void Add(this global::System.Collections.Specialized.NameValueCollection nameValueCollection, Dralenex.System.IDralenexExceptionContext context) {
			var exceptionContext = context.GetExceptionContext();
			foreach (var key in exceptionContext.AllKeys) {
				nameValueCollection.Add(key, exceptionContext[key]);
			}
		}
	}
}
