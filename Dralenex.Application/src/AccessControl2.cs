/*
 * Extends the base access control with database-backed logins, user loading and ticket persistence
 * in the Dralenex schema. When the base leaves the anonymous user, Authenticate reads credentials
 * from the query string, form or headers. It checks them against a configured fixed password or
 * the Passwords table and passes a match to Login, which may throw so a temporary or expiring
 * password goes to a configured handler. InitializeUser fills a user from a
 * /access/users/select.xml handler or from the Users table's XML Data column. The ticket methods
 * mirror the base ticket handling into the AuthenticationTickets table, with user data stored as
 * XML by SerializeUserData and read back by DeserializeUserData.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Xml;
using Dralenex.Select;
using Dralenex.System;

namespace Dralenex.Application
{
	[Dynamic("AccessControl")]
	public class AccessControl2 : Dralenex.System.AccessControl2
	{
		/// <summary>
		/// Runs only after the base has had its turn, so a user the base already resolved is kept;
		/// when both a user id and a login token are sent, the user id path wins.
		/// </summary>
		public override void Authenticate(Configuration configuration, HttpContext context, ref User user)
		{
			base.Authenticate(configuration, context, ref user);

			// Compared by reference, so only the shared anonymous instance triggers a login
			// attempt.
			if (object.ReferenceEquals(user, AnonymousUser))
			{
				if (AuthenticationMethodEnabled(configuration, "Fixed") || AuthenticationMethodEnabled(configuration, "Dralenex"))
				{
					// For each credential the query string wins over the form, and the form over
					// the X-Login-* header; the first non-null source is used even if it is empty.
					string userId = context.Request.QueryString["__LoginUserId"] ?? context.Request.Form["__LoginUserId"] ?? context.Request.Headers["X-Login-User-Id"];
					string password = context.Request.QueryString["__LoginPassword"] ?? context.Request.Form["__LoginPassword"] ?? context.Request.Headers["X-Login-Password"];

					if (!string.IsNullOrEmpty(userId))
					{
						// Called with the claimed user id before any password is checked, so every
						// attempt passes through it whether it later succeeds or fails.
						ThrottleAuthenticationAttempts(configuration, context, userId);

						// The fixed method applies only when the AuthenticationPassword setting
						// equals the user id, ignoring case, and the configured password for that
						// id compares equal; otherwise control falls to the Dralenex method if
						// enabled. Example: setting admin, id ADMIN and a matching password log in
						// with method Fixed.
						if (AuthenticationMethodEnabled(configuration, "Fixed") && configuration.Settings["AuthenticationPassword"] != null && configuration.Settings["AuthenticationPassword"].Equals(userId, StringComparison.OrdinalIgnoreCase) && configuration.Passwords[userId] != null && configuration.Passwords[userId].Compare(password))
						{
							user = Login(configuration, context, userId, "Fixed", null);
						}
						else if (AuthenticationMethodEnabled(configuration, "Dralenex"))
						{
							if (ValidatePassword(configuration, userId, password))
							{
								user = Login(configuration, context, userId, "Dralenex", null);
							}
							else
							{
								// A failed check throws rather than leaving the user anonymous, so
								// a wrong credential does not continue as an unauthenticated
								// request.
								throw LoginFailedException;
							}
						}
						else
						{
							throw LoginFailedException;
						}
					}
					else if (string.Equals(configuration.Settings["AuthenticationTokensEnabled"], "Y", StringComparison.OrdinalIgnoreCase))
					{
						// Tokens are read only when no user id was sent and
						// AuthenticationTokensEnabled is Y in any case; an absent token leaves the
						// user anonymous without error.
						string loginToken = context.Request.QueryString["__LoginToken"] ?? context.Request.Form["__LoginToken"] ?? context.Request.Headers["X-Login-Token"];

						if (!string.IsNullOrEmpty(loginToken))
						{
							ThrottleAuthenticationAttempts(configuration, context, null);

							if (AuthenticationMethodEnabled(configuration, "Dralenex"))
							{
								// The token overload treats the token as a password, finds it by
								// its hash and returns the owning user id.
								if (ValidatePassword(configuration, loginToken, out userId))
								{
									user = Login(configuration, context, userId, "Dralenex", null);
								}
								else
								{
									throw LoginFailedException;
								}
							}
							else
							{
								throw LoginFailedException;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Takes the name in the first row of the AuthenticationTickets schema as the ticket id
		/// column for every ticket query, so the id must be the table's first column and the schema
		/// must return at least one row.
		/// </summary>
		public static string AuthenticationTicketsIdColumnName(Configuration configuration)
		{
			DataSource dataSource = configuration.DataSources["Dralenex"];
			DataTable dataTable = dataSource.GetTableSchema("Dralenex", "AuthenticationTickets");
			return (string)dataTable.Rows[0]["ColumnName"];
		}

		/// <summary>
		/// True only when the Dralenex data source exists and lists an AuthenticationTickets table;
		/// the cache, invalidate, renew and restore methods all test this, so without the table
		/// tickets are handled by the base class alone.
		/// </summary>
		public static bool AuthenticationTicketsTableExists(Configuration configuration)
		{
			DataSource dataSource = configuration.DataSources["Dralenex"];
			return dataSource != null && new List<string>(dataSource.GetTableNames("Dralenex", "AuthenticationTickets")).Count > 0;
		}

		/// <summary>
		/// The base caches first, then the ticket is written to the table so
		/// RestoreAuthenticationTicket can rebuild it when the base cannot.
		/// </summary>
		public override void CacheAuthenticationTicket(Configuration configuration, AuthenticationTicket authenticationTicket)
		{
			base.CacheAuthenticationTicket(configuration, authenticationTicket);

			if (AuthenticationTicketsTableExists(configuration))
			{
				NativeSqlStatement sqlStatement = new NativeSqlStatement();
				sqlStatement.Sql("INSERT INTO [Dralenex].[AuthenticationTickets] ([" + AuthenticationTicketsIdColumnName(configuration) + "], [UserId], [UserData], [AuthenticationMethod], [IPAddress], [CreatedOn], [RenewedOn])");
				sqlStatement.Sql(" VALUES (:AuthenticationTicketId:, :UserId:, :UserData:, :AuthenticationMethod:, :IPAddress:, :CreatedOn:, :RenewedOn:)");
				sqlStatement.SetParameter("AuthenticationTicketId", authenticationTicket.Id);
				sqlStatement.SetParameter("UserId", authenticationTicket.User.Id);
				// Stores the user's access attributes, attributes and criteria as XML so a
				// restored ticket carries them without reloading the user.
				sqlStatement.SetParameter("UserData", SerializeUserData(authenticationTicket.User));
				sqlStatement.SetParameter("AuthenticationMethod", authenticationTicket.AuthenticationMethod);
				sqlStatement.SetParameter("IPAddress", authenticationTicket.IPAddress);
				sqlStatement.SetParameter("CreatedOn", authenticationTicket.CreatedOn);
				sqlStatement.SetParameter("RenewedOn", authenticationTicket.RenewedOn);
				configuration.DataSources["Dralenex"].Execute(sqlStatement);
			}
		}

		/// <summary>
		/// Reverses SerializeUserData: the root Access attribute is split on commas into access
		/// attributes, skipping ones already present, other root attributes become user attributes,
		/// and each AccessCriteria element becomes criteria with comma-split filters. Example:
		/// Access="a,b" Region="N" adds a and b and sets Region to N.
		/// </summary>
		public virtual void DeserializeUserData(string userData, User user)
		{
			XmlDocument userDataDocument = new XmlDocument();
			// A null resolver stops the parser from fetching external DTDs or entities named in
			// the stored XML.
			userDataDocument.XmlResolver = null;
			userDataDocument.LoadXml(userData);

			foreach (XmlAttribute attribute in userDataDocument.DocumentElement.Attributes)
			{
				if (attribute.Name == "Access")
				{
					string access = userDataDocument.DocumentElement.GetAttribute("Access");

					foreach (string accessAttribute in access.Split(','))
					{
						if (!user.AccessAttributes.Contains(accessAttribute))
						{
							user.AddAccessAttribute(accessAttribute);
						}
					}
				}
				else
				{
					// Values come back as strings, whatever type they had when serialized.
					user[attribute.Name] = attribute.Value;
				}
			}

			// The absolute path matches only when the root element is named User, as
			// SerializeUserData writes it.
			foreach (XmlElement accessCriteriaElement in userDataDocument.DocumentElement.SelectNodes("/User/AccessCriteria"))
			{
				UserAccessCriteria accessCriteria = new UserAccessCriteria(accessCriteriaElement.GetAttribute("Type"));

				foreach (XmlAttribute attribute in accessCriteriaElement.Attributes)
				{
					if (attribute.Name != "Type")
					{
						accessCriteria.AddAccessFilters(new UserAccessFilters(attribute.Name, attribute.Value.Split(',')));
					}
				}

				user.AddAccessCriteria(accessCriteria);
			}
		}

		/// <summary>
		/// After base setup, a configured /access/users/select.xml handler takes priority; the
		/// Users table is read only when no such handler exists and the method is Dralenex.
		/// </summary>
		public override void InitializeUser(Configuration configuration, User user, string authenticationMethod, object userData)
		{
			base.InitializeUser(configuration, user, authenticationMethod, userData);

			if (configuration.HttpHandlers["/access/users/select.xml"] != null)
			{
				Url url = new Url("/access/users/select.xml");
				url.QueryString["UserId"] = user.Id;
				// Runs the handler with the user id as its UserId query value and a context
				// holding only this configuration.
				IDataBuffer results = TemplateInterpreter.ExecuteUrl<SelectProperties>(url, new TemplateContext() { Configuration = configuration }).Results;

				// Only a single row is applied; zero or several rows leave the user as the base
				// left it.
				if (results.RowCount == 1)
				{
					for (int i = 0; i < results.ColumnCount; i++)
					{
						IDataBufferColumn column = results.GetColumn(i);

						if (column.GetValue(0) != null)
						{
							// A string column named Access, in any case, is split on commas and
							// trimmed into access attributes; other columns are copied under their
							// own names, and null values are skipped.
							if (string.Equals(column.Name, "Access", StringComparison.OrdinalIgnoreCase) && column.Type == DataType.String)
							{
								foreach (string access in ((string)column.GetValue(0)).Split(','))
								{
									user.AddAccessAttribute(access.Trim());
								}
							}
							else
							{
								user[column.Name] = column.GetValue(0);
							}
						}
					}

					return;
				}
			}
			else if (authenticationMethod.Equals("Dralenex") && UsersTableExists(configuration))
			{
				// Each Dralenex user gets a User criteria filtering UserID to its own id, even
				// when no stored data is found.
				UserAccessCriteria userAccessCriteria = new UserAccessCriteria("User");
				userAccessCriteria.AddAccessFilters(new UserAccessFilters("UserID", user.Id));

				user.AddAccessCriteria(userAccessCriteria);

				NativeSqlStatement sqlStatement = new NativeSqlStatement();
				sqlStatement.Sql("SELECT [Data] FROM [Dralenex].[Users] WHERE [Id] = :UserId:");
				sqlStatement.SetParameter("UserId", user.Id);
				configuration.DataSources["Dralenex"].Execute(sqlStatement, out DataRow dataRow);

				if (dataRow != null && dataRow["Data"] != DBNull.Value)
				{
					DeserializeUserData((string)dataRow["Data"], user);
				}
			}
		}

		/// <summary>
		/// The row is soft-deleted by stamping DeletedOn, which RestoreAuthenticationTicket filters
		/// out, before the base invalidates the ticket.
		/// </summary>
		public override void InvalidateAuthenticationTicket(Configuration configuration, string authenticationTicketId)
		{
			if (AuthenticationTicketsTableExists(configuration))
			{
				NativeSqlStatement sqlStatement = new NativeSqlStatement();
				sqlStatement.Sql("UPDATE [Dralenex].[AuthenticationTickets] SET [DeletedOn] = :DeletedOn: WHERE [" + AuthenticationTicketsIdColumnName(configuration) + "] = :AuthenticationTicketId:");
				sqlStatement.SetParameter("DeletedOn", DateTime.Now);
				sqlStatement.SetParameter("AuthenticationTicketId", authenticationTicketId);
				configuration.DataSources["Dralenex"].Execute(sqlStatement);
			}

			base.InvalidateAuthenticationTicket(configuration, authenticationTicketId);
		}

		/// <summary>
		/// For the Dralenex method, reads the user's newest Passwords row to decide whether a
		/// temporary or soon-expiring password must be handled before the login proceeds.
		/// </summary>
		public override User Login(Configuration configuration, HttpContext context, string userId, string authenticationMethod, object userData)
		{
			User user = base.Login(configuration, context, userId, authenticationMethod, userData);

			if (string.Equals(authenticationMethod, "Dralenex", StringComparison.OrdinalIgnoreCase) && configuration.DataSources["Dralenex"] != null)
			{
				NativeSqlStatement sqlStatement = new NativeSqlStatement();
				sqlStatement.Sql("SELECT [SetOn], [SetBy]");
				sqlStatement.Sql(" FROM [Dralenex].[Passwords]");
				sqlStatement.Sql(" WHERE [UserId] = :UserId:");
				sqlStatement.Sql("   AND [SetOn] = (SELECT MAX([SetOn]) FROM [Dralenex].[Passwords] WHERE [UserId] = :UserId:)");
				sqlStatement.SetParameter("UserId", userId);
				configuration.DataSources["Dralenex"].Execute(sqlStatement, out DataRow dataRow);

				if (!userId.Equals((string)dataRow["SetBy"], StringComparison.OrdinalIgnoreCase)) // Temporary password
				{
					// Throws only when a handler path is configured and the request is not already
					// on it, so the handler page itself can load without throwing again.
					if (configuration.UserExceptionHandlers["TemporaryPassword"] != null && !configuration.UserExceptionHandlers["TemporaryPassword"].Equals(Root.GetRelativePath(context.Request.Path), StringComparison.OrdinalIgnoreCase))
					{
						throw TemporaryPasswordException;
					}
				}
				else
				{
					// Example: expiration 90 and warning 14 days give a threshold of 76, so a
					// password set 80 days ago throws; Convert.ToInt32 turns a missing setting
					// into 0.
					TimeSpan timeSpanSincePasswordSet = DateTime.Now.Subtract((DateTime)dataRow["SetOn"]);

					if (timeSpanSincePasswordSet.TotalDays >= Convert.ToInt32(configuration.Settings["PasswordExpirationDays"]) - Convert.ToInt32(configuration.Settings["PasswordExpirationWarningDays"]))
					{
						if (configuration.UserExceptionHandlers["PasswordExpiring"] != null && !configuration.UserExceptionHandlers["PasswordExpiring"].Equals(Root.GetRelativePath(context.Request.Path), StringComparison.OrdinalIgnoreCase))
						{
							throw PasswordExpiringException;
						}
					}
				}
			}

			return user;
		}

		public static bool PasswordsTableExists(Configuration configuration)
		{
			DataSource dataSource = configuration.DataSources["Dralenex"];
			return dataSource != null && new List<string>(dataSource.GetTableNames("Dralenex", "Passwords")).Count > 0;
		}

		/// <summary>
		/// Renews only when the last renewal is at least five minutes old, limiting base renewals
		/// and table writes to one per ticket per five minutes; the table gets the ticket's
		/// RenewedOn as it stands after the base call.
		/// </summary>
		public override void RenewAuthenticationTicket(Configuration configuration, AuthenticationTicket authenticationTicket)
		{
			if (authenticationTicket.RenewedOn <= DateTime.Now.AddMinutes(-5))
			{
				base.RenewAuthenticationTicket(configuration, authenticationTicket);

				if (AuthenticationTicketsTableExists(configuration))
				{
					NativeSqlStatement sqlStatement = new NativeSqlStatement();
					sqlStatement.Sql("UPDATE [Dralenex].[AuthenticationTickets] SET [RenewedOn] = :RenewedOn: WHERE [" + AuthenticationTicketsIdColumnName(configuration) + "] = :AuthenticationTicketId:");
					sqlStatement.SetParameter("RenewedOn", authenticationTicket.RenewedOn);
					sqlStatement.SetParameter("AuthenticationTicketId", authenticationTicket.Id);
					configuration.DataSources["Dralenex"].Execute(sqlStatement);
				}
			}
		}

		/// <summary>
		/// Falls back to the table only when the base returns no ticket; a restored ticket is
		/// cached through the base method directly, so this class's override does not insert its
		/// row again.
		/// </summary>
		public override AuthenticationTicket RestoreAuthenticationTicket(Configuration configuration, string authenticationTicketId)
		{
			AuthenticationTicket authenticationTicket = base.RestoreAuthenticationTicket(configuration, authenticationTicketId);

			if (authenticationTicket == null && AuthenticationTicketsTableExists(configuration))
			{
				NativeSqlStatement sqlStatement = new NativeSqlStatement();
				// Rows with DeletedOn set count as invalidated and are never restored.
				sqlStatement.Sql("SELECT [UserId], [UserData], [AuthenticationMethod], [IPAddress], [CreatedOn], [RenewedOn] FROM [Dralenex].[AuthenticationTickets] WHERE [" + AuthenticationTicketsIdColumnName(configuration) + "] = :AuthenticationTicketId: AND [DeletedOn] IS NULL");
				sqlStatement.SetParameter("AuthenticationTicketId", authenticationTicketId);
				configuration.DataSources["Dralenex"].Execute(sqlStatement, out DataRow dataRow);

				if (dataRow != null)
				{
					User user = new User((string)dataRow["UserId"]);
					if (dataRow["UserData"] != DBNull.Value) { DeserializeUserData((string)dataRow["UserData"], user); }

					authenticationTicket = new AuthenticationTicket(authenticationTicketId, user, (string)dataRow["AuthenticationMethod"], (string)dataRow["IPAddress"], (DateTime)dataRow["CreatedOn"], (DateTime)dataRow["RenewedOn"]);
					base.CacheAuthenticationTicket(configuration, authenticationTicket);
				}
			}

			return authenticationTicket;
		}

		/// <summary>
		/// Builds one User element: access attributes comma-joined into Access, each user attribute
		/// as an XML attribute from its string or ToString form, and one AccessCriteria child per
		/// criteria with each filter's values comma-joined.
		/// </summary>
		public virtual string SerializeUserData(User user)
		{
			XmlDocument userDataDocument = new XmlDocument();
			userDataDocument.LoadXml("<User />");

			userDataDocument.DocumentElement.SetAttribute("Access", string.Join(",", user.AccessAttributes.ToArray()));

			foreach (string accessName in user.Attributes.Keys)
			{
				object accessValue = user[accessName];
				if (accessValue is string)
				{
					userDataDocument.DocumentElement.SetAttribute(accessName, (string)accessValue);
				}
				else
				{
					userDataDocument.DocumentElement.SetAttribute(accessName, accessValue.ToString());
				}

			}

			foreach (UserAccessCriteria accessCriteria in user.AccessCriteria)
			{
				XmlElement accessCriteriaElement = userDataDocument.CreateElement("AccessCriteria");
				accessCriteriaElement.SetAttribute("Type", accessCriteria.Type);

				foreach (UserAccessFilters accessFilters in accessCriteria)
				{
					accessCriteriaElement.SetAttribute(accessFilters.Name, string.Join(",", new List<string>(accessFilters).ToArray()));
				}

				userDataDocument.DocumentElement.AppendChild(accessCriteriaElement);
			}

			// Only the element's markup is returned, with no XML declaration.
			return userDataDocument.DocumentElement.OuterXml;
		}

		public static bool UsersTableExists(Configuration configuration)
		{
			DataSource dataSource = configuration.DataSources["Dralenex"];
			return dataSource != null && new List<string>(dataSource.GetTableNames("Dralenex", "Users")).Count > 0;
		}

		/// <summary>
		/// Rejects a new password that is empty, shorter than PasswordMinimumLength, below
		/// PasswordMinimumStrength by entropy, or equal to a password the user set within
		/// PasswordReuseDays.
		/// </summary>
		public bool ValidateNewPassword(Configuration configuration, string userId, string newPassword)
		{
			if (string.IsNullOrEmpty(newPassword) || newPassword.Length < Convert.ToInt32(configuration.Settings["PasswordMinimumLength"]))
			{
				return false;
			}

			int? entropy = StringFunctions.Entropy(newPassword).AsInt();
			// A null entropy skips the strength test.
			if (entropy < Convert.ToInt32(configuration.Settings["PasswordMinimumStrength"]) && entropy != null)
			{
				return false;
			}

			if (configuration.DataSources["Dralenex"] != null && configuration.Settings["PasswordReuseDays"] != null)
			{
				NativeSqlStatement sqlStatement = new NativeSqlStatement();
				sqlStatement.Sql("SELECT [Password], [Salt], [Algorithm], [SetOn], [SetBy]");
				sqlStatement.Sql(" FROM [Dralenex].[Passwords]");
				sqlStatement.Sql(" WHERE [UserId] = :UserId:");
				sqlStatement.Sql("   AND [SetOn] >= :SetOn:");
				sqlStatement.SetParameter("UserId", userId);
				// Example: PasswordReuseDays 30 looks back to midnight 30 days before today;
				// without the setting the history check is skipped.
				sqlStatement.SetParameter("SetOn", DateTime.Today.AddDays(Convert.ToInt32(configuration.Settings["PasswordReuseDays"]) * -1));
				configuration.DataSources["Dralenex"].Execute(sqlStatement, out DataTable passwordsTable);

				foreach (DataRow passwordsRow in passwordsTable.Rows)
				{
					// Each old row is rehashed with its own salt and algorithm, so passwords
					// stored under different schemes can all be compared.
					if ((string)passwordsRow["Password"] == StringFunctions.Hash((ScriptValue)(newPassword + passwordsRow["Salt"]), (ScriptValue)(passwordsRow["Algorithm"] as string)).AsString())
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Checks the password only against the user's newest row, and only while it is within its
		/// lifetime: PasswordExpirationDays when the user set it, TemporaryPasswordExpirationDays
		/// when someone else did.
		/// </summary>
		public bool ValidatePassword(Configuration configuration, string userId, string password)
		{
			if (configuration.DataSources["Dralenex"] != null)
			{
				NativeSqlStatement sqlStatement = new NativeSqlStatement();
				sqlStatement.Sql("SELECT [Password], [Salt], [Algorithm], [SetOn], [SetBy]");
				sqlStatement.Sql(" FROM [Dralenex].[Passwords]");
				sqlStatement.Sql(" WHERE [UserId] = :UserId:");
				sqlStatement.Sql("   AND [SetOn] = (SELECT MAX([SetOn]) FROM [Dralenex].[Passwords] WHERE [UserId] = :UserId:)");
				sqlStatement.SetParameter("UserId", userId);
				configuration.DataSources["Dralenex"].Execute(sqlStatement, out DataRow dataRow);

				if (dataRow != null)
				{
					TimeSpan timeSpanSincePasswordSet = DateTime.Now.Subtract((DateTime)dataRow["SetOn"]);

					// Example: with 90 days, a matching self-set password 91 days old still fails.
					if (timeSpanSincePasswordSet.TotalDays <= Convert.ToInt32(configuration.Settings[userId.Equals((string)dataRow["SetBy"], StringComparison.OrdinalIgnoreCase) ? "PasswordExpirationDays" : "TemporaryPasswordExpirationDays"]))
					{
						// A null salt or algorithm falls back to an empty salt and a null
						// algorithm for the hash.
						string salt = "";
						ScriptValue algorithm = ScriptValue.Null;

						if (dataRow["Salt"] != DBNull.Value)
						{
							salt = (string)dataRow["Salt"];
						}

						if (dataRow["Algorithm"] != DBNull.Value)
						{
							algorithm = new ScriptValue((string)dataRow["Algorithm"]);
						}

						if ((string)dataRow["Password"] == StringFunctions.Hash((ScriptValue)(password + salt), algorithm).AsString())
						{
							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Hashes the token with no salt and a null algorithm, then returns the user of the newest
		/// Passwords row holding that hash; with no match userId stays null and the result is
		/// false.
		/// </summary>
		public bool ValidatePassword(Configuration configuration, string password, out string userId)
		{
			password = StringFunctions.Hash((ScriptValue)password, ScriptValue.Null).AsString();
			userId = null;

			if (configuration.DataSources["Dralenex"] != null)
			{
				NativeSqlStatement sqlStatement = new NativeSqlStatement();
				sqlStatement.Sql("SELECT [UserId]");
				sqlStatement.Sql(" FROM [Dralenex].[Passwords]");
				sqlStatement.Sql(" WHERE [Password] = :Password:");
				sqlStatement.Sql("   AND [SetOn] = (SELECT MAX([SetOn])");
				sqlStatement.Sql("                        FROM [Dralenex].[Passwords]");
				sqlStatement.Sql("                        WHERE [Password] = :Password:)");
				sqlStatement.SetParameter("Password", password);
				configuration.DataSources["Dralenex"].Execute(sqlStatement, out DataRow dataRow);

				if (dataRow != null)
				{
					userId = (string)dataRow["UserId"];
					return true;
				}
			}

			return false;
		}
	}
}
