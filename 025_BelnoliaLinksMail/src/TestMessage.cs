/*
 * Extends System.Net.Mail.MailMessage with a link id, a link tag and two timestamps as plain
 * auto-properties.
 */
using System;
using System.Net.Mail;

namespace Belnolia.Links.Mail
{
	public class TestMessage : MailMessage
	{
		public string LinkId { get; set; }

		public string LinkTag { get; set; }

		public DateTime MessageTime { get; set; }

		public DateTime LastModified { get; set; }

	}    
}
