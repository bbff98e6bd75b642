/*
 * Polls a set of mail accounts one at a time, downloads new messages over POP3 into per-account
 * folders as .eml files, and raises MailItemAdded for each message it loads. Accounts are
 * Pop3Context objects built by Load and LoadAccount from an XML settings file plus GlobalSettings,
 * and kept in _accounts, which the members that walk the list use as their lock. Repeated calls to
 * the public Poll() pick one account per firing and run the private Poll(pc). That method uses
 * MessageIdMode and the MailIdExists subscribers to tell already-fetched messages from new ones.
 * Accounts with a negative port are served from .opf files in a folder instead, and SendMessage
 * routes outgoing mail to the account whose address matches the sender.
 */
using System;
using Belnolia.Links.Mail;
using System.Xml;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Mail;
using System.ComponentModel;
using System.IO;
using ZalriRex.Tools.Configuration;
using Belnolia.Protocols;

using MIMER;
using MIMER.RFC822;
using MIMER.RFC2045;
using MIMER.RFC2183;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Belnolia.Links
{
    public class Pop3 : Belnolia.Links.Mail.IMailProvider3, Belnolia.Links.Mail.IMailProvider2, Belnolia.Links.Mail.IMailProvider
	{
		/// <summary>
		/// Hash object used by DecodeMIMEMessageId to build an id for messages without a Message-ID
		/// header; it is created on first use and then reused.
		/// </summary>
		MD5 _md5 = null;

		/// <summary>
		/// Identifier given at construction; it is only exposed through ProviderId.
		/// </summary>
		string _providerId;
        /// <summary>
        /// Index of the next account the public Poll() will serve; once it reaches the account
        /// count, it is reset to 0 and a configuration reload check runs.
        /// </summary>
        int _nbActivePopCallsToSkip = 0;
        /// <summary>
        /// Counts every call to the public Poll(); work is only done when this count is a multiple
        /// of _tickCountModulo.
        /// </summary>
        int _tickCount = 0;
        /// <summary>
        /// Divisor for _tickCount, set to 60 divided by the number of accounts while cycling
        /// through them, and back to 10 after each full cycle.
        /// </summary>
        int _tickCountModulo = 10;
        List<Pop3Context> _accounts = new List<Pop3Context>();
        /// <summary>
        /// Provider-wide settings read by LoadAccount (MessageIdMode, AttachmentsFolder); each
        /// account copies what it needs when it is loaded, so later changes only affect accounts
        /// loaded afterwards.
        /// </summary>
        NameValueCollection _providerSettings = new NameValueCollection();
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        Belnolia.Links.Mail.MailItemDelegate mailItemAdded;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        Belnolia.Links.Mail.MailItemDelegate mailItemUpdated;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        Belnolia.Links.Mail.MailItemDelegate mailItemRemoved;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        Belnolia.Links.Mail.MailItemExistsDelegate mailItemExists;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        Belnolia.Links.Mail.MailIdExistsDelegate mailIdExists;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        Belnolia.Links.Mail.MailItemSentDelegate mailItemSent;
        /// <summary>
        /// Path given to the last Load call; Poll() compares its write time with _fileWriteTime to
        /// decide whether to reload.
        /// </summary>
        private string _configurationFile;
        private DateTime _fileWriteTime;
        /// <summary>
        /// MIME parser shared by all accounts; it is created lazily in Poll(pc) and dropped by
        /// Poll() when the day changes, so a fresh one is built for the next download.
        /// </summary>
        private MIMER.IMailReader _reader;
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private bool _debug;
		/// <summary>
		/// Moment of the previous Poll() call, used only to detect a change of calendar day.
		/// </summary>
		private DateTime _dailyDbTimeReference = DateTime.Now;

        private Pop3()
        {

        }

        /// <summary>
        /// Accounts are added later through Load or LoadAccount; until then the provider has
        /// nothing to poll.
        /// </summary>
        public Pop3(string providerId)
        {
            _providerId = providerId;
        }

		public string ProviderId
		{
			get { return _providerId; }
		}

		public bool Debug
		{
			get { return _debug; }
			set { _debug = value; }
		}

		/// <summary>
		/// Each accessor reads the current delegate, builds the combined or reduced one, and
		/// publishes it with CompareExchange only if the field still holds what was read; if
		/// another thread changed it in between, the loop retries with the newer value so no
		/// subscription is lost. The five events below repeat this pattern.
		/// </summary>
		public event MailItemDelegate MailItemAdded {
			add
			{
				MailItemDelegate mailItemAdded, oldMailItemAdded;
				oldMailItemAdded = this.mailItemAdded;
				do
				{
					mailItemAdded = oldMailItemAdded;
					MailItemDelegate mailItemAdded2 = (MailItemDelegate)Delegate.Combine(mailItemAdded, value);
					oldMailItemAdded = System.Threading.Interlocked.CompareExchange(ref this.mailItemAdded, mailItemAdded2, mailItemAdded);
				} while (oldMailItemAdded != mailItemAdded);
			}
			remove
			{
				MailItemDelegate mailItemAdded, oldMailItemAdded;
				oldMailItemAdded = this.mailItemAdded;
				do
				{
					mailItemAdded = oldMailItemAdded;
					MailItemDelegate mailItemAdded2 = (MailItemDelegate) Delegate.Remove(mailItemAdded, value);
					oldMailItemAdded = System.Threading.Interlocked.CompareExchange(ref this.mailItemAdded, mailItemAdded2, mailItemAdded);
				} while (oldMailItemAdded != mailItemAdded);
			}
		}
		public event MailItemDelegate MailItemUpdated {
			add
			{
				MailItemDelegate mailItemUpdated, oldMailItemUpdated;
				oldMailItemUpdated = this.mailItemUpdated;
				do
				{
					mailItemUpdated = oldMailItemUpdated;
					MailItemDelegate mailItemUpdated2 = (MailItemDelegate)Delegate.Combine(mailItemUpdated, value);
					oldMailItemUpdated = System.Threading.Interlocked.CompareExchange(ref this.mailItemUpdated, mailItemUpdated2, mailItemUpdated);
				} while (oldMailItemUpdated != mailItemUpdated);
			}
			remove
			{
				MailItemDelegate mailItemUpdated, oldMailItemUpdated;
				oldMailItemUpdated = this.mailItemUpdated;
				do
				{
					mailItemUpdated = oldMailItemUpdated;
					MailItemDelegate mailItemUpdated2 = (MailItemDelegate) Delegate.Remove(mailItemUpdated, value);
					oldMailItemUpdated = System.Threading.Interlocked.CompareExchange(ref this.mailItemUpdated, mailItemUpdated2, mailItemUpdated);
				} while (oldMailItemUpdated != mailItemUpdated);
			}
		}
		public event MailItemDelegate MailItemRemoved {
			add
			{
				MailItemDelegate mailItemRemoved, oldMailItemRemoved;
				oldMailItemRemoved = this.mailItemRemoved;
				do
				{
					mailItemRemoved = oldMailItemRemoved;
					MailItemDelegate mailItemRemoved2 = (MailItemDelegate)Delegate.Combine(mailItemRemoved, value);
					oldMailItemRemoved = System.Threading.Interlocked.CompareExchange(ref this.mailItemRemoved, mailItemRemoved2, mailItemRemoved);
				} while (oldMailItemRemoved != mailItemRemoved);
			}
			remove
			{
				MailItemDelegate mailItemRemoved, oldMailItemRemoved;
				oldMailItemRemoved = this.mailItemRemoved;
				do
				{
					mailItemRemoved = oldMailItemRemoved;
					MailItemDelegate mailItemRemoved2 = (MailItemDelegate) Delegate.Remove(mailItemRemoved, value);
					oldMailItemRemoved = System.Threading.Interlocked.CompareExchange(ref this.mailItemRemoved, mailItemRemoved2, mailItemRemoved);
				} while (oldMailItemRemoved != mailItemRemoved);
			}
		}
		public event MailItemExistsDelegate MailItemExists {
			add
			{
				MailItemExistsDelegate mailItemExists, oldMailItemExists;
				oldMailItemExists = this.mailItemExists;
				do
				{
					mailItemExists = oldMailItemExists;
					MailItemExistsDelegate mailItemExists2 = (MailItemExistsDelegate)Delegate.Combine(mailItemExists, value);
					oldMailItemExists = System.Threading.Interlocked.CompareExchange(ref this.mailItemExists, mailItemExists2, mailItemExists);
				} while (oldMailItemExists != mailItemExists);
			}
			remove
			{
				MailItemExistsDelegate mailItemExists, oldMailItemExists;
				oldMailItemExists = this.mailItemExists;
				do
				{
					mailItemExists = oldMailItemExists;
					MailItemExistsDelegate mailItemExists2 = (MailItemExistsDelegate) Delegate.Remove(mailItemExists, value);
					oldMailItemExists = System.Threading.Interlocked.CompareExchange(ref this.mailItemExists, mailItemExists2, mailItemExists);
				} while (oldMailItemExists != mailItemExists);
			}
		}
		public event MailIdExistsDelegate MailIdExists {
			add
			{
				MailIdExistsDelegate mailIdExists, oldMailIdExists;
				oldMailIdExists = this.mailIdExists;
				do
				{
					mailIdExists = oldMailIdExists;
					MailIdExistsDelegate mailIdExists2 = (MailIdExistsDelegate)Delegate.Combine(mailIdExists, value);
					oldMailIdExists = System.Threading.Interlocked.CompareExchange(ref this.mailIdExists, mailIdExists2, mailIdExists);
				} while (oldMailIdExists != mailIdExists);
			}
			remove
			{
				MailIdExistsDelegate mailIdExists, oldMailIdExists;
				oldMailIdExists = this.mailIdExists;
				do
				{
					mailIdExists = oldMailIdExists;
					MailIdExistsDelegate mailIdExists2 = (MailIdExistsDelegate) Delegate.Remove(mailIdExists, value);
					oldMailIdExists = System.Threading.Interlocked.CompareExchange(ref this.mailIdExists, mailIdExists2, mailIdExists);
				} while (oldMailIdExists != mailIdExists);
			}
		}
		public event MailItemSentDelegate MailItemSent {
			add
			{
				MailItemSentDelegate mailItemSent, oldMailItemSent;
				oldMailItemSent = this.mailItemSent;
				do
				{
					mailItemSent = oldMailItemSent;
					MailItemSentDelegate mailItemSent2 = (MailItemSentDelegate)Delegate.Combine(mailItemSent, value);
					oldMailItemSent = System.Threading.Interlocked.CompareExchange(ref this.mailItemSent, mailItemSent2, mailItemSent);
				} while (oldMailItemSent != mailItemSent);
			}
			remove
			{
				MailItemSentDelegate mailItemSent, oldMailItemSent;
				oldMailItemSent = this.mailItemSent;
				do
				{
					mailItemSent = oldMailItemSent;
					MailItemSentDelegate mailItemSent2 = (MailItemSentDelegate) Delegate.Remove(mailItemSent, value);
					oldMailItemSent = System.Threading.Interlocked.CompareExchange(ref this.mailItemSent, mailItemSent2, mailItemSent);
				} while (oldMailItemSent != mailItemSent);
			}
		}
		/// <summary>
		/// Replaces any account with the same id, so calling this again for an id reloads it rather
		/// than duplicating it. When accountId is null, the node must carry an "id" attribute.
		/// </summary>
		public bool LoadAccount(XmlNode accountNode, string accountId = null)
		{
			string accId = accountId ?? accountNode.Attributes["id"].Value;
			lock (_accounts)
			{
				foreach (Pop3Context c in _accounts)
				{
					if (c.Id == accId)
					{
						_accounts.Remove(c);
						break;
					}
				}
			}

			Pop3Context pc = new Pop3Context(this);
			pc.Id = accId;
			int msgIdMode;
			// A missing or non-numeric MessageIdMode setting leaves msgIdMode at 0.
			int.TryParse(GlobalSettings[Strings.MessageIdMode], out msgIdMode);
			XmlNode mnode = accountNode.SelectSingleNode("MessageInID");
			// The tens digit of the mode is a flag read by Poll(pc) as "delete after download";
			// the units part selects how message ids are formed. Example: global mode 1 with
			// <MessageInID>false</MessageInID> becomes 11, and with "true" it stays 1. Any text
			// other than true or false makes bool.Parse throw, and Load logs and skips that
			// account.
			if(mnode != null)
			{
				if(msgIdMode >= 10) msgIdMode -= 10;
				if(!bool.Parse(mnode.InnerText)) msgIdMode += 10;
			}
			pc.MessageIdMode = msgIdMode;
			// Each account stores its downloaded .eml files in a subfolder named after its id
			// under the AttachmentsFolder setting, which must be present for Path.Combine to
			// succeed.
			pc.MessagesFolder = Path.Combine(GlobalSettings[Strings.AttachmentsFolder], accId);
			// A failure to create the folder is only logged; the account is still added and later
			// downloads into it will fail.
			try { var di = Directory.CreateDirectory(pc.MessagesFolder); }
			catch(Exception e) { System.Diagnostics.Trace.WriteLine(e.ToString(), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff")); }

			// Settings from the account node are applied after MessageIdMode and MessagesFolder
			// have been set on the context.
			XmlSettings.AssignSettings(accountNode, pc);
			
			// The context is added only after it is fully configured, so GetContext and Poll never
			// see a half-built account.
			lock (_accounts)
			{
				_accounts.Add(pc);
			}


			return true;
		}

		public void UnloadAccount(string accountId)
		{
			lock (_accounts)
			{
				foreach (Pop3Context c in _accounts)
				{
					if (c.Id == accountId)
					{
						_accounts.Remove(c);
						break;
					}
				}
			}
		}

		/// <summary>
		/// The write time is recorded before parsing, so Poll() can detect a later change to the
		/// file. With a blank path, the empty document yields no Account nodes: every account is
		/// removed and true is returned. Only an unreadable or invalid file returns false, and then
		/// the existing accounts are kept.
		/// </summary>
		public bool Load(string configFile)
		{
			XmlDocument doc = new XmlDocument();
			_configurationFile = configFile;
			if(!string.IsNullOrWhiteSpace(configFile))
			{
				try
				{
					string cf = Path.GetFullPath(configFile);
					_fileWriteTime = File.GetLastWriteTime(cf);
					doc.Load(cf);
				}
				catch(Exception e) { doc = null; System.Diagnostics.Trace.WriteLine(e.ToString(), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff")); }
				if(doc == null) return false;
			}
			// Load all accounts ...
			var accounts = doc.SelectNodes("/BelnoliaLinkSettings/Accounts/Account");
			_accounts.Clear();
			// Each account is loaded on its own, so a bad node is logged and the remaining
			// accounts still load.
			foreach(XmlNode accountNode in accounts)
			{
				try
				{
					LoadAccount(accountNode);
				}
				catch(Exception e) { System.Diagnostics.Trace.WriteLine(e.ToString(), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff")); }
			}
			return true;
		}

        public bool Start()
        {
            lock (_accounts)
            {
                for (int i = 0; i < _accounts.Count; i++)
                {
                    Pop3Context pc = _accounts[i];
                    Monitor.Exit(_accounts);
                    Monitor.Enter(_accounts);
                }
            }
            return true;
        }

		/// <summary>
		/// Empties the account list; nothing else is reset, so Poll() simply finds no account to
		/// serve.
		/// </summary>
		public void Unload()
		{
			lock (_accounts)
			{
				while (_accounts.Count > 0)
				{
					_accounts.RemoveAt(0);
				}
			}
		}

		public NameValueCollection GlobalSettings
		{
			get
			{
				return _providerSettings;
			}
		}

		/// <summary>
		/// Walks a MIME tree depth-first and fills the item: text parts not marked as attachments
		/// are appended to HtmlBody or TextBody, and every other part becomes an attachment. Nested
		/// multiparts recurse, except a part equal to the entity itself, which would loop forever.
		/// </summary>
		private void LoadMailContent(MultipartMailEntity a, Pop3MailItem item)
		{
			foreach (MIMER.RFC2045.IEntity bodyPart in a.BodyParts)
			{
				if ((bodyPart is MultipartMailEntity) && !bodyPart.Equals(a))
				{
					LoadMailContent((MultipartMailEntity)bodyPart, item);
				}
				else
				{
					string subType = null, type = "";
					string filename = null, charset = null;
					bool isAttachment = false;
					foreach(MIMER.RFC822.Field f in bodyPart.Fields)
					{ 
						if(f is MIMER.RFC2045.ContentTypeField)
						{
							// Parameters are split on ';'. Substring(5) and Substring(8) drop
							// "name=" and "charset=". Example: 'text/plain; charset="iso-8859-1"'
							// gives type "text/plain" and charset iso-8859-1.
							string[] parts = f.Body.Split(new char[]{';'});
							type = parts[0].Trim();
							for(int i=1;i<parts.Length;i++)
							{
								if(parts[i].Trim().StartsWith("name", StringComparison.OrdinalIgnoreCase))
									filename = parts[i].Trim().Substring(5).Replace("\"", "");
								else if(parts[i].Trim().StartsWith("charset", StringComparison.OrdinalIgnoreCase))
									charset = parts[i].Trim().Substring(8).Replace("\"", "");
							}
							// Only text types set subType, and a part without it is always treated
							// as an attachment below.
							if(((MIMER.RFC2045.ContentTypeField)f).Type.StartsWith("text", StringComparison.OrdinalIgnoreCase))
							{
								subType = ((MIMER.RFC2045.ContentTypeField)f).SubType;
							}
						}
						else if(f is ContentDispositionField)
						{
							if(((ContentDispositionField)f).Disposition.Equals("attachment"))
							{
								isAttachment = true;
							}
						}
						else if(f.Name.Equals("X-Attachment-Id", StringComparison.OrdinalIgnoreCase))
						{
							// Whichever of the Content-Type name and X-Attachment-Id comes later
							// in the field list sets the name; Content-ID only fills the name if
							// neither has set it by the time it is read.
							filename = f.Body; // ID is always prefered to filename oper format . please do not reverse that !
						}
						else if(f.Name.Equals("Content-ID", StringComparison.OrdinalIgnoreCase))
						{
							if(filename == null)filename = f.Body;
						}
					}

					// A text part marked as an attachment skips this branch and is kept as an
					// attachment with its raw bytes.
					if(!string.IsNullOrEmpty(subType) && !isAttachment)
					{
						if(bodyPart.Body == null)
						{
							System.Diagnostics.Trace.WriteLine("Body with subType '" + subType + "' is null", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
						}
						else
						{
							Encoding enc = null;
							// An unknown charset makes GetEncoding throw; the error is swallowed
							// and the part is decoded as UTF-8, as it is when no charset is given.
							if(!string.IsNullOrEmpty(charset))
							{
								try
								{
									enc = Encoding.GetEncoding(charset);
								}
								catch {}
							}
							if(enc == null)
								enc = Encoding.UTF8;

							// Several text parts of the same subtype are concatenated in document
							// order, for example the pieces of a message split around inline
							// images.
							if(subType.Equals("html", StringComparison.OrdinalIgnoreCase))
							{
								item.HtmlBody = (item.HtmlBody ?? "") + enc.GetString(bodyPart.Body);
							}
							else
							{
								item.TextBody = (item.TextBody ?? "") + enc.GetString(bodyPart.Body);
							}
						}
					}
					else
					{
						// attachment
						Pop3MailAttachment attach = new Pop3MailAttachment();
						attach.Name = filename;
						attach.ContentType = type;
						// Parts without an explicit "attachment" disposition, including non-text
						// parts with no Content-Disposition, are recorded as Inline.
						attach.Disposition = isAttachment ? MailAttachmentDispositionType.Attachment : MailAttachmentDispositionType.Inline;
						attach.Content = bodyPart.Body;
						item.Attachments.Add(attach);
					}
				}
			}
		}

		/// <summary>
		/// Produces the id used to recognise a message across polls. The Message-ID header is used
		/// when present. Otherwise it is the Base64 MD5 of every header as "key = value" lines,
		/// which is stable for identical headers. The raw Date text is returned in time, and
		/// timeSent is its parsed value, or now if it is missing or unparsable.
		/// </summary>
		private void DecodeMIMEMessageId(Pop3Context pc, NameValueCollection header, out string messageId, out string time, out DateTime timeSent)
		{ 
			int msgIdMode = pc.MessageIdMode;
			// The delete-after-download flag in the tens digit does not affect how the id is
			// built, so it is stripped here.
			if (msgIdMode >= 10) {
				msgIdMode -= 10;
			}
			messageId = null;
			time = null;
			timeSent = DateTime.Now;
			for (int i = 0; i < header.AllKeys.Length; i++) {
				string m = header.AllKeys [i] ?? "";
				// StartsWith matches any header key that begins with "Message-id" in any case; if
				// several match, the last one read wins.
				if (m.Trim ().StartsWith ("Message-id", StringComparison.OrdinalIgnoreCase)) {
					messageId = header[m].Trim ();
				} else if (m.Trim ().Equals ("Date", StringComparison.OrdinalIgnoreCase)) {
					try {
						time = header[m].Trim ();
						if(!DateTime.TryParse(time, out timeSent))
						{
							timeSent = DateTime.Now;
						}
					} catch {
						timeSent = DateTime.Now;
					}
				}
			}
			if (string.IsNullOrEmpty (messageId)) {
				StringBuilder sb = new StringBuilder();
				foreach (var v in header.AllKeys) {
					sb.Append (v).Append (" = ").AppendLine (header [v]);
				}
				if (_md5 == null)
					_md5 = MD5.Create ();
				// If Message-ID is missing but Date exists, the hash covers every header, so the
				// id changes whenever any header value changes between polls.
				messageId = Convert.ToBase64String (_md5.ComputeHash (Encoding.UTF8.GetBytes (sb.ToString ())));
			}
			switch (msgIdMode) {
			case 0:
				break;

			// Mode 1 appends the sent time as 14 digits, e.g. id "<a@b>" sent 09:05:03 on the
			// first day of a month becomes "<a@b>" followed by the year, "01" month digits, "01",
			// "090503". Modes 0 and 2 leave the id unchanged; for mode 2, Poll(pc) replaces it
			// with the server UID.
			case 1:
				messageId = messageId + timeSent.ToString ("yyyyMMddHHmmss");
				break;
			}
		}

		/// <summary>
		/// Equivalent to the three-argument overload with no forced id.
		/// </summary>
		public IMailItem LoadMessage(IMailContext context, string filePattern)
		{
            return LoadMessage(context, filePattern, null);
		}

        /// <summary>
        /// Finds files matching the pattern (a directory plus a wildcard name) and wraps the first
        /// match in an EmlMessage linked to that file; returns null when nothing matches. Only that
        /// first file is read.
        /// </summary>
        public IMailItem LoadMessage(IMailContext context, string filePattern, string forceMessageId)
        {
            var pc = (Pop3Context)context;
			int msgIdMode = pc.MessageIdMode;
			if (msgIdMode >= 10) {
				msgIdMode -= 10;
			}

			var files = Directory.GetFileSystemEntries(Path.GetDirectoryName(filePattern), Path.GetFileName(filePattern));
			foreach (string file in files)
			{
                NameValueCollection header = new NameValueCollection();
                string messageId = null;
             
				string time;
				DateTime timeSent;
                // The file is opened with ReadWrite sharing, so it can be read while another
                // writer still has it open.
                using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
					using (StreamReader sr = new StreamReader(fs))
					{
						string s;
						string lastKey = null;
						string lastValue = "";
						// Reading stops at the first empty line, which ends the header block, or
						// at end of file.
						while (!string.IsNullOrEmpty(s = sr.ReadLine()))
						{
							// split mimeHdr and mimeFields
							if (s[0] == ' ' || s[0] == '\t') {
								lastValue += s.Trim(new char[]{' ', '\t'});
							} else {
								if(lastKey != null) {
									header.Set(lastKey, lastValue);
								}
								// Splitting at the first colon only keeps values that contain
								// colons intact, such as times in a Date header. A line without a
								// colon becomes a key with an empty value.
								string[] fields = s.Split(new char[]{':'}, 2);
								lastKey = fields[0];
								lastValue = "";
								if (fields.Length == 2)
									lastValue = fields[1].Trim(new char[]{' ', '\t'});
							}
						}
						// The last header has no following line to flush it, so it is stored here.
						// Set replaces earlier values, so a repeated header keeps its last
						// occurrence.
						if(lastKey != null) {
							header.Set(lastKey, lastValue);
						}
					}
                }
                DecodeMIMEMessageId(pc, header, out messageId, out time, out timeSent);
				var pe = new EmlMessage(context);
				pe.EmlLink = file;
				// A forced id replaces the id the EmlMessage would otherwise carry, so callers can
				// keep the id they already used to name or track the file.
				if(forceMessageId != null)
					pe.ForceLinkId(forceMessageId);
				return pe;
			}
			return null;
		}

		/// <summary>
		/// Parses a stored message file with the shared MIME reader into a Pop3MailItem, using the
		/// id and send time already chosen by the caller. _reader must have been created before
		/// this is called.
		/// </summary>
		private Pop3MailItem LoadMessage(Pop3Context pc, string messageFile, string sourceFile, NameValueCollection headers, string messageId, DateTime timeSent)
		{
			System.Diagnostics.Trace.WriteLineIf(Debug, "Opening ", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
			using(FileStream fs = File.Open(sourceFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
			{
				Stream s = fs;
				s.Seek(0, SeekOrigin.Begin);
				// The reader is told to stop once it reports a size equal to the file's byte
				// length, i.e. after the whole file.
				IMailMessage message = _reader.Read (ref s, new LoadStrategy((int)fs.Length));
				Pop3MailItem item = new Pop3MailItem (pc);
                BaseMailAddress frommailaddress = new BaseMailAddress();
                item.MessageId = messageId; 
				item.SendTime = timeSent;
				item.Subject = message.Subject ?? "";

                if (message.From != null)
				{
                    frommailaddress.Address = message.From.Address;
                    frommailaddress.Name = message.From.DisplayName;
                    item.From = frommailaddress;
                }
                // A message with no To recipients is addressed to the account's own primary
                // address, so the item always has at least one recipient.
                if (message.To == null || message.To.Count == 0)
				{
					item.To.Add(pc.PrimaryAddress);
				}
				else
				{
					for(int i = 0;i < message.To.Count;i++)
					{
                        BaseMailAddress tomailaddress = new BaseMailAddress();
                        tomailaddress.Address = message.To[i].Address;
                        tomailaddress.Name = message.To[i].DisplayName;
                        item.To.Add(tomailaddress);
                    }
				}
				item.Headers = headers;
				if(message is MimeMailMessage)
				{
					MimeMailMessage m = (MimeMailMessage) message;
					LoadMailContent(m, item);
				}
				else
				{
					item.TextBody = message.TextMessage;
				}
				// When MIME walking found no text or HTML part, the reader's plain text is used as
				// the body.
				if (string.IsNullOrEmpty (item.HtmlBody) && string.IsNullOrEmpty(item.TextBody)) {
					item.TextBody = message.TextMessage;
				}
				item.MessageFile = messageFile;

                return item;
			}
        }

        /// <summary>
        /// End criterion for the MIME reader: reading is complete when the count the reader passes
        /// in equals the length given at construction.
        /// </summary>
        private class LoadStrategy : MIMER.IEndCriteriaStrategy
        {
            int size;

            public LoadStrategy(int size)
            {
                this.size = size;
            }
            public bool IsEndReached(char[] data, int size)
            {
                return size == this.size;
            }
        }

        /// <summary>
        /// Runs one POP3 session for an account. It works out the first message index not yet
        /// fetched, downloads each later message to an .eml file, raises MailItemAdded, and deletes
        /// from the server depending on the mode. The context's LastNum, LastUID and Attempts carry
        /// progress between sessions.
        /// </summary>
        private void Poll(Pop3Context pc) {
			int msgIdMode = pc.MessageIdMode;
			bool doNotDeleteMode = false; 

			// A mode of 10 or more means messages are deleted from the server after they are
			// fetched (or found already fetched); the remainder is the id mode used below.
			if (msgIdMode >= 10) {
				msgIdMode -= 10;
				doNotDeleteMode = true;
			}
            Pop3Connection p3c = new Pop3Connection(pc.Server, pc.Port);

            if (p3c.Connect(pc.UseSSL))
            {
                if (p3c.Authenticate(new System.Net.NetworkCredential( pc.User, pc.Password))) {
                    // get number of messages
                    int num, sized;

                    if (p3c.GetStats (out num, out sized)) {
                        System.Diagnostics.Trace.WriteLine(string.Format("STAT {0} {1}", num, sized), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
                        if (num > 0) {
							int n = -1;
							List<string> uids = null;
							// Mode 2 identifies messages by server UID. The scan starts at the
							// last downloaded index, or at the newest message if LastNum is 0 or
							// beyond the current count, and walks back until a UID the store
							// already knows is found. Messages after that point are downloaded; if
							// none is known, n ends at -1 and every message is fetched.
							if(msgIdMode == 2) {
								// we need to request all uids
								p3c.ListUids (out uids);
								n = pc.LastNum != 0 && pc.LastNum < num ? pc.LastNum : num - 1;
								for (; n >= 0; n--) {
									if (mailIdExists (pc, uids [n]))
										break;
								}
							}
							else if(msgIdMode != -1 && !doNotDeleteMode) {
								n = pc.LastNum != 0 && pc.LastNum < num ? pc.LastNum : num - 1;
								for (; n >= 0; n--) {
									string mid = null;
									System.Diagnostics.Trace.WriteLineIf(Debug, "GetMessageHeaders :" + (n + 1).ToString(), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
									NameValueCollection headers;
									p3c.GetMessageHeaders (n + 1, out headers);
									string strTime;
									DateTime timeSent;
									DecodeMIMEMessageId (pc, headers, out mid, out strTime, out timeSent);

									if (mailIdExists (pc, mid)) {
										break;
									}
									// Downloads are stored under the id plus the raw Date text
									// (see the download loop), so that form must also be checked.
									mid += strTime;
									if (mailIdExists (pc, mid)) {
										break;
									}
								}
							}
							if (_reader == null) _reader = new MIMER.RFC2045.MailReader();
							// POP3 message numbers are 1-based, hence i + 1 in every server call.
							// Example: with num 5 and the scan stopping at n 2, messages 4 and 5
							// are processed.
							for (int i = n + 1; i < num; i++) {
								// After three failed sessions, the next message reached is skipped
								// and the counter cleared. The message that keeps failing is
								// normally the first one reached, because a failure leaves LastNum
								// unchanged.
								if (pc.Attempts > 2) {
									// blow previous attempt of this message fetch
									System.Diagnostics.Trace.WriteLine(string.Format("SKIPPING {0}", i + 1), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
									pc.Attempts = 0;
									continue;
								}
								try {
									NameValueCollection headers;
									string messageId = null;
									bool alreadyRetrieved = false;
									string time;
									DateTime timeSent;
									p3c.GetMessageHeaders (i + 1, out headers);
									DecodeMIMEMessageId (pc, headers, out messageId, out time, out timeSent);
									if (msgIdMode == 2) {
										messageId = uids[i];
										alreadyRetrieved = mailIdExists (pc, uids[i]);
									} else if (msgIdMode != -1) {
										alreadyRetrieved = mailIdExists (pc, messageId);
										if (!alreadyRetrieved) {
											messageId += time;
											alreadyRetrieved = mailIdExists (pc, messageId);
										}
									}
									// In delete mode, a message already in the store is deleted
									// from the server without downloading it again.
									if (alreadyRetrieved)
									{
										if(doNotDeleteMode)
										{
											System.Diagnostics.Trace.WriteLineIf(Debug, "opf deleting " + (i + 1).ToString() + " = " + messageId, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
											p3c.DeleteMessage(i + 1);
										}
									}
									else
									{
                                        System.Diagnostics.Trace.WriteLineIf(Debug, "downloading " + (i + 1).ToString() + " = " + messageId, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
										string filePart = messageId;
										foreach (char c in System.IO.Path.GetInvalidPathChars())
											filePart = filePart.Replace(new string(c,1), "");
										foreach (char c in System.IO.Path.GetInvalidFileNameChars())
											filePart = filePart.Replace(new string(c,1), "");
										
										filePart = filePart.Replace("<", "_B_");
                                        filePart = filePart.Replace(">", "_B_");
                                        filePart += ".eml";

										string messageFile = Path.Combine(pc.MessagesFolder ?? "", filePart);
										System.Diagnostics.Trace.WriteLineIf(Debug, "opening " + filePart, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
										bool result2 = false;
										// FileMode.Create overwrites a leftover file of the same
										// name from an earlier failed attempt.
										using (FileStream fs = File.Open(messageFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None)) {
											result2 = p3c.DownloadMessage (i + 1, fs);
										}
										// A failed download leaves LastNum and Attempts untouched
										// and moves on to the next message.
										if (result2 == false) {
											System.Diagnostics.Trace.WriteLineIf(Debug, "corrupted ", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
											continue;
										}
										var msg = LoadMessage (pc, messageFile, messageId);

										if (msg != null) {
											OnMessageItemAdded (pc, msg);
											// Mode -1 has no duplicate check, so messages are
											// removed from the server once handed over; otherwise
											// the same messages would be downloaded on every
											// session.
											if (msgIdMode == -1 || doNotDeleteMode)
											{
												System.Diagnostics.Trace.WriteLineIf(Debug, "deleting " + (i + 1).ToString() + " = " + messageId, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
												p3c.DeleteMessage(i + 1);
											}
											// Progress is recorded only after the event was
											// raised, so the next session's backward scan starts
											// from here.
											pc.LastNum = i;
											pc.LastUID = messageId;
											pc.Attempts = 0;
											if (msg is IDisposable)
												((IDisposable)msg).Dispose ();
										}
									}
								} catch(Exception e) {
									System.Diagnostics.Trace.WriteLine(e.ToString(), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
									pc.Attempts ++;
									break;
								}
							}
						}
                    }
                }


                p3c.Disconnect();
            }
		}
		
		/// <summary>
		/// Driven by repeated calls. Only every _tickCountModulo-th call does any work, and each
		/// such call serves the next account in list order. After the last account, one call is
		/// spent resetting the cycle and reloading the configuration file if its write time
		/// changed.
		/// </summary>
		public void Poll()
		{
            // When the calendar day changes, the shared MIME reader is discarded so the next
            // download builds a new one.
            if(DateTime.Now.Day != _dailyDbTimeReference.Day)
                _reader = null;
            _dailyDbTimeReference = DateTime.Now;
			Pop3Context pc = null;
            _tickCount++;
            if(_tickCount % _tickCountModulo != 0)
                return;

			lock (_accounts)
			{
                // The new modulo takes effect on the running count. Example: with 4 accounts it
                // becomes 15, and after a reset at count 10 the next firing comes at count 15,
                // only 5 calls later.
                if(_nbActivePopCallsToSkip < _accounts.Count) {
                    pc = _accounts[_nbActivePopCallsToSkip ++];
					
					// pour eviter de poller le compte toutes les sec on le poll tous les (60/ nbcomptes) secondes
					_tickCountModulo = Math.Max(1, 60 / _accounts.Count);
				}
                else {
                    _nbActivePopCallsToSkip = 0;
                    _tickCountModulo = 10;
                    if(!string.IsNullOrWhiteSpace(_configurationFile))
                    {
                        try
                        {
                            string cf = Path.GetFullPath(_configurationFile);
                            if(_fileWriteTime != File.GetLastWriteTime(cf))
                            {
                                System.Diagnostics.Trace.WriteLine("Reloading configuration file...", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
                                // Reloading replaces all accounts from the file.
                                Load(_configurationFile);
                            }
                        }
                        catch(Exception e) { System.Diagnostics.Trace.WriteLine(e.ToString (), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff")); }
                    }
                }
            }
			if (pc != null) {
				// An exception from one account is logged here, so the next firing still moves on
				// to the next account.
				try{
                    // do not poll on file claims, just delete connected files
                    if(pc.Port < 0)
                    {
                        System.Diagnostics.Trace.WriteLineIf(Debug, string.Format("SKIPPING POP3 on {0}: polling ({1}:{2})", pc.Id, pc.Server, pc.Port), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
                        // For these accounts Server is a directory path; each .opf file found
                        // there is loaded, announced and then deleted, so every file is handled
                        // once.
                        var files = Directory.GetFiles(pc.Server, "*.opf");

                        foreach (string file in files)
                        {
                            IMailItem message = LoadMessage(pc, file);
                            if (message != null)
                            {
                                OnMessageItemAdded(pc, message);
                                File.Delete(file);
                            }
                        }
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLineIf(Debug, string.Format("[{0}] POP3: polling ({1}:{2})", pc.Id, pc.Server, pc.Port), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
                        Poll(pc);
                    }
                    System.Diagnostics.Trace.WriteLineIf(Debug, "POP3: retrieved", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
                }
                catch(Exception e) {
                    System.Diagnostics.Trace.WriteLine(e.ToString(), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
                }
            }
		}

 

		#region IMailProvider2 Members

		/// <summary>
		/// Linear search by account id; returns null when no account matches.
		/// </summary>
		public IMailContext GetContext(string contextId)
		{
			lock (_accounts)
			{
				for (int i = 0; i < _accounts.Count; i++)
				{
					if (_accounts[i].Id == contextId)
					{
						return _accounts[i];
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Routes an outgoing message to an account and lets that account send it. Errors,
		/// including the case where no account is loaded at all, are only logged, and nothing is
		/// returned to the caller.
		/// </summary>
		public void SendMessage(MailMessage message)
		{
			Pop3Context pc = null;
			try {
				lock (_accounts)
				{
					// Accounts are checked in list order, and each one is compared with the Sender
					// address and then the From address. The first account matching either wins,
					// so a From match on an earlier account beats a Sender match on a later one.
					for (int i = 0; i < _accounts.Count; i++)
					{
						if (message.Sender != null && _accounts[i].Address.Equals(message.Sender.Address))
						{
							pc = _accounts[i];
							break;
						}
						else if (message.From != null)
						{
							if (_accounts[i].Address.Equals(message.From.Address))
							{
								pc = _accounts[i];
								break;
							}
						}
					}
					if (pc == null)
					{
						System.Diagnostics.Trace.WriteLine("WARNING: Could not find a match by email address, reverting to first account", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
						pc = _accounts[0];
					}
				}
                if (pc != null)
                {
                    pc.SendMessage(message);
                }
			}
			catch(Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.ToString(), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff")); 
			}
		}

		#endregion
		#region "HTML status"

		/// <summary>
		/// Writes a section header, then the exported status of every account while holding the
		/// account lock, so the list cannot change during the dump.
		/// </summary>
		public void DumpHtmlStatus(StringBuilder sb) {
			sb.AppendLine(Strings.HtmlStatusSectionProvider);

			lock (_accounts)
			{
				Utils.HtmlStatus.DumpExportedHtmlStatus(_accounts, typeof(Pop3Context), sb);
			}
		}

		#endregion



		#region "Internal communications - services"
		/// <summary>
		/// The delegate is copied to a local before the null check, so a concurrent unsubscribe
		/// cannot empty it between the check and the call. A handler exception is logged rather
		/// than propagated, which keeps a poll loop running. It does stop any later handlers in the
		/// same multicast list. The three methods below follow the same pattern.
		/// </summary>
		internal void OnMessageItemAdded(IMailContext pc, IMailItem msg)
        {
            MailItemDelegate d = mailItemAdded;
            if(d != null)
            {
                try
                {
                    d(pc, msg);
                }
                catch(Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e.ToString(), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
                }
            }
        }
        internal void OnMessageUpdated(IMailContext pc, IMailItem msg)
        {
            MailItemDelegate d = mailItemUpdated;
            if(d != null)
            {
                try
                {
                    d(pc, msg);
                }
                catch(Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e.ToString(), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
                }
            }
        }
        internal void OnMessageRemoved(IMailContext pc, IMailItem msg)
        {
            MailItemDelegate d = mailItemRemoved;
            if(d != null)
            {
                try
                {
                    d(pc, msg);
                }
                catch(Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e.ToString(), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
                }
            }
        }
        internal void OnMessageItemSent(IMailContext pc, MailMessage msg)
        {
            MailItemSentDelegate d = mailItemSent;
            if(d != null)
            {
                try
                {
                    d(pc, msg);
                }
                catch(Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e.ToString(), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffffff"));
                }
            }
        }
        #endregion
	}
}
