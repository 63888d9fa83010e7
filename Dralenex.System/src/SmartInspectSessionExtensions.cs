/*
 * Adds logging helpers to SmartInspect sessions for database commands, mail messages, HTTP
 * requests and responses, URLs, users and DralenexException chains. Most of them build a key/value
 * list, with a header line per section followed by keys indented by two spaces, and pass it to
 * LogCustomContext. Database commands are logged as SQL text through LogSql instead. Request form
 * fields and headers pass through IsSensitiveKey, which replaces matching values with ***.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Text;
using System.Web;

using Gurock.SmartInspect;

namespace Dralenex.System
{
    public static class SmartInspectSessionExtensions
    {
        public static void LogDbCommand(this Session session, string message, DbCommand command)
        {
            var sb = new StringBuilder();
            sb.Append(command.CommandText);
            sb.Append("\n");
            foreach (DbParameter parameter in command.Parameters)
            {
                sb.Append("\n-- ");
                sb.Append(parameter.ParameterName);
                sb.Append(" = ");
                // A null reference and DBNull.Value both print as NULL.
                if (parameter.Value == null || parameter.Value == DBNull.Value)
                {
                    sb.Append("NULL");
                }
                else if (parameter.DbType == global::System.Data.DbType.AnsiString || parameter.DbType == global::System.Data.DbType.AnsiStringFixedLength || parameter.DbType == global::System.Data.DbType.String || parameter.DbType == global::System.Data.DbType.StringFixedLength)
                {
                    sb.Append("'" + parameter.Value.ToString().Replace("'", "''") + "'");
                }
                else
                {
                    // Non-string types such as numbers and dates use their default ToString, which
                    // follows the current culture.
                    sb.Append(parameter.Value.ToString());
                }
            }
            session.LogSql(message, sb.ToString());
        }

        /// <summary>
        /// Records the addressing, subject and delivery settings of a message, not its body or
        /// attachments.
        /// </summary>
        public static void LogMailMessage(this Session session, string message, SmtpClient smtp, MailMessage mailMessage)
        {
            var valueList = new ValueListViewerContext();
            valueList.AppendKeyValue("From", mailMessage.From.ToString());
            valueList.AppendKeyValue("To", mailMessage.To.ToString());
            // Cc and Bcc lines appear only when they have recipients, while From and To are always
            // written.
            if (mailMessage.CC.Count > 0)
                valueList.AppendKeyValue("Cc", mailMessage.CC.ToString());
            if (mailMessage.Bcc.Count > 0)
                valueList.AppendKeyValue("Bcc", mailMessage.Bcc.ToString());
            valueList.AppendKeyValue("Subject", mailMessage.Subject);
            valueList.AppendLine("Delivery");
            valueList.AppendKeyValue("  Method", Enum.GetName(typeof(SmtpDeliveryMethod), smtp.DeliveryMethod));
            valueList.AppendKeyValue("  Host", smtp.Host);
            valueList.AppendKeyValue("  Port", smtp.Port);
            if (smtp.Credentials != null)
            {
                // The credential is looked up for the client's own host and port with no
                // authentication type, and only its user name is logged.
                var credential = smtp.Credentials.GetCredential(smtp.Host, smtp.Port, null);
                if (credential != null)
                    valueList.AppendKeyValue("  UserName", credential.UserName);
            }
            // The pickup path is listed only when that delivery method is in use.
            if (smtp.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                valueList.AppendKeyValue("  PickupPath", smtp.PickupDirectoryLocation);
            session.LogCustomContext(message, LogEntryType.WebContent, valueList);
        }

        /// <summary>
        /// Logs the request path relative to the application root, along with the method, client
        /// address and user agent. The query string, form and headers each get their own section.
        /// </summary>
        public static void LogHttpRequest(this Session session, string message, HttpRequest request)
        {
            var valueList = new ValueListViewerContext();
            valueList.AppendKeyValue("Path and Name", Root.GetRelativePath(request.Url.AbsolutePath));
            valueList.AppendKeyValue("Request Type", request.RequestType);
            valueList.AppendKeyValue("User Address", request.UserHostAddress);
            valueList.AppendKeyValue("User Agent", request.UserAgent);
            if (request.QueryString.Count > 0)
            {
                valueList.AppendLine("Query String");
                foreach (string key in request.QueryString.AllKeys)
                    valueList.AppendKeyValue("  " + key, request.QueryString[key]);
            }
            if (request.Form.Count > 0)
            {
                valueList.AppendLine("Form");
                foreach (string key in request.Form.AllKeys)
                    valueList.AppendKeyValue("  " + key, IsSensitiveKey(key) ? "***" : request.Form[key]);
            }
            if (request.Headers.Count > 0)
            {
                valueList.AppendLine("Headers");
                foreach (string key in request.Headers.AllKeys)
                    valueList.AppendKeyValue("  " + key, IsSensitiveKey(key) ? "***" : request.Headers[key]);
            }
            session.LogCustomContext(message, LogEntryType.WebContent, valueList);
        }

        public static void LogHttpResponse(this Session session, string message, HttpResponse response)
        {
            var valueList = new ValueListViewerContext();
            // The status reads like 404 (Not Found).
            valueList.AppendKeyValue("Status", response.StatusCode + " (" + response.StatusDescription + ")");
            if (response.Headers.Count > 0)
            {
                valueList.AppendLine("Headers");
                foreach (string key in response.Headers.AllKeys)
                    valueList.AppendKeyValue("  " + key, response.Headers[key]);
            }
            session.LogCustomContext(message, LogEntryType.WebContent, valueList);
        }

        /// <summary>
        /// Logs the message chain of an exception and its inner exceptions, plus the context
        /// details stored in its Data.
        /// </summary>
        public static void LogDralenexException(this Session session, DralenexException exception)
        {
            var messageList = new global::System.Collections.Generic.List<string>();
            Exception current = exception;
            while (current != null)
            {
                if (current.Message != "")
                {
                    // Only a message equal to the one directly before it is dropped. Wrap<T>
                    // copies the inner message onto its wrapper, so an outer A over an inner A
                    // over an innermost B logs (1) A and (2) B.
                    if (messageList.Count == 0 || messageList[messageList.Count - 1] != current.Message)
                        messageList.Add(current.Message);
                }
                current = current.InnerException;
            }
            var valueList = new ValueListViewerContext();
            valueList.AppendLine("Messages:");
            for (int i = 0; i < messageList.Count; i++)
                valueList.AppendKeyValue("  (" + (i+1).ToString() + ")", messageList[i]);
            // Data["Context"] must hold a NameValueCollection or nothing, because the cast throws
            // for any other type.
            var details = (global::System.Collections.Specialized.NameValueCollection)exception.Data["Context"];
            valueList.AppendLine("Details:");
            if (details != null && details.Count > 0)
            {
                // Keys are listed from last to first, so the most recently added detail comes
                // first.
                for (int i = details.Count - 1; i >= 0; i--)
                    valueList.AppendKeyValue("  " + details.GetKey(i), details[details.GetKey(i)]);
            }
            // If Data["Reason"] holds, say, a timeout, the entry title reads "The system cannot
            // process this request due to a timeout."
            session.LogCustomContext("The system cannot process this request" + (exception.Data["Reason"] != null ? " due to " + exception.Data["Reason"].ToString() : "") + ".", LogEntryType.Error, valueList);
        }

        public static void LogUrl(this Session session, string message, Url url)
        {
            var valueList = new ValueListViewerContext();
            // Scheme and host are left out only when the host is exactly the lower-case string
            // localhost.
            if (url.Host != "localhost")
            {
                valueList.AppendKeyValue("Scheme", url.Scheme);
                valueList.AppendKeyValue("Host", url.Host);
            }
            valueList.AppendKeyValue("Path and Name", url.ResourcePathAndName);
            if (url.QueryString.Count > 0)
            {
                valueList.AppendLine("Query String");
                foreach (string key in url.QueryString.AllKeys)
                    valueList.AppendKeyValue("  " + key, url.QueryString[key]);
            }
            session.LogCustomContext(message, LogEntryType.WebContent, valueList);
        }

        /// <summary>
        /// Logs a user's id, access attributes, attributes and access criteria.
        /// </summary>
        public static void LogUser(this Session session, string message, User user)
        {
            var valueList = new ValueListViewerContext();
            valueList.AppendKeyValue("Id", user.Id);
            valueList.AppendKeyValue("Access Attributes", String.Join(", ", user.AccessAttributes.ToArray()));
            if (user.Attributes.Count > 0)
            {
                valueList.AppendLine("Attributes");
                foreach (string key in user.Attributes.Keys)
                    valueList.AppendKeyValue("  " + key, user.Attributes[key]);
            }
            if (user.AccessCriteria.Count > 0)
            {
                foreach (var accessCriterium in user.AccessCriteria)
                {
                    // Each criteria group gets its own heading from its Type. Each filter set
                    // under it becomes one line holding its name and its comma-joined filters.
                    valueList.AppendLine(accessCriterium.Type + " Access Criteria");
                    foreach (var accessFilters in accessCriterium)
                        valueList.AppendKeyValue("  " + accessFilters.Name, accessFilters.ToString());
                }
            }
            session.LogCustomContext(message, LogEntryType.Message, valueList);
        }

        /// <summary>
        /// Returns false for null. Otherwise it matches any key containing pass in any case, such
        /// as Password or passphrase, and the exact names Cookie, Authorization and
        /// Proxy-Authorization, ignoring case.
        /// </summary>
        private static bool IsSensitiveKey(string key)
        {
            return key != null
                && (key.IndexOf("pass", StringComparison.OrdinalIgnoreCase) >= 0
                    || key.Equals("Cookie", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase));
        }

    }

}
