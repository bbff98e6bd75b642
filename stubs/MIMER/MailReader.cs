// Stand-in for the missing pieces of MIMER, the MIME reader library whose interfaces part 028
// holds (MIMER/*.cs, Popper/*.cs): the reader, the message and entity classes, the header field
// classes and the event argument classes. The parsing itself is done by MimeKit (NuGet), whose
// result is handed back in MIMER's shapes: a message is a multipart entity whose body parts are
// leaf entities (decoded body bytes) or nested multipart entities; every entity keeps its header
// fields, Content-Type and Content-Disposition as typed fields.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net.Mail;
using MIMER.RFC822;
using MIMER.RFC2183;

namespace MIMER
{
    public interface IMailReader
    {
        IMailMessage Read(ref Stream dataStream, IEndCriteriaStrategy endOfMessageCriteria);
    }

    public interface IMailMessage
    {
        string Subject { get; set; }
        MailAddress From { get; set; }
        IList<MailAddress> To { get; set; }
        string TextMessage { get; set; }
    }

    public class DataReadEventArgs : EventArgs
    {
        public int AmountRead;
    }
}

namespace Popper
{
    public class CommandIssuedEventArgs : EventArgs
    {
        public string Command;
    }
}

namespace MIMER.RFC822
{
    public class Field
    {
        public string Name { get; set; }
        public string Body { get; set; }
    }
}

namespace MIMER.RFC2183
{
    public class ContentDispositionField : Field
    {
        public string Disposition { get; set; }
        public NameValueCollection Parameters { get; } = new NameValueCollection();
    }
}

namespace MIMER.RFC2045
{
    public interface IAttachment
    {
        string Name { get; }
        byte[] Data { get; }
    }

    public class ContentTypeField : Field
    {
        public string Type { get; set; }
        public string SubType { get; set; }
        public NameValueCollection Parameters { get; } = new NameValueCollection();
    }

    public class Entity : IEntity
    {
        public IList<Field> Fields { get; set; } = new List<Field>();
        public byte[] Body { get; set; }
        public string Delimiter { get; set; }
        public IMultipartEntity Parent { get; set; }
    }

    public class MultipartMailEntity : Entity, IMultipartEntity
    {
        public IList<IEntity> BodyParts { get; set; } = new List<IEntity>();
    }

    public class MimeMailMessage : MultipartMailEntity, IMailMessage
    {
        public string Subject { get; set; }
        public MailAddress From { get; set; }
        public IList<MailAddress> To { get; set; } = new List<MailAddress>();
        public string TextMessage { get; set; }
    }

    public class MailReader : IMailReader
    {
        /// <summary>
        /// Reads the stream until the criteria says the message is complete (or the stream
        /// ends), then parses what was read. The criteria gets the chunk just read and the total
        /// size read so far.
        /// </summary>
        public IMailMessage Read(ref Stream dataStream, IEndCriteriaStrategy endOfMessageCriteria)
        {
            MemoryStream data = new MemoryStream();
            byte[] buffer = new byte[8192];
            int n;
            while ((n = dataStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                data.Write(buffer, 0, n);
                char[] chars = System.Text.Encoding.GetEncoding(28591).GetChars(buffer, 0, n);
                if (endOfMessageCriteria != null && endOfMessageCriteria.IsEndReached(chars, (int)data.Length))
                    break;
            }
            data.Position = 0;
            MimeKit.MimeMessage mime = MimeKit.MimeMessage.Load(data);

            MimeMailMessage message = new MimeMailMessage();
            message.Subject = mime.Subject;
            foreach (MimeKit.MailboxAddress a in mime.From.Mailboxes)
            {
                message.From = ToAddress(a);
                break;
            }
            foreach (MimeKit.MailboxAddress a in mime.To.Mailboxes)
                message.To.Add(ToAddress(a));
            message.TextMessage = mime.TextBody ?? string.Empty;
            AddFields(message, mime.Headers, mime.Body);
            if (mime.Body is MimeKit.Multipart)
                AddParts(message, (MimeKit.Multipart)mime.Body);
            else if (mime.Body != null)
                message.BodyParts.Add(ToEntity(mime.Body, message));
            return message;
        }

        private static MailAddress ToAddress(MimeKit.MailboxAddress a)
        {
            return string.IsNullOrEmpty(a.Name) ? new MailAddress(a.Address) : new MailAddress(a.Address, a.Name);
        }

        private static void AddParts(MultipartMailEntity owner, MimeKit.Multipart multipart)
        {
            owner.Delimiter = multipart.Boundary;
            foreach (MimeKit.MimeEntity part in multipart)
                owner.BodyParts.Add(ToEntity(part, owner));
        }

        private static IEntity ToEntity(MimeKit.MimeEntity part, IMultipartEntity parent)
        {
            Entity entity;
            if (part is MimeKit.Multipart)
            {
                MultipartMailEntity multi = new MultipartMailEntity();
                AddParts(multi, (MimeKit.Multipart)part);
                entity = multi;
            }
            else
            {
                entity = new Entity();
                MemoryStream body = new MemoryStream();
                if (part is MimeKit.MimePart)
                {
                    if (((MimeKit.MimePart)part).Content != null)
                        ((MimeKit.MimePart)part).Content.DecodeTo(body);
                }
                else if (part is MimeKit.MessagePart)
                {
                    ((MimeKit.MessagePart)part).Message.WriteTo(body);
                }
                entity.Body = body.ToArray();
            }
            entity.Parent = parent;
            AddFields(entity, part.Headers, part);
            return entity;
        }

        private static void AddFields(Entity entity, MimeKit.HeaderList headers, MimeKit.MimeEntity part)
        {
            foreach (MimeKit.Header header in headers)
            {
                Field field;
                if (header.Id == MimeKit.HeaderId.ContentType && part != null)
                {
                    ContentTypeField ct = new ContentTypeField();
                    ct.Type = part.ContentType.MediaType;
                    ct.SubType = part.ContentType.MediaSubtype;
                    foreach (MimeKit.Parameter p in part.ContentType.Parameters)
                        ct.Parameters[p.Name.ToLowerInvariant()] = p.Value;
                    field = ct;
                }
                else if (header.Id == MimeKit.HeaderId.ContentDisposition && part != null && part.ContentDisposition != null)
                {
                    ContentDispositionField cd = new ContentDispositionField();
                    cd.Disposition = part.ContentDisposition.Disposition;
                    foreach (MimeKit.Parameter p in part.ContentDisposition.Parameters)
                        cd.Parameters[p.Name.ToLowerInvariant()] = p.Value;
                    field = cd;
                }
                else
                {
                    field = new Field();
                }
                field.Name = header.Field;
                field.Body = header.Value;
                entity.Fields.Add(field);
            }
        }
    }
}
