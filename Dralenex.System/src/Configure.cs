/*
 * Handles HTTP actions that edit two XML files under Root.FilePath: Configuration.xml, which holds
 * data sources and settings, and Passwords.xml. Each action marked [HttpMethod] reads and checks
 * its request fields, then calls _Initialize to load both documents or create empty ones. It then
 * adds, updates or removes one element and calls _Finalize, which writes both files back and may
 * end the request by throwing HttpRedirectException. The HttpContext property must be set before
 * any action runs, because every action reads the request through it. In each action an empty
 * value field means "delete this entry".
 */
using System;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Web;

namespace Dralenex.System
{
	public sealed class Configure : IHttpResponse
	{
	    private Configuration _Configuration;
		private HttpContext _HttpContext;
		/// <summary>
		/// These paths, documents and namespace managers are filled only by _Initialize. They are
		/// read by the action that called it and by _Finalize, so they are meaningless before the
		/// first action runs.
		/// </summary>
		private string _ConfigurationFilePathAndName;
		private XmlDocument _ConfigurationDocument;
		private XmlNamespaceManager _ConfigurationNamespaceManager;
		private string _PasswordsFilePathAndName;
		private XmlDocument _PasswordsDocument;
		private XmlNamespaceManager _PasswordsNamespaceManager;

		[HttpMethod]
		public HttpWriter DataSource()
		{
			// The HttpRequest indexer looks the key up in the query string, the form, cookies and
			// server variables, so any of them can supply Name.
			string name = _HttpContext.Request["Name"];
			if (String.IsNullOrEmpty(name))
			{
				throw new UserException("Check", "Name is required.");
			}
			// The first character must be a letter or underscore and the rest letters, digits or
			// underscores. For example "Main_DB1" passes while "1db" and "my-db" fail. This also
			// keeps quote characters out of the XPath literal built from the name further down.
			Regex itemRegex = new Regex(@"^([A-Za-z_])([A-Za-z0-9_])*$");
			if (!itemRegex.IsMatch(name))
			{
				throw new UserException("Check", "Name is not valid. Names can contain only letters, digits, or underscores, and must begin with a letter or underscore.");
			}
			string connectionString = _HttpContext.Request["ConnectionString"];
			string type = null;
			string transactionIsolationLevel = null;
			// Type and isolation level are checked only when a connection string is given. An
			// empty connection string means "remove this data source", so they are ignored then.
			if (!String.IsNullOrEmpty(connectionString))
			{
				type = _HttpContext.Request["Type"];
				if (String.IsNullOrEmpty(type))
				{
					throw new UserException("Check", "Type is required.");
				}
				// String.Equals here is ordinal and case-sensitive, so "sqlserver" is rejected.
				if (!type.Equals("Odbc") && !type.Equals("SQLServer") && !type.Equals("Oracle"))
				{
					throw new UserException("Check", "Type is not valid.");
				}
				transactionIsolationLevel = _HttpContext.Request["TransactionIsolationLevel"];
				if (!String.IsNullOrEmpty(transactionIsolationLevel))
				{
					if (!transactionIsolationLevel.Equals("ReadCommitted") && !transactionIsolationLevel.Equals("ReadUncommitted") && !transactionIsolationLevel.Equals("RepeatableRead") && !transactionIsolationLevel.Equals("Serializable") && !transactionIsolationLevel.Equals("Snapshot"))
					{
						throw new UserException("Check", "Transaction Isolation Level is not valid.");
					}
				}
			}
			// Files are loaded only after all checks pass, so a rejected request never reads or
			// rewrites them.
			this._Initialize();
			XmlElement dataSourcesElement = (XmlElement)this._ConfigurationDocument.DocumentElement.SelectSingleNode("ss:DataSources", this._ConfigurationNamespaceManager);
			if (dataSourcesElement == null)
			{
				// The element is created in the configuration namespace. Without it the
				// "ss:"-prefixed lookups would never find it on later calls.
				dataSourcesElement = this._ConfigurationDocument.CreateElement("DataSources", "http://telvato.com/suite/configuration");
				// A null reference node makes InsertAfter put DataSources first under the root.
				// Setting relies on this when it places Settings after DataSources.
				this._ConfigurationDocument.DocumentElement.InsertAfter(dataSourcesElement, null);
			}
			XmlElement dataSourceElement = (XmlElement)dataSourcesElement.SelectSingleNode("ss:DataSource[@Name='" + name + "']", this._ConfigurationNamespaceManager);
			// A missing entry is created even on the delete path, so the removal below always has
			// a live child to remove.
			if (dataSourceElement == null)
			{
				dataSourceElement = this._ConfigurationDocument.CreateElement("DataSource", "http://telvato.com/suite/configuration");
				dataSourceElement.SetAttribute("Name", name);
				dataSourcesElement.AppendChild(dataSourceElement);
			}
			if (!String.IsNullOrEmpty(connectionString))
			{
				dataSourceElement.SetAttribute("Type", type);
				dataSourceElement.SetAttribute("ConnectionString", connectionString);
				if (!String.IsNullOrEmpty(transactionIsolationLevel))
				{
					dataSourceElement.SetAttribute("TransactionIsolationLevel", transactionIsolationLevel);
				}
				else
				{
					// Dropping the attribute means an update without a level clears any level
					// stored earlier.
					dataSourceElement.RemoveAttribute("TransactionIsolationLevel");
				}
			}
			else
			{
				// Only the DataSource entry goes. An empty DataSources element is left in the
				// document.
				dataSourcesElement.RemoveChild(dataSourceElement);
			}
			// _Finalize throws when RedirectUrl is present, and then this return is not reached.
			this._Finalize();
			return null;
		}

        public Configuration Configuration
        {
            get
            {
                return this._Configuration;
            }
            set
            {
                this._Configuration = value;
            }
        }

		/// <summary>
		/// Both documents are saved on every action, even when only one changed. The redirect is
		/// signalled by throwing only after both saves, so the edit is already on disk. RedirectUrl
		/// is read from the query string only, unlike the other fields.
		/// </summary>
		private void _Finalize()
		{
			this._ConfigurationDocument.Save(this._ConfigurationFilePathAndName);
			this._PasswordsDocument.Save(this._PasswordsFilePathAndName);
			string relativeRedirectUrl = this._HttpContext.Request.QueryString["RedirectUrl"];
			if (!String.IsNullOrEmpty(relativeRedirectUrl))
			{
				throw new HttpRedirectException(Root.AppendPath(relativeRedirectUrl));
			}
		}

		public string GetVersion()
		{
			return null;
		}

		public HttpContext HttpContext
		{
			set
			{
				this._HttpContext = value;
			}
		}

		/// <summary>
		/// Documents are reloaded from disk on every call, so each action starts from the current
		/// file contents. A missing file is replaced by an empty root element that is saved on the
		/// first _Finalize. The "ss" prefix is needed because the documents use a default
		/// namespace, and XPath 1.0 cannot match namespaced elements without a prefix.
		/// </summary>
		private void _Initialize()
		{
			this._ConfigurationFilePathAndName = Path.Combine(Root.FilePath, "Configuration.xml");
			this._ConfigurationDocument = new XmlDocument();
			if (!File.Exists(this._ConfigurationFilePathAndName))
			{
				this._ConfigurationDocument.LoadXml("<Configuration xmlns=\"http://telvato.com/suite/configuration\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://telvato.com/suite Configuration.xsd\"></Configuration>");
			}
			else
			{
				this._ConfigurationDocument.Load(this._ConfigurationFilePathAndName);
			}
			this._ConfigurationNamespaceManager = new XmlNamespaceManager(this._ConfigurationDocument.NameTable);
			this._ConfigurationNamespaceManager.AddNamespace("ss", "http://telvato.com/suite/configuration");

			this._PasswordsFilePathAndName = Path.Combine(Root.FilePath, "Passwords.xml");
			this._PasswordsDocument = new XmlDocument();
			if (!File.Exists(this._PasswordsFilePathAndName))
			{
				this._PasswordsDocument.LoadXml("<Passwords xmlns=\"http://telvato.com/suite/passwords\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://telvato.com/suite Passwords.xsd\"></Passwords>");
			}
			else
			{
				this._PasswordsDocument.Load(this._PasswordsFilePathAndName);
			}
			this._PasswordsNamespaceManager = new XmlNamespaceManager(this._PasswordsDocument.NameTable);
			this._PasswordsNamespaceManager.AddNamespace("ss", "http://telvato.com/suite/passwords");
		}

		/// <summary>
		/// Despite its name, this evaluates each XPath in order relative to element and returns the
		/// first element found, or null when none match. Passing the result to InsertAfter
		/// therefore puts a new child after the first existing element from names, or first under
		/// the parent when none exist.
		/// </summary>
		private XmlElement _PreviousSibling(XmlElement element, XmlNamespaceManager namespaceManager, params string[] names)
		{
			XmlElement previousSibling;
			foreach (string name in names)
			{
				previousSibling = (XmlElement)element.SelectSingleNode(name, namespaceManager);
				if (previousSibling != null)
					return previousSibling;
			}
			return null;
		}

		public HttpWriter ProcessRequest()
		{
			new HttpHtmlWriter(this._HttpContext);
			return null;
		}

		[HttpMethod]
		public HttpWriter Setting()
		{
			string name = this._HttpContext.Request["Name"];
			if (String.IsNullOrEmpty(name))
			{
				throw new UserException("Check", "Name is required.");
			}
			Regex itemRegex = new Regex(@"^([A-Za-z_])([A-Za-z0-9_])*$");
			if (!itemRegex.IsMatch(name))
			{
				throw new UserException("Check", "Name is not valid. Names can contain only letters, digits, or underscores, and must begin with a letter or underscore");
			}
			// An empty or missing Value means "remove this setting" (see below).
			string value = this._HttpContext.Request["Value"];
			this._Initialize();
			XmlElement settingsElement = (XmlElement)this._ConfigurationDocument.DocumentElement.SelectSingleNode("ss:Settings", this._ConfigurationNamespaceManager);
			if (settingsElement == null)
			{
				settingsElement = this._ConfigurationDocument.CreateElement("Settings", "http://telvato.com/suite/configuration");
				// Settings goes after DataSources when that element exists, and otherwise becomes
				// the first child. This keeps DataSources ahead of Settings in the file.
				this._ConfigurationDocument.DocumentElement.InsertAfter(settingsElement, this._PreviousSibling(this._ConfigurationDocument.DocumentElement, this._ConfigurationNamespaceManager, "ss:DataSources"));
			}
			XmlElement settingElement = (XmlElement)settingsElement.SelectSingleNode("ss:Setting[@Name='" + name + "']", this._ConfigurationNamespaceManager);
			if (settingElement == null)
			{
				settingElement = this._ConfigurationDocument.CreateElement("Setting", "http://telvato.com/suite/configuration");
				settingElement.SetAttribute("Name", name);
				settingsElement.AppendChild(settingElement);
			}
			if (!String.IsNullOrEmpty(value))
			{
				settingElement.SetAttribute("Value", value);
			}
			else
			{
				// The Settings element itself stays, even when it becomes empty.
				settingsElement.RemoveChild(settingElement);
			}
			this._Finalize();
			return null;
		}

		[HttpMethod]
		public HttpWriter Password()
		{
			string name = this._HttpContext.Request["Name"];
			if (String.IsNullOrEmpty(name))
			{
				throw new UserException("Check", "Name is required.");
			}
			Regex itemRegex = new Regex(@"^([A-Za-z_])([A-Za-z0-9_])*$");
			if (!itemRegex.IsMatch(name))
			{
				throw new UserException("Check", "Name is not valid. Names can contain only letters, digits, or underscores, and must begin with a letter or underscore");
			}
			string password = this._HttpContext.Request["Password"];
			string type = null;
			// Type is required only when a password is given. When deleting, type stays null.
			if (!String.IsNullOrEmpty(password))
			{
				type = this._HttpContext.Request["Type"];
				if (String.IsNullOrEmpty(type))
				{
					throw new UserException("Check", "Type is required.");
				}
				if (!type.Equals("Plain") && !type.Equals("Hashed") && !type.Equals("Masked") && !type.Equals("Protected"))
				{
					throw new UserException("Check", "Type is not valid.");
				}
			}
			this._Initialize();
			// "ss:*" matches an element of any kind carrying this Name, so a name has at most one
			// entry across all password kinds.
			XmlElement passwordElement = (XmlElement)this._PasswordsDocument.DocumentElement.SelectSingleNode("ss:*[@Name='" + name + "']", this._PasswordsNamespaceManager);
			if (passwordElement != null)
			{
				// An existing entry whose element name does not equal type plus "Password" is
				// dropped and rebuilt below. This lets a name switch between kinds without leaving
				// the old kind's attributes behind.
				if (passwordElement.Name != type + "Password")
				{
					this._PasswordsDocument.DocumentElement.RemoveChild(passwordElement);
					passwordElement = null;
				}
			}
			if (passwordElement == null)
			{
				// The element name encodes the kind: "Hashed" gives HashedPassword, while "Plain"
				// gives just Password.
				passwordElement = this._PasswordsDocument.CreateElement((type != "Plain" ? type : "") + "Password", "http://telvato.com/suite/passwords");
				passwordElement.SetAttribute("Name", name);
				this._PasswordsDocument.DocumentElement.AppendChild(passwordElement);
			}
			if (!String.IsNullOrEmpty(password))
			{
				switch (type)
				{
					case "Plain":
						passwordElement.SetAttribute("Value", password);
						break;
					case "Hashed":
						{
							// The hashed kind is the only one that also stores a Salt attribute,
							// taken from the same HashedPassword instance as the value.
							HashedPassword hashedPassword = HashedPassword.Create(password);
							passwordElement.SetAttribute("Value", hashedPassword.EncryptedPassword);
							passwordElement.SetAttribute("Salt", hashedPassword.Salt);
						}
						break;
					case "Masked":
						{
							MaskedPassword maskedPassword = MaskedPassword.Create(password);
							passwordElement.SetAttribute("Value", maskedPassword.EncryptedPassword);
						}
						break;
					case "Protected":
						ProtectedPassword protectedPassword = ProtectedPassword.Create(password);
						passwordElement.SetAttribute("Value", protectedPassword.EncryptedPassword);
						break;
				}
			}
			else
			{
				// An empty password removes the entry, including one created just above.
				this._PasswordsDocument.DocumentElement.RemoveChild(passwordElement);
			}
			this._Finalize();
			return null;
		}
	}
}
