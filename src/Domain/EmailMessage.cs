using System.Collections.Generic;

namespace ALVOVIA.EmailCore.Domain
{
    public class EmailMessageBase
    {
        //message source
        public bool RequiresMsgId { get; set; } = false;//gmail requires to know the id of previous message, all others just need the original message id
        public string RelativeId { get; set; }//this is the id of the original email that we are sending. All micisoft providers will link the message thread using this           
        public string Id { get; set; }//this the id of the email that we're sending ie to be used for ReplyTo or Forward
        //from
        public string FromType { get; set; }//could use the enum EmailProviders
        public string FromEmailID { get; set; }
        //to
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// True by default, so plain text bodies must set this to false.
        /// </summary>
        public bool IsHtml { get; set; } = true;//default to true        
        public List<string> ToEmailIDs { get; set; }
        public List<string> BccEmailIDs { get; set; }
        public List<string> CcEmailIDs { get; set; }
        public List<string> ReplyTo { get; set; }
       
        public List<string> Categories { get; set; }
        public List<EmailAttachment> Attachments { get; set; }
        /// <summary>
        /// Nullable so that an unset importance can be told apart from Low, the enum's zero value.
        /// </summary>
        public Importances? Importance { get; set; }
        public bool IsDraft { get; set; }
        /// <summary>
        /// Defaults to New, the zero value, so replies and forwards must set this along with
        /// RelativeId.
        /// </summary>
        public MessageTypes MessageType { get; set; }
        /// <summary>
        /// One string field; several custom properties go in as a single JSON text.
        /// </summary>
        public string ExtendedProperty { get; set; }//yep this allowa for custom properties - use json to create multiple properties       
    }

    public class EmailMessagePage
    {
        public List<EmailMessageOutput> Messages { get; set; }
        /// <summary>
        /// True when more messages follow; request the next page by raising SkipCount by the page
        /// size.
        /// </summary>
        public bool MorePages { get; set; }
    }

    public class EmailMessageOutput
    {
        public string Id { get; set; }
        public List<string> Categories { get; set; }
        public string CreatedDateTime { get; set; }
        public string ReceivedDateTime { get; set; }
        public string SentDateTime { get; set; }

        public bool HasAttachments { get; set; }
        public string Subject { get; set; }

        public bool IsRead { get; set; }
        public bool IsDraft { get; set; }
        public string Body { get; set; }
        public bool IsHtml { get; set; }
        public string ConversationId { get; set; }//use this to get threaded messages
        public byte[] ConversationIndex { get; set; }//not sure what this is for but here foir completeness
        //messages
        public EmailAddressInfo Sender { get; set; }
        public EmailAddressInfo From { get; set; }
        public List<EmailAddressInfo> ToRecipients { get; set; }
        public List<EmailAddressInfo> CcRecipients { get; set; }
        public List<EmailAddressInfo> BccRecipients { get; set; }
        public List<EmailAddressInfo> ReplyTo { get; set; }
        public string BodyPreview { get; set; }
        public Importances? Importance { get; set; }
        public List<EmailAttachmentOutput> Attachments { get; set; }
        public string ExtendedProperty { get; set; }
    }

    public class EmailAttachmentOutput
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ContentType { get; set; }
        /// <summary>
        /// Size is an int, so an attachment is limited to the int range of bytes.
        /// </summary>
        public int Size { get; set; }
        public bool IsInline { get; set; }
        public byte[] ContentBytes { get; set; }
        public string ContentId { get; set; }
    }

    public class EmailAddressInfo
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }
    public class EmailAttachment
    {


        public string FileName { get; set; }
        public string DisplayName { get; set; }
        public byte[] Data { get; set; }
        public bool IsInline { get; set; }
    }

    public class EmailCategoryInput
    {
        /// <summary>
        /// This could be the email address or userid for microsoft
        /// </summary>
        public string EmailID { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Nullable so that no colour given differs from None, which is stored as -1.
        /// </summary>
        public EmailCategoryColor? Color { get; set; }       
    }
    public class EmailCategory
    {
        public string ID { get; set; }
        public string DisplayName { get; set; }
        public EmailCategoryColor? Color { get; set; }
    }

    public enum Importances
    {
        Low,Normal,High
    }

    public enum MessageTypes
    {
        New = 0,
        ReplyTo = 1,
        ReplyToAll = 2,
        Forward = 3,
        Send = 4,
        Received = 5
    }

    public enum EmailCategoryColor
    {
        /// <summary>
        /// None is -1 so that Preset0 takes zero and the presets run 0 to 24 in order.
        /// </summary>
        None=-1,
        Preset0,
        Preset1,
        Preset2,
        Preset3,
        Preset4,
        Preset5,
        Preset6,
        Preset7,
        Preset8,
        Preset9,
        Preset10,
        Preset11,
        Preset12,
        Preset13,
        Preset14,
        Preset15,
        Preset16,
        Preset17,
        Preset18,
        Preset19,
        Preset20,
        Preset21,
        Preset22,
        Preset23,
        Preset24
    }


}
