/*
 * Extends the base access control so users can log in as a fixed, configured identity, and so
 * authentication tickets are also stored in the "dralenex" data source. Authenticate uses the
 * fixed login only when the base left the user anonymous, then issues a ticket through
 * CreateAuthenticationTicket. That method stores a ticket row and inserts or updates the user's
 * serialized data. GetAuthenticationTicket rebuilds a ticket from those rows when the base has
 * none or its ticket was created over five minutes ago. Logout stamps the ticket row as deleted,
 * so later lookups skip it.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Web;

namespace Dralenex.Application
{
    /// <summary>
    /// An access control provider for Dralenex applications.
    /// </summary>
    public class AccessControl : System.AccessControl
    {
        #region Methods

        /// <summary>
        /// Tries the base authentication first and then the fixed login, replacing the user by
        /// reference on success and throwing a UserException on a rejected credential pair.
        /// </summary>
        public override void Authenticate(System.Configuration configuration, HttpContext context, ref System.User user)
        {
            base.Authenticate(configuration, context, ref user);
            if (user == AnonymousUser)
            {
                // The setting is compared ignoring case, so "fixed" also selects this path; a
                // missing setting leaves the user anonymous.
                if (configuration.Settings["AuthenticationType"] != null && configuration.Settings["AuthenticationType"].Equals("Fixed", StringComparison.OrdinalIgnoreCase))
                {
                    // Each credential comes from the query string, then the form, then a request
                    // header, whichever is first non-null.
                    string loginUserId = context.Request.QueryString["__LoginUserId"] ?? context.Request.Form["__LoginUserId"] ?? context.Request.Headers["X-Login-User-Id"];
                    string loginPassword = context.Request.QueryString["__LoginPassword"] ?? context.Request.Form["__LoginPassword"] ?? context.Request.Headers["X-Login-Password"];
                    // When both values are empty, the request stays anonymous and no exception is
                    // raised.
                    if (!String.IsNullOrEmpty(loginUserId) || !String.IsNullOrEmpty(loginPassword))
                    {
                        // Login succeeds only if the AuthenticationPassword setting exists and
                        // equals the supplied user id ignoring case, and a password entry for that
                        // id exists and accepts the supplied password.
                        if (configuration.Settings["AuthenticationPassword"] == null || !configuration.Settings["AuthenticationPassword"].Equals(loginUserId, StringComparison.OrdinalIgnoreCase) || configuration.Passwords[loginUserId] == null || !configuration.Passwords[loginUserId].Compare(loginPassword))
                            throw new System.UserException("LoginFailed", "Your user id or password is not valid, or your account is disabled or expired.");
                        List<string> roles = new List<string>();
                        roles.Add("AllUsers");
                        roles.Add("AuthenticatedUsers");
                        user = new System.User(loginUserId, roles.ToArray());
                        InitializeUser(configuration, context, user);
                        // Passing true makes CreateAuthenticationTicket overwrite any stored user
                        // data with this user's current data.
                        CreateAuthenticationTicket(configuration, context, user, "Fixed", true);
                    }
                }
            }
        }

        /// <summary>
        /// Records the base ticket and makes sure the user row exists when a "dralenex" data source
        /// is configured; without one, the base ticket is returned unchanged.
        /// </summary>
        public override System.AuthenticationTicket CreateAuthenticationTicket(System.Configuration configuration, HttpContext context, System.User user, string authenticationMethod, bool updateUser)
        {
            System.AuthenticationTicket authenticationTicket = base.CreateAuthenticationTicket(configuration, context, user, authenticationMethod, updateUser);
            System.DataSource dralenexDataSource = configuration.DataSources["dralenex"];
            if (dralenexDataSource != null)
            {
                System.DataContext dataContext = dralenexDataSource.CreateContext();
                System.NativeSqlStatement statement = new System.NativeSqlStatement();
                statement.Sql("INSERT INTO [Dralenex].[AuthenticationTickets] ([AuthenticationTicketID], [UserID], [AuthenticationMethod], [IPAddress], [CreatedOn], [RenewedOn])");
                statement.Sql(" VALUES (:AuthenticationTicketID:, :UserID:, :AuthenticationMethod:, :IPAddress:, :CreatedOn:, :RenewedOn:)");
                statement.SetParameter("AuthenticationTicketID", authenticationTicket.Id);
                statement.SetParameter("UserID", authenticationTicket.User.Id);
                statement.SetParameter("AuthenticationMethod", authenticationMethod);
                statement.SetParameter("IPAddress", context.Request.UserHostAddress);
                statement.SetParameter("CreatedOn", authenticationTicket.CreatedOn);
                // RenewedOn starts equal to CreatedOn; GetAuthenticationTicket moves it forward on
                // each reload.
                statement.SetParameter("RenewedOn", authenticationTicket.CreatedOn);
                dataContext.Execute(statement);
                // The ticket insert above runs before this transaction, so a failure rolls back
                // only the user row insert or update.
                dataContext.BeginTransaction();
                try
                {
                    int count = 0;
                    statement = new System.NativeSqlStatement();
                    statement.Sql("SELECT COUNT(*) FROM [Dralenex].[Users] WHERE [UserID] = :UserID:");
                    statement.SetParameter("UserID", user.Id);
                    dataContext.Execute(statement, ref count);
                    // A missing user row is inserted whatever updateUser says; an existing row is
                    // rewritten only when updateUser is true.
                    if (count == 0)
                    {
                        statement = new System.NativeSqlStatement();
                        statement.Sql("INSERT INTO [Dralenex].[Users] ([UserID], [UserData]) VALUES (:UserID:, :UserData:)");
                        statement.SetParameter("UserID", user.Id);
                        statement.SetParameter("UserData", SerializeUserData(user));
                        dataContext.Execute(statement);
                    }
                    else if (updateUser)
                    {
                        statement = new System.NativeSqlStatement();
                        statement.Sql("UPDATE [Dralenex].[Users] SET [UserData] = :UserData: WHERE [UserID] = :UserID:");
                        statement.SetParameter("UserData", SerializeUserData(user));
                        statement.SetParameter("UserID", user.Id);
                        dataContext.Execute(statement);
                    }
                    dataContext.CommitTransaction();
                }
                catch
                {
                    // Rethrows after the rollback so the caller still sees the original error.
                    dataContext.RollbackTransaction();
                    throw;
                }
            }
            return authenticationTicket;
        }

        public override System.AuthenticationTicket GetAuthenticationTicket(System.Configuration configuration, HttpContext context)
        {
            System.AuthenticationTicket authenticationTicket = base.GetAuthenticationTicket(configuration, context);
            // Reloads from the database when the base has no ticket or its ticket is stale; for
            // example, a ticket created at 10:00 and read at 10:06 is older than the cutoff of
            // 10:01.
            if (authenticationTicket == null || authenticationTicket.CreatedOn < DateTime.Now.AddMinutes(-5))
            {
                string authenticationTicketId = GetAuthenticationTicketId(configuration, context);
                if (authenticationTicketId != null)
                {
                    System.DataSource dralenexDataSource = configuration.DataSources["dralenex"];
                    if (dralenexDataSource != null)
                    {
                        System.DataContext dataContext = dralenexDataSource.CreateContext();
                        // Slots hold the user id, method, created time, renewed time and IP
                        // address in the query's column order; the MinValue dates remain if the
                        // query fills nothing.
                        object[] savedData = new object[] { null, null, DateTime.MinValue, DateTime.MinValue, null };
                        System.NativeSqlStatement statement = new System.NativeSqlStatement();
                        statement.Sql("SELECT [UserID], [AuthenticationMethod], [CreatedOn], [RenewedOn], [IPAddress] FROM [Dralenex].[AuthenticationTickets] WHERE [AuthenticationTicketID] = :AuthenticationTicketID: AND [DeletedOn] IS NULL");
                        statement.SetParameter("AuthenticationTicketID", authenticationTicketId);
                        dataContext.Execute(statement, ref savedData);
                        // Age is measured from midnight today back to the last renewal. A ticket
                        // renewed yesterday at 18:00 gives 6 hours and is accepted, while an
                        // untouched MinValue gives a huge span and nothing is rebuilt.
                        if (DateTime.Today.Subtract((DateTime)savedData[3]).TotalHours < 24)
                        {
                            string userData = null;
                            statement = new System.NativeSqlStatement();
                            statement.Sql("SELECT [UserData] FROM [Dralenex].[Users] WHERE [UserID] = :UserID:");
                            statement.SetParameter("UserID", savedData[0]);
                            dataContext.Execute(statement, ref userData);
                            // Grants the same two roles as the fixed login, then restores the rest
                            // of the user from the stored data.
                            System.User user = new System.User((string)savedData[0], new string[] { "AllUsers", "AuthenticatedUsers" });
                            DeserializeUserData(userData, user);
                            authenticationTicket = new System.AuthenticationTicket(authenticationTicketId, user, (string)savedData[1], (string)savedData[4]);
                            CacheAuthenticationTicket(authenticationTicket);
                            statement = new System.NativeSqlStatement();
                            statement.Sql("UPDATE [Dralenex].[AuthenticationTickets] SET [RenewedOn] = :RenewedOn: WHERE [AuthenticationTicketID] = :AuthenticationTicketID:");
                            // Moving RenewedOn to now keeps the ticket inside the 24-hour check on
                            // later reloads.
                            statement.SetParameter("RenewedOn", DateTime.Now);
                            statement.SetParameter("AuthenticationTicketID", authenticationTicketId);
                            dataContext.Execute(statement);
                        }
                    }
                }
            }
            return authenticationTicket;
        }

        public override void Logout(System.Configuration configuration, HttpContext context)
        {
            // The ticket is looked up before the base logout runs. Its id is then used to set
            // DeletedOn, which makes the query in GetAuthenticationTicket ignore that row from
            // then on.
            System.AuthenticationTicket authenticationTicket = GetAuthenticationTicket(configuration, context);
            base.Logout(configuration, context);
            System.DataSource dralenexDataSource = configuration.DataSources["dralenex"];
            // Without the data source or a current ticket, only the base logout takes effect.
            if (dralenexDataSource != null && authenticationTicket != null)
            {
                System.DataContext dataContext = dralenexDataSource.CreateContext();
                System.NativeSqlStatement statement = new System.NativeSqlStatement();
                statement.Sql("UPDATE [Dralenex].[AuthenticationTickets] SET [DeletedOn] = :DeletedOn: WHERE [AuthenticationTicketID] = :AuthenticationTicketID:");
                statement.SetParameter("DeletedOn", DateTime.Now);
                statement.SetParameter("AuthenticationTicketID", authenticationTicket.Id);
                dataContext.Execute(statement);
            }
        }

        #endregion Methods
    }
}
