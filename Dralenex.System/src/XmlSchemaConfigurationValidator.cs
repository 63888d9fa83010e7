/*
 * Checks an XML resource against a schema that is itself loaded from the configuration's resources
 * by name. Validate reads the schema, then streams the document through a validating XmlReader. A
 * handler records only the first document error as a message that names the source. Errors in the
 * schema itself are thrown instead.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace Dralenex.System {
    public class XmlSchemaConfigurationValidator : ConfigurationValidator {
        private string _SchemaName;
        private string _ErrorMessage;
        private int _ErrorCount;
        private ConfiguredObjectContext _Context;
        public XmlSchemaConfigurationValidator(string schemaName) : base(true) {
            this._SchemaName = schemaName;
        }
        private void DocumentValidationEventHandler(object sender, ValidationEventArgs e) {
            if (e.Severity == XmlSeverityType.Error && this._ErrorCount == 0) {
                if (e.Exception.LineNumber != 0) {
                    this._ErrorMessage = " On line " + e.Exception.LineNumber + " of " + this._Context.Source;
                } else {
                    this._ErrorMessage = " In " + this._Context.Source;
                }
                this._ErrorMessage += ", " + char.ToLower(e.Message[0]) + e.Message.Substring(1);
                this._ErrorCount++;
            }
        }
        /// <summary>
        /// Error text, count and context are fields reset at the start of each call, so one
        /// instance handles one validation at a time.
        /// </summary>
        internal override string Validate(Configuration configuration, ConfiguredObject configuredObject) {
            this._ErrorMessage = null;
            this._ErrorCount = 0;
            this._Context = configuredObject != null ? configuredObject.Context : null;
            if (configuredObject != null && configuredObject.UntypedObject != null) {
                IResource resource;
                XmlSchema schema;
                resource = configuration.Resources[this._SchemaName];
                // Schema errors reach SchemaValidationEventHandler and abort the call with an
                // exception.
                using (ResourceStream stream = resource.Open()) {
                    schema = XmlSchema.Read(stream, new ValidationEventHandler(this.SchemaValidationEventHandler));
                }
                XmlSchemaSet schemas = new XmlSchemaSet();
                schemas.Add(schema);
                // The configured value must be an IResource, or the cast throws.
                resource = (IResource)configuredObject.UntypedObject;
                using (ResourceStream stream = resource.Open()) {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.ValidationType = ValidationType.Schema;
                    settings.Schemas = schemas;
                    settings.ValidationEventHandler += new ValidationEventHandler(this.DocumentValidationEventHandler);
                    XmlReader reader = XmlReader.Create(stream, settings);
                    // Validation happens while reading; the loop only drives the reader to the end
                    // so that the handler sees every error.
                    while (reader.Read()) {
                    }
                }
                // Null when the document produced no error.
                return this._ErrorMessage;
            }
            // A missing object or null value falls through to the base check.
            return base.Validate(configuration, configuredObject);
        }
        /// <summary>
        /// Warnings are ignored and errors are rethrown, so a broken schema fails loudly rather
        /// than producing a message.
        /// </summary>
        private void SchemaValidationEventHandler(object sender, ValidationEventArgs e) {
            if (e.Severity == XmlSeverityType.Error) {
                throw e.Exception;
            }
        }
    }
}
