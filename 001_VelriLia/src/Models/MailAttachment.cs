// The attachment of a received message is MailAttachmentInfo; older code names it MailAttachment.
global using MailAttachment = VelriLia.Models.MailAttachmentInfo;
