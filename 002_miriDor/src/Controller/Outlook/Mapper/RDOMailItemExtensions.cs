/*
 * Converts Outlook mail items and attachments into the program's Email and EmailAttachment
 * entities, with one path for Outlook object-model items and one for Redemption RDO items. The two
 * AsMailEntity overloads copy the scalar fields, then call the matching GetAttachments overload
 * and either GetRecipients or a repository query for recipients. The RDO attachment path relies on
 * the GetRecordKey and GetAttachmentNumber helpers at the end. Each COM object that a method
 * fetches itself, such as collections, recipients and property accessors, is released through
 * ComUtil once its values are copied, so the returned entities hold only plain values.
 */
using Microsoft.Office.Interop.Outlook;
using Redemption;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using miriDor.Model.ApiEntities;
using miriDor.Settings;
using miriDor.Utilities;

namespace miriDor.Controller.Outlook.Mapper
{
    internal static class RDOMailItemExtensions
    {
        /// <summary>
        /// Tags the entity and every attachment with the same inspectorKey, so they can be matched
        /// back to the inspector they came from.
        /// </summary>
        public static Email AsMailEntity(this MailItem outlookMail, string inspectorKey)
        {

            var mailEntity = new Email();
            mailEntity.subject = outlookMail.Subject;
            // Any format other than HTML, plain or rich text, falls through to the plain Body
            // text, and isHtmlBody keeps its default.
            if (outlookMail.BodyFormat == OlBodyFormat.olFormatHTML)
            {
                mailEntity.isHtmlBody = true;
                mailEntity.body = outlookMail.HTMLBody;
            }
            else
            {
                mailEntity.body = outlookMail.Body;
            }

            mailEntity.receivedAt = outlookMail.ReceivedTime.ToUniversalTime();
            mailEntity.sentOn = outlookMail.SentOn.ToUniversalTime();
            if (outlookMail.ReminderSet)
                mailEntity.reminderDate = outlookMail.ReminderTime.ToUniversalTime();
            mailEntity.inspectorId = inspectorKey;
            mailEntity.isSent = outlookMail.Sent;
            mailEntity.categoriesList = outlookMail.Categories;
            mailEntity.conversationTopic = outlookMail.ConversationTopic;
            mailEntity.senderName = outlookMail.SenderName;
            mailEntity.attachments = GetAttachments(inspectorKey, outlookMail);
            mailEntity.recipients = GetRecipients(outlookMail);
            mailEntity.unread = outlookMail.UnRead;
            // The Email enum is offset by one from Outlook's importance: olImportanceNormal (1)
            // becomes MailImportance value 2. Enum.ToObject does not check that the result is a
            // defined member.
            mailEntity.importance = (Email.MailImportance)Enum.ToObject(typeof(Email.MailImportance), ((int)outlookMail.Importance + 1));
            mailEntity.sensitivity = (int)outlookMail.Sensitivity;
            mailEntity.entryId = outlookMail.EntryID;
            // The parent and store identifiers are read only when the item has a non-blank
            // EntryID; otherwise parentEntryId and storeId stay unset.
            if (!string.IsNullOrWhiteSpace(mailEntity.entryId))
            {
                var propertyAccessor = outlookMail.PropertyAccessor;
                mailEntity.parentEntryId = StringUtil.ByteArrayToString((byte[])propertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E090102"));
                mailEntity.storeId = StringUtil.ObjectArrayToString(propertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0FFB0102"));
                // The accessor is released here because it was fetched inside this method.
                ComUtil.FinalReleaseObject(propertyAccessor);
            }
            return mailEntity;

        }

        /// <summary>
        /// Takes a dynamic item, so any object exposing a Recipients collection works. The loop
        /// runs from 1 to Count inclusive because Outlook collections are 1-based, and an item with
        /// no recipients yields an empty array.
        /// </summary>
        public static string[] GetRecipients(dynamic outlookMail)
        {
            var recipients = new List<string>();
            var collRecipients = outlookMail.Recipients;
            for (var i = 1; collRecipients.Count >= i; i++)
            {
                var objRecipient = collRecipients[i];
                var objEntry = objRecipient.AddressEntry;
                recipients.Add(MapiUtil.GetEmailAddressFromAddressEntry(objEntry, objEntry.Type));
                // Each address entry and recipient is released inside the loop, after its address
                // has been read, rather than all at the end.
                ComUtil.FinalReleaseObjects(objEntry, objRecipient);
            }
            ComUtil.FinalReleaseObjects(collRecipients);
            return recipients.ToArray();
        }

        /// <summary>
        /// Differs from the Outlook overload: it takes no inspector key, fills senderEmail and
        /// flagStatus, gets recipients from the repository using the mail's session, and reads the
        /// parent and store ids through MAPITags with no EntryID check.
        /// </summary>
        public static Email AsMailEntity(this RDOMail outlookMail, IEmailAddressRepository repo)
        {
            var mailEntity = new Email();
            mailEntity.subject = outlookMail.Subject;
            if (outlookMail.BodyFormat == (int)rdoBodyFormat.olFormatHTML)
            {
                mailEntity.isHtmlBody = true;
                mailEntity.body = outlookMail.HTMLBody;
            }
            else
            {
                mailEntity.body = outlookMail.Body;
            }

            mailEntity.receivedAt = outlookMail.ReceivedTime.ToUniversalTime();
            mailEntity.sentOn = outlookMail.SentOn.ToUniversalTime();
            if (outlookMail.ReminderSet)
                mailEntity.reminderDate = outlookMail.ReminderTime.ToUniversalTime();
            mailEntity.isSent = outlookMail.Sent;
            mailEntity.categoriesList = outlookMail.Categories;
            mailEntity.conversationTopic = outlookMail.ConversationTopic;
            mailEntity.senderEmail = MapiUtil.GetEmailAddressFromMapiFields(outlookMail, outlookMail.SenderEmailType, true);
            mailEntity.senderName = outlookMail.SenderName;
            mailEntity.attachments = GetAttachments(outlookMail);
            mailEntity.recipients = repo.QueryEmailAddresses(outlookMail, outlookMail.Session, true);
            mailEntity.unread = outlookMail.UnRead;
            mailEntity.importance = (Email.MailImportance)Enum.ToObject(typeof(Email.MailImportance), ((int)outlookMail.Importance + 1));
            mailEntity.sensitivity = (int)outlookMail.Sensitivity;
            mailEntity.flagStatus = (int)outlookMail.FlagStatus;
            mailEntity.entryId = outlookMail.EntryID;
            mailEntity.parentEntryId = StringUtil.ObjectArrayToString(outlookMail[MAPITags.PR_PARENT_ENTRYID]);
            mailEntity.storeId = StringUtil.ObjectArrayToString(outlookMail[MAPITags.PR_STORE_ENTRYID]);
            return mailEntity;
        }

        /// <summary>
        /// Also reads the parent item's store id through the parent's property accessor, and
        /// derives mimeType from the file extension rather than from the attachment.
        /// </summary>
        public static EmailAttachment AsAttachmentEntity(this Microsoft.Office.Interop.Outlook.Attachment attachment)
        {
            var propertyAccessor = attachment.PropertyAccessor;
            var parent = attachment.Parent;
            var parentPropertyAccessor = parent.PropertyAccessor as Microsoft.Office.Interop.Outlook.PropertyAccessor;
            var attachmentEntity = new EmailAttachment();
            attachmentEntity.fileName = attachment.FileName;
            attachmentEntity.fileSize = attachment.Size;
            attachmentEntity.parentEntryId = parent.EntryID;
            attachmentEntity.parentStoreId = StringUtil.ByteArrayToString((byte[])parentPropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0FFB0102"));
            attachmentEntity.mimeType = MimeTypes.GetMimeType(Path.GetExtension(attachment.FileName));
            attachmentEntity.isEmbeddedItem = (attachment.Type == OlAttachmentType.olEmbeddeditem);
            attachmentEntity.attachmentNumber = propertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E210003");
            // The record key is read and upper-cased only when the parent has a non-blank EntryID;
            // otherwise recordKey stays unset.
            if (!string.IsNullOrWhiteSpace(attachmentEntity.parentEntryId))
                attachmentEntity.recordKey = StringUtil.ByteArrayToString((byte[])propertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0FF90102")).ToUpper();
            ComUtil.FinalReleaseObjects(propertyAccessor);
            return attachmentEntity;
        }

        /// <summary>
        /// Declared as an extension on the inspector key string; mail is dynamic, so any item with
        /// an Attachments collection is accepted. The array is sized to Count, so an item without
        /// attachments returns an empty array.
        /// </summary>
        public static EmailAttachment[] GetAttachments(this string inspKey, dynamic mail)
        {
            var outlookAttachments = mail.Attachments;
            var attachments = new EmailAttachment[outlookAttachments.Count];
            for (var i = 0; i < attachments.Length; i++)
            {
                // Index i + 1 maps the 0-based array slot to the 1-based Outlook collection, so
                // slot 0 reads attachment 1.
                var outlookAttachment = outlookAttachments[i + 1] as Microsoft.Office.Interop.Outlook.Attachment;
                var propertyAccessor = outlookAttachment.PropertyAccessor;
                attachments[i] = new EmailAttachment
                {
                    fileName = outlookAttachment.FileName,
                    fileSize = outlookAttachment.Size,
                    inspectorId = inspKey,
                    isEmbeddedItem = (outlookAttachment.Type == OlAttachmentType.olEmbeddeditem),
                    attachmentNumber = propertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E210003")
                };
                // The accessor and the attachment are both released after each entry is built, so
                // no COM reference outlives its loop pass.
                ComUtil.FinalReleaseObjects(propertyAccessor, outlookAttachment);
            }
            ComUtil.FinalReleaseObject(outlookAttachments);
            return attachments;
        }

        /// <summary>
        /// Fills more fields than the Outlook overload, including parent ids, the hidden flag, the
        /// MIME tag and the record key. The record key and attachment number come from the
        /// RDOAttachment helpers below.
        /// </summary>
        public static EmailAttachment[] GetAttachments(this IRDOMail mail)
        {
            var outlookAttachments = mail.Attachments;
            var attachments = new EmailAttachment[outlookAttachments.Count];
            for (var i = 0; i < attachments.Length; i++)
            {
                var outlookAttachment = outlookAttachments[i + 1];
                attachments[i] = new EmailAttachment
                {
                    parentEntryId = mail.EntryID,
                    parentStoreId = StringUtil.ObjectArrayToString(mail[MAPITags.PR_STORE_ENTRYID]),
                    fileName = outlookAttachment.FileName,
                    fileSize = outlookAttachment.FileSize,
                    isHidden = outlookAttachment.Hidden,
                    isEmbeddedItem = (outlookAttachment.Type == rdoAttachmentType.olEmbeddedItem),
                    mimeType = outlookAttachment.MimeTag,
                    recordKey = outlookAttachment.GetRecordKey(),
                    attachmentNumber = outlookAttachment.GetAttachmentNumber()
                };
                ComUtil.FinalReleaseObject(outlookAttachment);
            }
            ComUtil.FinalReleaseObject(outlookAttachments);
            return attachments;
        }

        /// <summary>
        /// Reads PR_ATTACH_NUM through the RDO property indexer and converts the dynamic result to
        /// long on return.
        /// </summary>
        public static long GetAttachmentNumber(this RDOAttachment attachment)
        {
            return attachment[MAPITags.PR_ATTACH_NUM];
        }

        public static string GetRecordKey(this RDOAttachment attachment)
        {
            // Upper-cased so that RDO record keys compare equal to those built in
            // AsAttachmentEntity.
            return StringUtil.ObjectArrayToString(attachment[MAPITags.PR_RECORD_KEY]).ToUpper();
        }

        /// <summary>
        /// Fetches and releases its own property accessor on each call, so it is safe to call
        /// repeatedly on the same attachment.
        /// </summary>
        public static long GetAttachmentNumber(this Microsoft.Office.Interop.Outlook.Attachment attachment)
        {
            var propertyAccessor = attachment.PropertyAccessor;
            var result = propertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E210003");
            ComUtil.FinalReleaseObject(propertyAccessor);
            return result;
        }

        public static string GetRecordKey(this Microsoft.Office.Interop.Outlook.Attachment attachment)
        {
            var propertyAccessor = attachment.PropertyAccessor;
            // Unlike the RDO variant and AsAttachmentEntity, this result is not upper-cased.
            var result = StringUtil.ByteArrayToString((byte[])propertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0FF90102"));
            ComUtil.FinalReleaseObject(propertyAccessor);
            return result;
        }
    }
}
