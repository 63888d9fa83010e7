/*
 * Flags one task instance for cancellation. The host sets Configuration, HttpContext and
 * QueryString before calling ProcessRequest. That method reads TaskId, TaskInstanceId and an
 * optional RedirectUrl, then sets the instance's Cancel column to 'Y' in the Dralenex data source.
 * It finishes by redirecting through an exception or by returning null.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using Dralenex.System;

namespace Dralenex.Application
{
    public class CancelTask : IHttpResponse, IRequiresQueryString
    {
        private Configuration _Configuration;
        private HttpContext _HttpContext;
        private NameValueCollection _QueryString;

        public Configuration Configuration
        {
            set { _Configuration = value; }
            get { return _Configuration; }
        }

        public string GetVersion()
        {
            return null;
        }

        public HttpContext HttpContext
        {
            set { _HttpContext = value; }
        }

        public virtual Dralenex.System.HttpWriter ProcessRequest()
        {
            string taskId = null;
            string taskInstanceId = null;
            string redirectUrl = null;

            // Keys are compared ignoring case, so taskid or TASKID are accepted as well as TaskId.
            foreach (string key in _QueryString.AllKeys)
            {
                if (key.Equals("TaskId", StringComparison.OrdinalIgnoreCase))
                    taskId = _QueryString[key];
                if (key.Equals("TaskInstanceId", StringComparison.OrdinalIgnoreCase))
                    taskInstanceId = _QueryString[key];
                if (key.Equals("RedirectUrl", StringComparison.OrdinalIgnoreCase))
                    redirectUrl = _QueryString[key];
            }

            // Both ids are required; a missing one stops the request before any database work.
            if (taskId == null)
                throw new UserException("Check", "'TaskId' is required.");
            if (taskInstanceId == null)
                throw new UserException("Check", "'TaskInstanceId' is required.");

            // the task reads [Cancel] before each of its steps and stops there
            NativeSqlStatement statement = new NativeSqlStatement();
            statement.Sql("UPDATE [Dralenex].[TaskInstances] SET [Cancel] = :Cancel: WHERE [TaskId] = :TaskId: AND [TaskInstanceId] = :TaskInstanceId:");
            statement.SetParameter("Cancel", "Y");
            statement.SetParameter("TaskId", taskId);
            // The instance id must be an integer string; int.Parse throws for a value such as
            // 'abc' even after the presence checks have passed.
            statement.SetParameter("TaskInstanceId", int.Parse(taskInstanceId));
            _Configuration.DataSources["Dralenex"].Execute(statement);

            // The redirect is signalled by throwing, with the path resolved by Root.AppendPath;
            // without RedirectUrl the response body is null.
            if (redirectUrl != null)
                throw new HttpRedirectException(Root.AppendPath(redirectUrl));
            else
                return null;
        }

        public NameValueCollection QueryString
        {
            set { _QueryString = value; }
        }
    }
}
