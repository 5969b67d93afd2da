/*
 * Request and query types passed to the email service. EmailBaseInput supplies the required
 * mailbox identifier that most inputs inherit. EmailMessagesInput bundles a folder, a selection of
 * which message fields to return, an optional search and paging by size plus skip count. The
 * search is a tree of per-field builders, each pairing a value with an operator from the enums at
 * the end. The only behaviour is the constructor defaults.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ALVOVIA.EmailCore.Domain
{  
    public class EmailObject
    {
        public string Id { get; set; }
    }

    public class EmailInfo
    {
        public string FromType { get; set; }

        /// <summary>
        /// This could be the email address or userid for microsoft
        /// </summary>
        public string EmailIDorUserID { get; set; }
        public bool SaveToSentItem { get; set; }
    }
    /// <summary>
    /// Subclasses inherit the required EmailID, so DataAnnotations validation checks the mailbox
    /// identifier on each of them without redeclaring it.
    /// </summary>
    public class EmailBaseInput
    {       
        [Required]
        /// <summary>
        /// This could be the email address or userid for microsoft
        /// </summary>
        public string EmailID { get; set; }

    }
    public class SubsriptionInput : EmailBaseInput
    {
        /// <summary>
        /// New instances start with a 60-minute lifetime; a value the caller assigns afterwards
        /// replaces it.
        /// </summary>
        public SubsriptionInput()
        {
            ExpiryInMinutes = 60;
        }

        [Required]
        public string NotificationUrl { get; set; }
        public string MailFolderId { get; set; }

        /// <summary>
        /// Left unset, this reads as Created, because Created is the enum's zero value.
        /// </summary>
        public SubscriptionTypes SubscriptionType { get; set; }
        public int ExpiryInMinutes { get; set; }
        public string UniqueID { get; set; }

    }

    public enum SubscriptionTypes
    {
        Created=0,
        Updated=1,
        Deleted=2
    }

    public class EmailExtendedProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Declares its own EmailID rather than deriving from EmailBaseInput, and validation needs both
    /// it and the message Id.
    /// </summary>
    public class EmailMessageInput
    {
        [Required]
        /// <summary>
        /// This could be the email address or userid for microsoft
        /// </summary>
        public string EmailID { get; set; }
        /// <summary>
        /// the id of the message
        /// </summary>
        [Required]
        public string Id { get; set; }

    }

    public class EmailContactInput : EmailBaseInput
    {
        public string Text { get; set; }
    }

    public class EmailContactInfo
    {
        /// <summary>
        /// This could be the email address or userid for microsoft
        /// </summary>
        public string EmailID { get; set; }
        public string DisplayName { get; set; }

    }

    public class EmailMessageProperies
    {
        /// <summary>
        /// A new selection asks for a compact list view: Id, Categories, From, ToRecipients,
        /// Importance, Subject, BodyPreview, ReceivedDateTime, HasAttachments and
        /// ExtendedProperties. Body, Attachments, Cc and Bcc, Sender, IsRead, IsDraft, the other
        /// dates and the conversation fields stay false until the caller turns them on.
        /// </summary>
        public EmailMessageProperies()
        {
            Id = true;
            Categories=true;
           
            From=true;
            ToRecipients=true;
            Importance=true;
            Subject=true;
            BodyPreview=true;
            ReceivedDateTime=true;
            HasAttachments=true;
            ExtendedProperties = true;
        }

        public bool Id { get; set; }
        public bool Categories { get; set; }
        public bool CreatedDateTime { get; set; }
        public bool ReceivedDateTime { get; set; }
        public bool SentDateTime { get; set; }
        public bool IsRead { get; set; }
        public bool IsDraft { get; set; }
        public bool Subject { get; set; }
        public bool Body { get; set; }
        public bool BodyPreview { get; set; }
        public bool HasAttachments { get; set; }
        public bool Sender { get; set; }
        public bool From { get; set; }
        public bool ToRecipients { get; set; }
        public bool CcRecipients { get; set; }
        public bool BccRecipients { get; set; }
        public bool Importance { get; set; }
        public bool Attachments { get; set; }
        public bool ConversationId { get; set; }
        public bool ConversationIndex { get; set; }
        public bool ExtendedProperties { get; set; }
    }

    public class EmailMessagesInput
    {
        /// <summary>
        /// DisplayProperties starts with the default selection, so it is non-null unless the caller
        /// replaces it with null. Search is not initialised and stays null when no filter is given.
        /// </summary>
        public EmailMessagesInput()
        {
            DisplayProperties = new EmailMessageProperies();
        }

        [Required]
        /// <summary>
        /// This could be the email address or userid for microsoft
        /// </summary>
        public string EmailID { get; set; }
        /// <summary>
        /// If empty would get all folders
        /// </summary>
        public string FolderId { get; set; }

        public EmailMessageProperies DisplayProperties { get; set; }
        public EmailQueryBulider Search { get; set; }
       
        /// <summary>
        /// Defaults to 0 when the caller does not set it.
        /// </summary>
        public int PageSize { get; set; }

        /// <summary>
        /// this is passed because Graph does not support page number
        /// </summary>
        public int SkipCount { get; set; }
    }

    /// <summary>
    /// Holds at most one condition per message field, each of the builder kind that fits the field.
    /// Properties that are not set stay null.
    /// </summary>
    public class EmailQueryBulider
    {
        public EmailQueryBulider()
        {
        }
        public EmailBoolQueryBulider IsRead { get; set; }
        public EmailBoolQueryBulider HasAttachments { get; set; }
        public EmailTextQueryBulider DisplayName { get; set; }
        public EmailExtendedQueryBulider ExtendedProperty { get; set; }

        public EmailTextQueryBulider From { get; set; }
        public EmailTextQueryBulider To { get; set; }
        public EmailTextQueryBulider Subject { get; set; }
        public EmailTextQueryBulider Body { get; set; }
        public EmailDateRangeQueryBulider ReceivedDateTime { get; set; }
        public EmailDateRangeQueryBulider SentDate { get; set; }
    }
    public class EmailBoolQueryBulider
    {
        public bool SearchValue { get; set; }
    }
    /// <summary>
    /// Type defaults to Equals, the enum's zero value, so a builder with only SearchValue set asks
    /// for an exact match.
    /// </summary>
    public class EmailTextQueryBulider
    {
        public string SearchValue { get; set; }
        public EmailTextQueryTypes Type { get; set; }
    }

    /// <summary>
    /// Works like the text builder, but its operator set has no EndsWith.
    /// </summary>
    public class EmailExtendedQueryBulider
    {
        public string SearchValue { get; set; }
        public EmailExtendedQueryTypes Type { get; set; }
    }
    /// <summary>
    /// Each end carries its own operator. A half-open range is From with GreaterThanOrEqualTo plus
    /// To with LessThan, and either end can be left null.
    /// </summary>
    public class EmailDateRangeQueryBulider
    {       
        public EmailDateQueryBulider From { get; set; }
        public EmailDateQueryBulider To { get; set; }
    
    }
    public class EmailDateQueryBulider
    {        
        public DateTime Date { get; set; }
        public EmailDateQueryTypes Type { get; set; }
        public bool IncludeTime { get; set; }
    }
    
    /// <summary>
    /// This is used in the email message query
    /// </summary>
    public enum EmailTextQueryTypes
    {
        Equals,NotEquals,StartsWith,EndsWith,Contains
    }

    /// <summary>
    /// This is used in the extended property email message query
    /// </summary>
    public enum EmailExtendedQueryTypes
    {
        Equals, NotEquals, StartsWith, Contains
    }

    public enum EmailDateQueryTypes
    {
        /// <summary>
        /// Equals is the zero value, so a date condition with no Type given compares for equality.
        /// </summary>
        Equals, NotEquals, LessThan, GreaterThan, LessThanOrEqualTo, GreaterThanOrEqualTo
    }

    /// <summary>
    /// With explicit numbers and None as zero, an unset value reads as None.
    /// </summary>
    public enum SearchFolderQueryTypes
    {
        None = 0,
        ThisFolder=1,
        ThisFolderAndSubFolder=2,
        EntireMailBox=3        
    }


}
