/*
 * Exposes user lookups to scripts and implements the default access control: authentication
 * tickets cached in a process-wide dictionary and referenced by a cookie, fallback identities from
 * IIS, from a Windows identity in the request items, or from a configured localhost identity, and
 * case-insensitive authorization against a list of access attributes. Script functions resolve a
 * user through GetUser, which prefers the current user and otherwise asks the configured access
 * control. Authenticate, CreateAuthenticationTicket, GetAuthenticationTicket and Logout share the
 * ticket cache under one lock. Initialize must run before any ticket is cached or looked up.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Security.Principal;

namespace Dralenex.System {
	[ScriptFunctions("User")]
	public static class UserFunctions {
		[ReturnType("List")]
		[Nonpublic]
		public static ScriptValue GetAccess(ScriptFunctionContext context, ScriptValue userId) {
			User user = GetUser(context, userId);
			// An unknown user yields a script null rather than an error, here and in the other
			// lookups.
			if (user == null) {
				return ScriptValue.Null;
			}

			List<string> accessAttributes = new List<string>();
			foreach (string accessAttribute in user.AccessAttributes) {
				accessAttributes.Add(accessAttribute);
			}

			return accessAttributes;
		}
		
		[ReturnType("List")]
		[Nonpublic]
		public static ScriptValue GetAttributeNames(ScriptFunctionContext context, ScriptValue userId) {
			User user = GetUser(context, userId);
			if (user == null) {
				return ScriptValue.Null;
			}

			List<string> attributeNames = new List<string>();
			// Id and Access are always placed ahead of the stored attribute keys, so the list
			// repeats a name if a stored attribute also uses it.
			attributeNames.Add("Id");
			attributeNames.Add("Access");

			foreach (string attributeName in user.Attributes.Keys) {
				attributeNames.Add(attributeName);
			}

			return attributeNames;
		}

		[ReturnType("String")]
		[Nonpublic]
		public static ScriptValue GetId(ScriptFunctionContext context, ScriptValue userId) {
			User user = GetUser(context, userId);
			if (user == null) {
				return ScriptValue.Null;
			}

			return user.Id;
		}

		[Nonpublic]
		public static ScriptValue GetProperty(ScriptFunctionContext context, ScriptValue userId, ScriptValue propertyName) {
			User user = GetUser(context, userId);
			if (user == null) {
				return ScriptValue.Null;
			}

			return new ScriptValue(user[propertyName.AsString()]);
		}

		public static User GetUser(ScriptFunctionContext context, ScriptValue userId) {
			// The caller's own id is answered from the context without a lookup. Any other id goes
			// to the configured access control, and the base AccessControl.GetUser in this file
			// returns null for every id.
			if (context.User.Id == userId.AsString()) {
				return context.User;
			}

			return context.Configuration.AccessControl.GetUser(userId.AsString());
		}
	}
	
	public class AccessControl : IAccessControl {
		public AccessControl() {
		}

		/// <summary>
		/// Sources are tried in order: an existing ticket found through the cookie, the IIS logon
		/// identity, a WindowsIdentity stored in context.Items["Identity"], then a loopback request
		/// when an Identity setting exists. Each fallback builds a user, lets InitializeUser extend
		/// it and issues a new ticket cookie. If nothing matches, user keeps the value the caller
		/// passed in.
		/// </summary>
		public virtual void Authenticate(Configuration configuration, HttpContext context, ref User user) {
			// Cookie
			AuthenticationTicket authenticationTicket = GetAuthenticationTicket(configuration, context);
			if (authenticationTicket != null) {
				user = authenticationTicket.User;
			}
			else {
				// IIS
				if (context.Request.LogonUserIdentity != null && context.Request.LogonUserIdentity.IsAuthenticated) {
					user = new User(context.Request.LogonUserIdentity);
					InitializeUser(configuration, context, user);
					CreateAuthenticationTicket(configuration, context, user, "IIS", true);
				}
				else {
					// Windows
					if (context.Items["Identity"] != null) {
						user = new User((WindowsIdentity) context.Items["Identity"]);
						InitializeUser(configuration, context, user);
						CreateAuthenticationTicket(configuration, context, user, "Windows", true);
					}
					else {
						// Localhost
						if (context.Request.UserHostAddress == "127.0.0.1" || context.Request.UserHostAddress == "::1") {
							if (configuration.Settings["Identity"] != null) {
								// The setting is split on commas with no trimming, so "Admins,
								// Editors" yields "Admins" and " Editors", the second with its
								// leading space.
								user = new User("(localhost)", configuration.Settings["Identity"].Split(','));
								InitializeUser(configuration, context, user);
								CreateAuthenticationTicket(configuration, context, user, "localhost", true);
							}
						}
					}
				}
			}
		}

		public virtual User AnonymousUser {
			get {
				return __AnonymousUser;
			}
		}
		
		public virtual void CacheAuthenticationTicket(AuthenticationTicket authenticationTicket) {
			lock (__AuthenticationTicketsLock) {
				// Indexer assignment replaces any ticket already stored under the same id.
				__AuthenticationTickets[authenticationTicket.Id] = authenticationTicket;
			}
		}
		
		public virtual AuthenticationTicket CreateAuthenticationTicket(Configuration configuration, HttpContext context, User user, string authenticationMethod, bool updateUser) {
			AuthenticationTicket authenticationTicket = new AuthenticationTicket(user, authenticationMethod, context.Request.UserHostAddress);
			// The cookie holds only the ticket id. The ticket itself lives in the static cache, so
			// it is gone once the process restarts.
			context.Response.Cookies.Set(new HttpCookie("Dralenex/AuthenticationTicketId", authenticationTicket.Id));
			CacheAuthenticationTicket(authenticationTicket);
	
			return authenticationTicket;
		}

		public virtual void DeserializeUserData(string userData, User user) {}
		
		public virtual AuthenticationTicket GetAuthenticationTicket(Configuration configuration, HttpContext context) {
			string authenticationTicketId = GetAuthenticationTicketId(configuration, context);

			// Returns null when there is no usable cookie or the id is not cached, for example
			// after Logout or a restart.
			if (authenticationTicketId != null) {
				lock (__AuthenticationTicketsLock) {
					if (__AuthenticationTickets.ContainsKey(authenticationTicketId)) {
						return __AuthenticationTickets[authenticationTicketId];
					}
				}
			}
			
			return null;
		}
		
		public static string GetAuthenticationTicketId(Configuration configuration, HttpContext context) {
			HttpCookie authenticationTicketIdCookie = context.Request.Cookies["Dralenex/AuthenticationTicketId"];
			// An empty value, which Logout writes, counts as no cookie.
			if (authenticationTicketIdCookie != null && !string.IsNullOrEmpty(authenticationTicketIdCookie.Value)) {
				return authenticationTicketIdCookie.Value;
			}

			return null;
		}

		public virtual User GetUser(string userId) {
			return null;
		}
		
		[InvokeDuringInitialization()]
		private static void Initialize() {
			__AuthenticationTickets = new Dictionary<string, AuthenticationTicket>();
			// The anonymous user has a null id and the names AllUsers and UnauthenticatedUsers,
			// the second of which UnauthorizedException checks for.
			__AnonymousUser = new User(null, new string[] { "AllUsers", "UnauthenticatedUsers" });
		}

		public virtual void InitializeUser(Configuration configuration, HttpContext context, User user) {}
		
		public virtual void InvalidateAuthenticationTicket(AuthenticationTicket authenticationTicket) {
			lock (__AuthenticationTicketsLock) {
				if (__AuthenticationTickets.ContainsKey(authenticationTicket.Id)) {
					__AuthenticationTickets.Remove(authenticationTicket.Id);
				}
			}
		}

		public bool IsAuthorized(Configuration configuration, string resourcePathAndName, User user) {
			HttpHandler httpHandler = configuration.HttpHandlers[resourcePathAndName];
			// A resource name with no registered handler is denied instead of raising an error.
			if (httpHandler == null) {
				return false;
			}
		
			return IsAuthorized(configuration, httpHandler, user);
		}
		
		public virtual bool IsAuthorized(Configuration configuration, HttpHandler handler, User user) {
			// Access is granted if the handler lists the user's id or any of the user's access
			// attributes, compared case-insensitively. For example, a handler listing "admins"
			// admits a user with the attribute "Admins".
			if (handler.AccessAttributes.Find(s => s.Equals(user.Id, StringComparison.OrdinalIgnoreCase)) != null) {
				return true;
			}

			foreach (string accessAttribute in user.AccessAttributes) {
				if (handler.AccessAttributes.Find(s => s.Equals(accessAttribute, StringComparison.OrdinalIgnoreCase)) != null) {
					return true;
				}
			}
	
			return false;
		}
		
		/// <summary>
		/// Uses the same matching as the handler overload, but against a list passed in directly,
		/// and it cannot be overridden.
		/// </summary>
		public bool IsAuthorized(Configuration configuration, ImmutableList<string> accessAttributes, User user) {
			if (accessAttributes.Find(s => s.Equals(user.Id, StringComparison.OrdinalIgnoreCase)) != null) {
				return true;
			}

			foreach (string accessAttribute in user.AccessAttributes) {
				if (accessAttributes.Find(s => s.Equals(accessAttribute, StringComparison.OrdinalIgnoreCase)) != null) {
					return true;
				}
			}
	
			return false;
		}

		public virtual void Logout(Configuration configuration, HttpContext context) {
			AuthenticationTicket authenticationTicket = GetAuthenticationTicket(configuration, context);
			if (authenticationTicket != null) {
				InvalidateAuthenticationTicket(authenticationTicket);
			}
		
			// The cookie is overwritten with an empty value even when no ticket was cached, and
			// GetAuthenticationTicketId treats that value as absent.
			context.Response.Cookies.Set(new HttpCookie("Dralenex/AuthenticationTicketId", ""));
		}

		public virtual string SerializeUserData(User user) {
			return null;
		}
		
		public virtual Exception UnauthorizedException(Configuration configuration, HttpContext context, User user) {
			// A user who still carries UnauthenticatedUsers gets "Unauthorized", and every other
			// user gets "Forbidden".
			if (user.AccessAttributes.Find(s => s.Equals("UnauthenticatedUsers", StringComparison.OrdinalIgnoreCase)) != null) {
				return new UserException("Unauthorized", "You are not authorized to access this page.");
			}
			else {
				return new UserException("Forbidden", "You are not authorized to access this page.");
			}
		}
		
		public virtual bool ValidateResourcePathAndName(Configuration configuration, string resourcePathAndName) {
			// A name without an extension gives an empty string and is rejected, while "page.aspx"
			// gives ".aspx" and passes.
			if (global::System.IO.Path.GetExtension(resourcePathAndName).Length <= 1) {
				return false;
			}

			return true;
		}
		
		/// <summary>
		/// The ticket cache is keyed by ticket id, shared by every AccessControl instance and
		/// guarded by the lock below. Initialize creates it, so until then it is null.
		/// </summary>
		private static Dictionary<string, AuthenticationTicket> __AuthenticationTickets;
		
		private static object __AuthenticationTicketsLock = new object();
		
		private static User __AnonymousUser;
	}
}
