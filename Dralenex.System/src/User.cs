using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace Dralenex.System {

    /// <summary>Represents a user of an application.</summary>
    public sealed class User {

        #region Private Fields

        private string _Id;
        private Dictionary<string, object> _Attributes;
        private List<string> _AccessAttributes;
        private List<UserAccessCriteria> _AccessCriteria;

        #endregion

        #region Constructors

        ///<summary>Creates an anonymous user.</summary>
        public User() {
            // Attribute keys ignore case, so "Email" and "EMAIL" refer to the same entry. An
            // anonymous user keeps a null Id.
            _Attributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            _AccessAttributes = new List<string>();
            _AccessCriteria = new List<UserAccessCriteria>();
        }

        ///<summary>Creates a user without access attributes.</summary>
        ///<param name="id">The unique identifier of the user.</param>
        public User(string id) {
            _Id = id;
            _Attributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            _AccessAttributes = new List<string>();
            _AccessCriteria = new List<UserAccessCriteria>();
        }

        ///<summary>Creates a user.</summary>
        ///<param name="id">The unique identifier of the user.</param>
        ///<param name="accessAttributes">The access attributes of the user.</param>
        public User(string id, string[] accessAttributes) {
            _Id = id;
            _Attributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The array is copied as given, so blanks and duplicates are not filtered the way
            // AddAccessAttribute filters them. A null array throws ArgumentNullException.
            _AccessAttributes = new List<string>(accessAttributes);
            _AccessCriteria = new List<UserAccessCriteria>();
        }

        ///<summary>Creates a user from a Windows identity.</summary>
        ///<param name="identity">The Windows identity from which the user is created.</param>
        public User(WindowsIdentity identity) {
            _Id = identity.Name;
            _Attributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            _AccessAttributes = new List<string>();
            // Every user built from a Windows identity gets these two attributes before any group
            // names.
            _AccessAttributes.Add("AllUsers");
            _AccessAttributes.Add("AuthenticatedUsers");
            string accessAttribute;
            foreach (IdentityReference group in identity.Groups) {
                // Translate throws IdentityNotMappedException for a group SID that cannot be
                // mapped to an account name.
                // Such groups are skipped.
                try {
                    accessAttribute = group.Translate(typeof(NTAccount)).Value;
                } catch (IdentityNotMappedException) {
                    continue;
                }
                // Only domain-qualified names such as "DOMAIN\Group" are kept. Names without a
                // prefix, such as "Everyone", are skipped.
                if (accessAttribute.IndexOf('\\') != -1) {
                    _AccessAttributes.Add(accessAttribute);
                }
            }
            _AccessCriteria = new List<UserAccessCriteria>();
        }

        #endregion

        #region Properties

        /// <summary>Gets or sets an attribute of this user.</summary>
        public object this[string attribute] {
            get {
                // A missing attribute reads as null, the same as an attribute explicitly set to
                // null.
                if (_Attributes.ContainsKey(attribute)) {
                    return _Attributes[attribute];
                }
                return null;
            }
            set {
                // The setter adds a new attribute or replaces an existing one; it never throws for
                // an existing key.
                _Attributes[attribute] = value;
            }
        }

        /// <summary>Gets the privileges of this user.</summary>
        public ImmutableList<string> AccessAttributes {
            get {
                return _AccessAttributes;
            }
        }

        ///<summary>Gets the access criteria of this user.</summary>
        public ImmutableList<UserAccessCriteria> AccessCriteria {
            get {
                return _AccessCriteria;
            }
        }

        #endregion

        /// <summary>Adds an access attribute to this user.</summary>
        public void AddAccessAttribute(string accessAttribute) {
            if (accessAttribute == null) { return; }
            // Input is trimmed and matched ignoring case, so " admins " is not added when "Admins"
            // is already present.
            accessAttribute = accessAttribute.Trim();
            if (accessAttribute == string.Empty) { return; }
            if (_AccessAttributes.FindIndex(s => s.Equals(accessAttribute, StringComparison.OrdinalIgnoreCase)) == -1) {
                _AccessAttributes.Add(accessAttribute);
            }
        }

        /// <summary>Adds an access criteria to this user.</summary>
        public void AddAccessCriteria(UserAccessCriteria accessCriteria) {
            // No null or duplicate check is made, so the same criteria can appear more than once.
            _AccessCriteria.Add(accessCriteria);
        }

        #region Public Properties

        /// <summary>Gets the attributes of this user.</summary>
        public Dictionary<string, object> Attributes {
            get {
                // This is the live dictionary, so changes made through it are visible through the
                // indexer.
                return _Attributes;
            }
        }

        #endregion

        #region Public Properties

        /// <summary>Gets the unique identifier of this user.</summary>
        public string Id {
            get {
                return _Id;
            }
        }

        #endregion
    }
}
