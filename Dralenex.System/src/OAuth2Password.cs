/*
 * Treats an OAuth2 access token as a stored password. Before handing back the token, Decrypt
 * trades a pending access code, or an expired refresh token, for new tokens at a named
 * authorization server. It then writes the new tokens back to Passwords.xml. Servers come from a
 * static registry that __Initialize must fill before any lookup, and one static lock serializes
 * the rewrites of the password file across all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Xml;

namespace Dralenex.System
{
	public class OAuth2Password : PlainPassword
	{
		private static object __PasswordsLock = new object();
		/// <summary>
		/// Keyed case-insensitively and null until __Initialize runs, so lookups made before then
		/// throw.
		/// </summary>
		private static ConcurrentDictionary<string, OAuth2AuthorizationServer> __OAuth2AuthorizationServers;
		
		private DateTime _ExpiresAt;
		private string _RefreshToken;
		private string _AccessCode;
		private string _AuthorizationServer;
		
		public OAuth2Password(
			string accessToken,
			string expiresAt,
			string refreshToken,
			string accessCode,
			string authorizationServer)
		: base(accessToken)
		{
			// If expiresAt does not parse, _ExpiresAt stays at DateTime.MinValue. Decrypt then
			// treats the token as expired and refreshes it whenever a refresh token exists.
			DateTime.TryParse(expiresAt, out this._ExpiresAt);
			this._RefreshToken = refreshToken;
			this._AccessCode = accessCode;
			this._AuthorizationServer = authorizationServer;
		}
		
		public class OAuth2AuthorizationServer
		{
			public readonly string ClientId;
			public readonly string ClientSecret;
			public readonly string DialogUrl;
			public readonly string AuthorizationUrl;
			
			public OAuth2AuthorizationServer(
				string clientId,
				string clientSecret,
				string dialogUrl,
				string authorizationUrl)
			{
				this.ClientId = clientId;
				this.ClientSecret = clientSecret;
				this.DialogUrl = dialogUrl;
				this.AuthorizationUrl = authorizationUrl;
			}
		}

		/// <summary>
		/// The field names match the keys of the JSON token response, which JavaScriptSerializer
		/// binds by name.
		/// </summary>
		public class OAuth2Tokens
		{
			public string access_token;
			public string token_type;
			public int expires_in;
			public string refresh_token;
			public string scope;
		}

		public override string Decrypt()
		{
			OAuth2AuthorizationServer authorizationServer = OAuth2Password.GetAuthorizationServer(this._AuthorizationServer);
			// A pending access code takes priority over the expiry check, and at most one exchange
			// runs per call.
			if (!String.IsNullOrWhiteSpace(this._AccessCode))
			{
				// These steps are documented on Google's developer site https://developers.google.com/accounts/docs/OAuth2InstalledApp,
				// and on Google's Discovery page https://developers.google.com/discovery/v1/using and are required to make calls to Google's REST services.
				
				Url url = new Url(authorizationServer.AuthorizationUrl);
				url.Form["client_id"] = authorizationServer.ClientId;
				url.Form["client_secret"] = authorizationServer.ClientSecret;
				url.Form["code"] = this._AccessCode;
				url.Form["redirect_uri"] = "urn:ietf:wg:oauth:2.0:oob"; // Magic redirect_uri indicating we intend to parse the response
				url.Form["grant_type"] = "authorization_code";

				string result = url.Post();
				var serializer = new global::System.Web.Script.Serialization.JavaScriptSerializer();

				OAuth2Tokens oauth2Tokens = serializer.Deserialize<OAuth2Tokens>(result);
				// The XPath is built before _Update runs, so it still finds the file element by
				// the access code that _Update then clears.
				this._Update(oauth2Tokens,
					"ss:*[@AccessCode='" + this._AccessCode + "' and @AuthorizationServer = '" + this._AuthorizationServer + "']");
			}
			else if (DateTime.UtcNow > this._ExpiresAt && !String.IsNullOrWhiteSpace(this._RefreshToken))
			{
				Url url = new Url(authorizationServer.AuthorizationUrl);
				url.Form["client_id"] = authorizationServer.ClientId;
				url.Form["client_secret"] = authorizationServer.ClientSecret;
				url.Form["refresh_token"] = this._RefreshToken;
				url.Form["grant_type"] = "refresh_token";
				
				string result = url.Post();
				var serializer = new global::System.Web.Script.Serialization.JavaScriptSerializer();

				OAuth2Tokens oauth2Tokens = serializer.Deserialize<OAuth2Tokens>(result);
				// Finds the element by the old access token, which is read here before _Update
				// replaces EncryptedPassword.
				this._Update(oauth2Tokens,
					"ss:*[@AccessToken='" + this.EncryptedPassword + "' and @AuthorizationServer = '" + this._AuthorizationServer + "']");
			}
			
			// Whether or not an exchange ran, the base class decrypts EncryptedPassword, which may
			// now hold the new access token.
			return base.Decrypt();
		}
		
		/// <summary>
		/// Returns null for a name that is not registered; the name is matched case-insensitively.
		/// </summary>
		public static OAuth2AuthorizationServer GetAuthorizationServer(string name)
		{
			if (!OAuth2Password.__OAuth2AuthorizationServers.TryGetValue(name, out OAuth2AuthorizationServer authorization_server))
				return null;
			
			return authorization_server;
		}
		
		[InvokeDuringInitialization]
		public static void __Initialize()
		{
			OAuth2Password.__OAuth2AuthorizationServers
				= new ConcurrentDictionary<string, OAuth2AuthorizationServer>(StringComparer.OrdinalIgnoreCase);
			
			// The token endpoint can be overridden by the OAuth2GoogleAuthorizationUrl app
			// setting; without that setting the built-in endpoint is used.
			OAuth2Password.__OAuth2AuthorizationServers.TryAdd("Google", new OAuth2AuthorizationServer(
				"<client-id>",
				"<client-secret>",
				"https://accounts.google.com/o/oauth2/auth",
				global::System.Configuration.ConfigurationManager.AppSettings["OAuth2GoogleAuthorizationUrl"] ?? "https://accounts.google.com/o/oauth2/token"));
		}
		
		private void _Update(OAuth2Tokens oauth2Tokens, string passwordElementXPath)
		{
			this.EncryptedPassword = oauth2Tokens.access_token;
			// If the response omits expires_in, it deserializes to 0, so the new token counts as
			// expired at once.
			this._ExpiresAt = DateTime.UtcNow.AddSeconds(oauth2Tokens.expires_in);
			// A response without a refresh token keeps the refresh token already held.
			if (!String.IsNullOrWhiteSpace(oauth2Tokens.refresh_token))
				this._RefreshToken = oauth2Tokens.refresh_token;
			
			// Per Google's best practices, invalidate the access code (if present) after we receive a refresh token.
			this._AccessCode = null;
			
			// The whole file is loaded, changed and saved under the lock, so concurrent updates in
			// this process do not overwrite each other.
			lock (OAuth2Password.__PasswordsLock)
			{
				// Load and save the whole Passwords.xml file as a DOM.
				string passwords_path = global::System.IO.Path.Combine(Root.FilePath, "Passwords.xml");
				XmlDocument xml_document = new XmlDocument();
				xml_document.Load(passwords_path);
				XmlNamespaceManager namespace_manager = new XmlNamespaceManager(xml_document.NameTable);
				namespace_manager.AddNamespace("ss", "http://telvato.com/suite/passwords");
				XmlElement password_element
					= (XmlElement) xml_document.DocumentElement.SelectSingleNode(passwordElementXPath, namespace_manager);
				password_element.SetAttribute("AccessCode", this._AccessCode);
				password_element.SetAttribute("AccessToken", this.EncryptedPassword);
				password_element.SetAttribute("ExpiresAt", this._ExpiresAt.ToString());
				password_element.SetAttribute("RefreshToken", this._RefreshToken);
				xml_document.Save(passwords_path);
			}
		}
	}
}
