/*
 * Builds and sends one email from a template tree. The Notify interpreter creates a MailMessage,
 * publishes it as "$Message" in a new context scope, and runs its children in a fixed order:
 * recipients, body, linked resources, then attachments. Each child interpreter reads the message
 * back from the context and adds its part. Resource and attachment children load content from a
 * URL into a MemoryStream they keep. After the scope ends, the SMTP client is configured from
 * settings, the message is sent, and those kept streams are closed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using Dralenex.System;

namespace Dralenex.Application
{
	/// <summary>
	/// Shared base for application-level template elements; it adds no members of its own.
	/// </summary>
	public class ApplicationElementProperties : TemplateProperties
	{
	}

	[Template("Application/Notify")]
	[TemplateChildren(typeof(Notify.RecipientProperties), typeof(Notify.BodyProperties), typeof(Notify.LinkedResourceProperties), typeof(Notify.AttachmentProperties))]
	public class NotifyProperties : ApplicationElementProperties
	{
		[RequiredTemplateAttribute]
		public string FromAddress;
		[OptionalTemplateAttribute]
		public string FromName;
		[RequiredTemplateAttribute]
		public string Subject;

		/// <summary>
		/// Kept from the child runs so their streams can be closed once the message has been sent.
		/// </summary>
		private IEnumerable<Notify.LinkedResourceProperties> LinkedResources;
		private IEnumerable<Notify.AttachmentProperties> Attachments;

		public sealed class Interpreter : TemplateInterpreter<NotifyProperties>
		{
			public override NotifyProperties Execute(Template template, NotifyProperties notify, ITemplateContext context)
			{
				MailMessage message = new MailMessage();
				message.From = new MailAddress(notify.FromAddress, notify.FromName);
				message.Subject = notify.Subject;

				// "$Message" is set inside this scope, so every child that reads it must run
				// before the scope is disposed.
				using (TemplateContextScope scope = context.BeginScope())
				{
					scope["$Message"] = message;
					ExecuteChildren<Notify.RecipientProperties>(template, context);
					// Body has to run before any linked resource, because the linked-resource
					// interpreter copies message.Body and IsBodyHtml into the first alternate view
					// when it creates it; with the order reversed that view would be built without
					// the body.
					ExecuteChild<Notify.BodyProperties>(template, context);
					notify.LinkedResources = ExecuteChildren<Notify.LinkedResourceProperties>(template, context);
					notify.Attachments = ExecuteChildren<Notify.AttachmentProperties>(template, context);
				}

				// Falls back to a fixed host name when the setting is absent.
				SmtpClient smtpClient = new SmtpClient(context.Configuration.Settings["NotifyServerHostName"] ?? "mail.notify-relay.example");

				// Only "Y", in any letter case, turns SSL on; a missing setting or any other value
				// leaves it off.
				if (string.Equals(context.Configuration.Settings["NotifyServerSSLEnabled"], "Y", StringComparison.OrdinalIgnoreCase))
				{
					smtpClient.EnableSsl = true;
				}

				if (context.Configuration.Settings["NotifyServerUserName"] != null)
				{
					// The password setting is a key into the configuration's password store, and
					// that entry is decrypted here; credentials are set only when a user name is
					// configured.
					smtpClient.Credentials = new NetworkCredential(context.Configuration.Settings["NotifyServerUserName"], context.Configuration.Passwords[context.Configuration.Settings["NotifyServerPassword"]].Decrypt());
				}

				if (context.Configuration.Settings["NotifyServerPort"] != null)
				{
					// Convert.ToInt32 turns "587" into port 587 and throws on a non-numeric value
					// such as "25a".
					smtpClient.Port = Convert.ToInt32(context.Configuration.Settings["NotifyServerPort"]);
				}

				if (context.Configuration.Settings["NotifyPickupPath"] != null)
				{
					// With a pickup path the message is written as a file into that directory
					// rather than sent to the server, though the settings above are still applied
					// to the client.
					smtpClient.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
					smtpClient.PickupDirectoryLocation = context.Configuration.Settings["NotifyPickupPath"];
				}

				Log.MailMessage("Sending notification", smtpClient, message);
				smtpClient.Send(message);

				// The streams are closed only after Send, because the linked resources and
				// attachments read from them while the message is written.
				foreach (Notify.LinkedResourceProperties linkedResource in notify.LinkedResources)
				{
					linkedResource.Stream.Close();
				}

				foreach (Notify.AttachmentProperties attachment in notify.Attachments)
				{
					attachment.Stream.Close();
				}

				return notify;
			}
		}
	}
}

namespace Dralenex.Application.Notify
{
	[Template("Application.Notify/Recipient")]
	public class RecipientProperties : TemplateProperties
	{
		[RequiredTemplateAttribute]
		public string Address;
		[OptionalTemplateAttribute]
		public string Name;
		[OptionalTemplateAttribute]
		public string Type;

		public sealed class Interpreter : TemplateInterpreter<RecipientProperties>
		{
			public override RecipientProperties Execute(Template template, RecipientProperties recipient, ITemplateContext context)
			{
				// Relies on the "$Message" entry set by the Notify interpreter, so this element
				// works only as a child of Notify.
				MailMessage message = (MailMessage)context["$Message"];

				// The comparison ignores case, so "CC" and "Bcc" both match; a null, empty or
				// other value, such as "to", puts the address in To.
				if (string.Equals(recipient.Type, "cc", StringComparison.OrdinalIgnoreCase))
				{
					message.CC.Add(new MailAddress(recipient.Address, recipient.Name));
				}
				else if (string.Equals(recipient.Type, "bcc", StringComparison.OrdinalIgnoreCase))
				{
					message.Bcc.Add(new MailAddress(recipient.Address, recipient.Name));
				}
				else
				{
					message.To.Add(new MailAddress(recipient.Address, recipient.Name));
				}

				return recipient;
			}
		}
	}

	[Template("Application.Notify/Body")]
	public class BodyProperties : TemplateProperties
	{
		[OptionalTemplateAttribute]
		public bool Html;
		[TemplateInnerText]
		public string Value;

		public sealed class Interpreter : TemplateInterpreter<BodyProperties>
		{
			public override BodyProperties Execute(Template template, BodyProperties body, ITemplateContext context)
			{
				MailMessage message = (MailMessage)context["$Message"];
				// Linked resources that run later copy these two values into the view they create.
				message.Body = body.Value;
				message.IsBodyHtml = body.Html;
				return body;
			}
		}
	}

	[Template("Application.Notify/LinkedResource")]
	public class LinkedResourceProperties : TemplateProperties
	{
		[RequiredTemplateAttribute]
		public string Id;
		[RequiredTemplateAttribute]
		public string Url;

		public global::System.IO.MemoryStream Stream;

		public sealed class Interpreter : TemplateInterpreter<LinkedResourceProperties>
		{
			public override LinkedResourceProperties Execute(Template template, LinkedResourceProperties linkedResource, ITemplateContext context)
			{
				MailMessage message = (MailMessage)context["$Message"];
				// The URL is run as another template, and its Http output is copied into a new
				// stream, which is rewound to position 0 so the mail writer reads it from the
				// start.
				RootTemplateProperties root = TemplateInterpreter.ExecuteUrl<RootTemplateProperties>(linkedResource.Url, context);
				linkedResource.Stream = new global::System.IO.MemoryStream();
				root.Http.WriteTo(linkedResource.Stream);
				linkedResource.Stream.Position = 0;
				if (message.AlternateViews.Count == 0) // the body's view, which holds the linked resources
					message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(message.Body, new global::System.Net.Mime.ContentType(message.IsBodyHtml ? "text/html" : "text/plain")));
				// An HTML body refers to the resource by this ContentId; every resource goes into
				// the same first view, with its media type taken from the rendered output.
				message.AlternateViews[0].LinkedResources.Add(new LinkedResource(linkedResource.Stream, new global::System.Net.Mime.ContentType(root.Http.ContentType))
				{
					ContentId = linkedResource.Id,
				});
				return linkedResource;
			}
		}
	}

	[Template("Application.Notify/Attachment")]
	public class AttachmentProperties : TemplateProperties
	{
		[RequiredTemplateAttribute]
		public string Url;
		[OptionalTemplateAttribute]
		public string Name;

		public global::System.IO.MemoryStream Stream;

		public sealed class Interpreter : TemplateInterpreter<AttachmentProperties>
		{
			public override AttachmentProperties Execute(Template template, AttachmentProperties attachment, ITemplateContext context)
			{
				MailMessage message = (MailMessage)context["$Message"];
				RootTemplateProperties root = TemplateInterpreter.ExecuteUrl<RootTemplateProperties>(attachment.Url, context);
				attachment.Stream = new global::System.IO.MemoryStream();
				root.Http.WriteTo(attachment.Stream);
				attachment.Stream.Position = 0;
				// Name is optional; the content type comes from the output rendered from the URL.
				message.Attachments.Add(new Attachment(attachment.Stream, attachment.Name, root.Http.ContentType));
				return attachment;
			}
		}
	}
}
