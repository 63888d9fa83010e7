using System.Web;

namespace Dralenex.System
{
	public interface IAccessControl
	{
		User AnonymousUser
		{
			get;
		}

        void Authenticate (Configuration configuration, HttpContext context, ref User user);

        User GetUser (string userId);

        bool IsAuthorized (Configuration configuration, string resourcePathAndName, User user);

		bool IsAuthorized (Configuration configuration, HttpHandler httpHandler, User user);

        bool IsAuthorized (Configuration configuration, ImmutableList <string> access, User user);

        void Logout (Configuration configuration, HttpContext context);

        global::System.Exception UnauthorizedException(Configuration configuration, HttpContext context, User user);

		bool ValidateResourcePathAndName (Configuration configuration, string resourcePathAndName);
	}
}
