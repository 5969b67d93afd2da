/*
 * Translates the service's input types into Microsoft Graph requests for one app registration and
 * maps Graph's replies back into EmailOutput results. Every public operation has an async method
 * wrapped in Run or Execute, which turn any exception into a failed result carrying the message.
 * Each also has a sync twin that blocks on .Result; because the wrapper catches, the twin does not
 * throw when a call fails. Message searches pass through Filter, Condition and DateCondition to
 * build the OData $filter. ToMessage and the ToOutput overloads convert messages and attachments
 * in each direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ALVOVIA.EmailCore.Domain;
using ALVOVIA.EmailCore.Interfaces;
using Azure.Identity;
using Microsoft.Graph;
using Microsoft.Graph.Models;

namespace ALVOVIA.EmailCore.Services;

// IEmailService for one account through Microsoft Graph.
public class GraphEmailService : IEmailService
{
    // Carries EmailMessageBase.ExtendedProperty.
    public const string ExtendedPropertyId = "String {8c1d4f7a-2b6e-4d93-a5f0-3e7b9c2d1a64} Name ALVOVIAExtendedProperty";
    /// <summary>
    /// Asks Graph to expand attachments and only the one extended property whose id equals
    /// ExtendedPropertyId. GetMessagesAsync pairs these two entries by position with the names
    /// Attachments and ExtendedProperties, so their order matters.
    /// </summary>
    static readonly string[] MessageExpand = { "attachments", $"singleValueExtendedProperties($filter=id eq '{ExtendedPropertyId}')" };
    readonly EmailSetting setting;
    readonly GraphServiceClient client;

    public GraphEmailService(EmailSetting setting, string graphUrl)
    {
        this.setting = setting;
        // Authenticates with the setting's client credentials. graphUrl sets the base URL that
        // every request goes to.
        client = new GraphServiceClient(new ClientSecretCredential(setting.TenantID, setting.AppID, setting.AppSecret), null, graphUrl);
    }

    // A failure gives IsSuccess false and its message (an ODataError's is Graph's).
    static async Task<EmailOutput<T>> Run<T>(Func<Task<T>> work)
    {
        try
        {
            return new EmailOutput<T> { Result = await work(), IsSuccess = true };
        }
        catch (Exception e)
        {
            return new EmailOutput<T> { ErrorMsg = e.Message };
        }
    }

    static async Task<EmailOutputBase> Execute(Func<Task> work)
    {
        // Adapts a call with no result to Run by returning a dummy 0. Only the success flag and
        // the message are then copied out.
        var output = await Run(async () => { await work(); return 0; });
        return new EmailOutputBase { IsSuccess = output.IsSuccess, ErrorMsg = output.ErrorMsg };
    }

    /// <summary>
    /// Blocks the calling thread until the async version completes; every sync method below works
    /// the same way.
    /// </summary>
    public EmailOutputBase MessageSubsription(SubsriptionInput input) => MessageSubsriptionAsync(input).Result;

    /// <summary>
    /// ChangeType is the enum name in lower case, so Created becomes "created". An empty
    /// MailFolderId watches all messages of user U (users/U/messages); folder F gives
    /// users/U/mailFolders('F')/messages. UniqueID is sent as clientState, and the expiry counts
    /// from the current UTC time.
    /// </summary>
    public Task<EmailOutputBase> MessageSubsriptionAsync(SubsriptionInput input) => Execute(() => client.Subscriptions.PostAsync(new()
    {
        ChangeType = input.SubscriptionType.ToString().ToLower(), NotificationUrl = input.NotificationUrl, ClientState = input.UniqueID,
        Resource = $"users/{input.EmailID}/" + (string.IsNullOrEmpty(input.MailFolderId) ? "messages" : $"mailFolders('{input.MailFolderId}')/messages"),
        ExpirationDateTime = DateTimeOffset.UtcNow.AddMinutes(input.ExpiryInMinutes)
    }));

    public EmailOutput<List<EmailContactInfo>> GetContacts(EmailContactInput input) => GetContactsAsync(input).Result;

    /// <summary>
    /// Without Text, the first page of contacts is returned unfiltered. With Text, display names
    /// must start with it, quoted so that it's becomes 'it''s'. EmailID is the contact's first
    /// address, or null when the contact has none.
    /// </summary>
    public Task<EmailOutput<List<EmailContactInfo>>> GetContactsAsync(EmailContactInput input) => Run(async () =>
        (await client.Users[input.EmailID].Contacts.GetAsync(r => r.QueryParameters.Filter = string.IsNullOrEmpty(input.Text) ? null : $"startswith(displayName,{Quote(input.Text)})"))
        .Value.Select(c => new EmailContactInfo { EmailID = c.EmailAddresses?.FirstOrDefault()?.Address, DisplayName = c.DisplayName }).ToList());

    public EmailOutput<List<EmailContactInfo>> GetUsers() => GetUsersAsync().Result;

    /// <summary>
    /// Reads only the first page of at most 100 users. A user without Mail is listed by
    /// UserPrincipalName.
    /// </summary>
    public Task<EmailOutput<List<EmailContactInfo>>> GetUsersAsync() => Run(async () => (await client.Users.GetAsync(r => r.QueryParameters.Top = 100))
        .Value.Select(u => new EmailContactInfo { EmailID = u.Mail ?? u.UserPrincipalName, DisplayName = u.DisplayName }).ToList());

    public EmailOutput<string> SendMail(EmailMessageBase input) => SendMailAsync(input).Result;

    public Task<EmailOutput<string>> SendMailAsync(EmailMessageBase input) => Run(async () =>
    {
        var from = Sender(input);
        var message = ToMessage(input);
        var messages = client.Users[from].Messages;
        // Only builds a request path for the message being answered. Nothing is sent unless a
        // reply or forward branch posts through it.
        var original = messages[input.RelativeId];
        // Finds the setting's entry for this sender, case-insensitively; an entry with a blank
        // address stands for the default mailbox. The entry's SaveToSentItem wins, and the
        // account-wide value applies when there is no entry or its value is null.
        var entry = setting.Emails?.FirstOrDefault(e => string.Equals(string.IsNullOrEmpty(e.EmailIDorUserID) ? setting.DefaultEmailIDorUserID : e.EmailIDorUserID, from, StringComparison.OrdinalIgnoreCase));
        // A non-empty Id sends that stored draft as it is and ignores MessageType and the content
        // fields. Otherwise ReplyTo, ReplyToAll and Forward answer the message at RelativeId with
        // the new content, and any other type sends a new message.
        await (string.IsNullOrEmpty(input.Id) ? input.MessageType switch
        {
            MessageTypes.ReplyTo => original.Reply.PostAsync(new() { Message = message }),
            MessageTypes.ReplyToAll => original.ReplyAll.PostAsync(new() { Message = message }),
            MessageTypes.Forward => original.Forward.PostAsync(new() { Message = message }),
            _ => client.Users[from].SendMail.PostAsync(new() { Message = message, SaveToSentItems = entry?.SaveToSentItem ?? setting.SaveToSentItem })
        } : messages[input.Id].Send.PostAsync());
        // Returns the Id from the input unchanged; none of the send calls above yields a message
        // whose id could be taken.
        return input.Id;
    });

    public EmailOutput<string> CreateDraft(EmailMessageBase input) => CreateDraftAsync(input).Result;

    /// <summary>
    /// Uses the same MessageType choice as sending, but each branch stores a draft and returns it:
    /// create-reply, create-reply-all, create-forward, or a plain POST to the messages collection.
    /// The result is the Id of that draft.
    /// </summary>
    public Task<EmailOutput<string>> CreateDraftAsync(EmailMessageBase input) => Run(async () =>
    {
        var message = ToMessage(input);
        var messages = client.Users[Sender(input)].Messages;
        var original = messages[input.RelativeId];
        return (await (input.MessageType switch
        {
            MessageTypes.ReplyTo => original.CreateReply.PostAsync(new() { Message = message }),
            MessageTypes.ReplyToAll => original.CreateReplyAll.PostAsync(new() { Message = message }),
            MessageTypes.Forward => original.CreateForward.PostAsync(new() { Message = message }),
            _ => messages.PostAsync(message)
        })).Id;
    });

    /// <summary>
    /// Expands attachments and the extended property so ToOutput can fill both. No $select is sent.
    /// </summary>
    public Task<EmailOutput<EmailMessageOutput>> GetMessageAsync(EmailMessageInput input) => Run(async () =>
        ToOutput(await client.Users[input.EmailID].Messages[input.Id].GetAsync(r => r.QueryParameters.Expand = MessageExpand)));

    public EmailOutput<EmailMessageOutput> GetMessage(EmailMessageInput input) => GetMessageAsync(input).Result;

    public EmailOutput<EmailMessagePage> GetMessages(EmailMessagesInput input) => GetMessagesAsync(input).Result;

    public Task<EmailOutput<EmailMessagePage>> GetMessagesAsync(EmailMessagesInput input) => Run(async () =>
    {
        // With no DisplayProperties, the defaults of a new EmailMessageProperies decide which
        // fields are read.
        var shown = input.DisplayProperties ?? new EmailMessageProperies();
        // Reads every public property of EmailMessageProperies as a bool and keeps the names of
        // the true ones. A property that is not a bool makes the cast throw, which Run reports as
        // a failure.
        var names = typeof(EmailMessageProperies).GetProperties().Where(p => (bool)p.GetValue(shown)).Select(p => p.Name).ToList();
        // Attachments and ExtendedProperties are expanded, not selected.
        var expand = MessageExpand.Where((e, i) => names.Remove(i == 0 ? "Attachments" : "ExtendedProperties")).ToArray();
        // The two builders' query parameter classes differ but have the same members.
        void Query(dynamic q)
        {
            // Turns property names into Graph field names by lower-casing the first letter, so
            // ReceivedDateTime becomes receivedDateTime.
            q.Select = names.Select(n => char.ToLower(n[0]) + n.Substring(1)).ToArray();
            q.Expand = expand.Length == 0 ? null : expand;
            // A PageSize or SkipCount of zero or less sends no $top or $skip, which leaves Graph's
            // own page size and starting point.
            q.Top = input.PageSize > 0 ? input.PageSize : (int?)null;
            q.Skip = input.SkipCount > 0 ? input.SkipCount : (int?)null;
            // Filter returns null when no search condition is set, and then no $filter is sent.
            q.Filter = Filter(input.Search);
        }
        var mailbox = client.Users[input.EmailID];
        // Without FolderId the query spans all messages in the mailbox; otherwise it covers only
        // that folder.
        var page = string.IsNullOrEmpty(input.FolderId)
            ? await mailbox.Messages.GetAsync(r => Query(r.QueryParameters))
            : await mailbox.MailFolders[input.FolderId].Messages.GetAsync(r => Query(r.QueryParameters));
        // Only this one page is returned. MorePages tells whether Graph offered a next page.
        return new EmailMessagePage { Messages = page.Value.Select(ToOutput).ToList(), MorePages = page.OdataNextLink != null };
    });

    public EmailOutput<EmailAttachmentOutput> GetAttachment(EmailAttachmentInput input) => GetAttachmentAsync(input).Result;

    public Task<EmailOutput<EmailAttachmentOutput>> GetAttachmentAsync(EmailAttachmentInput input) => Run(async () =>
        ToOutput(await client.Users[input.EmailID].Messages[input.MessageId].Attachments[input.Id].GetAsync()));

    public EmailOutputBase CreateFolder(EmailFolderInput folder) => CreateFolderAsync(folder).Result;

    /// <summary>
    /// Without ParentFolderID the folder is created at the mailbox's top level; otherwise it
    /// becomes a child of that parent.
    /// </summary>
    public Task<EmailOutputBase> CreateFolderAsync(EmailFolderInput folder) => Execute(() =>
    {
        var body = new MailFolder { DisplayName = folder.DisplayName, IsHidden = folder.IsHidden };
        var folders = client.Users[folder.EmailID].MailFolders;
        return string.IsNullOrEmpty(folder.ParentFolderID) ? folders.PostAsync(body) : folders[folder.ParentFolderID].ChildFolders.PostAsync(body);
    });

    public EmailOutput<List<EmailFolder>> GetFolders(EmailBaseInput folder) => GetFoldersAsync(folder).Result;

    /// <summary>
    /// Starts the tree walk at the mailbox root, which a null parent id marks.
    /// </summary>
    public Task<EmailOutput<List<EmailFolder>>> GetFoldersAsync(EmailBaseInput folder) => Run(() => GetFolderTree(folder.EmailID, null));

    // Graph's default page of 10 folders is too few.
    async Task<List<EmailFolder>> GetFolderTree(string emailId, string parentId)
    {
        var folders = client.Users[emailId].MailFolders;
        // Reads only the first page of at most 250 folders per level.
        var page = parentId == null ? await folders.GetAsync(r => r.QueryParameters.Top = 250) : await folders[parentId].ChildFolders.GetAsync(r => r.QueryParameters.Top = 250);
        // Fetches sibling subtrees concurrently, and Task.WhenAll keeps them in Graph's order. The
        // walk recurses only when ChildFolderCount is above zero, so a null count gives an empty
        // list with no request. Missing item counts become 0.
        return (await Task.WhenAll(page.Value.Select(async f => new EmailFolder
        {
            ID = f.Id, DisplayName = f.DisplayName, UnreadItemCount = f.UnreadItemCount ?? 0, TotalItemCount = f.TotalItemCount ?? 0,
            ChildFolders = f.ChildFolderCount > 0 ? await GetFolderTree(emailId, f.Id) : new()
        }))).ToList();
    }

    public Task<EmailOutputBase> DeleteFolderAsync(DeleteEmailFolderInput input) => Execute(() =>
        client.Users[input.EmailID].MailFolders[input.FolderID].DeleteAsync());

    public EmailOutputBase DeleteFolder(DeleteEmailFolderInput input) => DeleteFolderAsync(input).Result;

    public EmailOutputBase EditFolderName(UpdateEmailFolderInput input) => EditFolderNameAsync(input).Result;

    /// <summary>
    /// Patches only the display name; the folder's other properties stay as they are.
    /// </summary>
    public Task<EmailOutputBase> EditFolderNameAsync(UpdateEmailFolderInput input) => Execute(() =>
        client.Users[input.EmailID].MailFolders[input.FolderID].PatchAsync(new() { DisplayName = input.DisplayName }));

    /// <summary>
    /// Maps colors by enum member name. A Graph color name that EmailCategoryColor lacks makes
    /// Enum.Parse throw, which Run reports as a failure. A category without a color gets null.
    /// </summary>
    public Task<EmailOutput<List<EmailCategory>>> GetCategoriesAsync(EmailBaseInput input) => Run(async () => (await client.Users[input.EmailID].Outlook.MasterCategories.GetAsync())
        .Value.Select(c => new EmailCategory { ID = c.Id, DisplayName = c.DisplayName, Color = c.Color == null ? null : Enum.Parse<EmailCategoryColor>(c.Color.ToString()) }).ToList());

    public EmailOutput<List<EmailCategory>> GetCategories(EmailBaseInput input) => GetCategoriesAsync(input).Result;

    /// <summary>
    /// Maps the color back to Graph, also by name. A null Color leaves the category's color unset.
    /// </summary>
    public Task<EmailOutputBase> CreateCategoryAsync(EmailCategoryInput input) => Execute(() => client.Users[input.EmailID].Outlook.MasterCategories.PostAsync(
        new() { DisplayName = input.DisplayName, Color = input.Color == null ? null : Enum.Parse<CategoryColor>(input.Color.ToString()) }));

    public EmailOutputBase CreateCategory(EmailCategoryInput input) => CreateCategoryAsync(input).Result;

    /// <summary>
    /// An empty FromEmailID means the setting's default mailbox.
    /// </summary>
    string Sender(EmailMessageBase m) => string.IsNullOrEmpty(m.FromEmailID) ? setting.DefaultEmailIDorUserID : m.FromEmailID;

    /// <summary>
    /// Wraps text as an OData string literal and doubles any single quote inside it, so it's
    /// becomes 'it''s'. Null becomes ''.
    /// </summary>
    static string Quote(string value) => "'" + value?.Replace("'", "''") + "'";

    /// <summary>
    /// A null address list stays null instead of becoming an empty list.
    /// </summary>
    static List<Recipient> Recipients(List<string> addresses) => addresses?.Select(a => new Recipient { EmailAddress = new() { Address = a } }).ToList();

    /// <summary>
    /// Sends every attachment as a file attachment named by DisplayName, or by FileName when
    /// DisplayName is null. Importance is cast by number, so the two enums must number their
    /// members alike. A set ExtendedProperty is stored under ExtendedPropertyId, where reads and
    /// filters look for it.
    /// </summary>
    static Message ToMessage(EmailMessageBase m) => new()
    {
        Subject = m.Subject, Categories = m.Categories,
        Body = m.Body == null ? null : new() { Content = m.Body, ContentType = m.IsHtml ? BodyType.Html : BodyType.Text },
        ToRecipients = Recipients(m.ToEmailIDs), CcRecipients = Recipients(m.CcEmailIDs), BccRecipients = Recipients(m.BccEmailIDs), ReplyTo = Recipients(m.ReplyTo),
        Importance = (Importance?)m.Importance,
        Attachments = m.Attachments?.Select(a => (Attachment)new FileAttachment { Name = a.DisplayName ?? a.FileName, ContentBytes = a.Data, IsInline = a.IsInline }).ToList(),
        SingleValueExtendedProperties = m.ExtendedProperty == null ? null : new() { new() { Id = ExtendedPropertyId, Value = m.ExtendedProperty } }
    };

    /// <summary>
    /// A null recipient gives null, and a null address gives null fields, not an exception.
    /// </summary>
    static EmailAddressInfo ToAddress(Recipient r) => r == null ? null : new() { Name = r.EmailAddress?.Name, Address = r.EmailAddress?.Address };

    static List<EmailAddressInfo> ToAddresses(List<Recipient> list) => list?.Select(ToAddress).ToList();

    /// <summary>
    /// Writes dates as ISO 8601 round-trip text ("o") and turns missing flags into false. Only the
    /// first extended property is taken, which is the one MessageExpand asks for.
    /// </summary>
    static EmailMessageOutput ToOutput(Message m) => new()
    {
        Id = m.Id, Categories = m.Categories, Subject = m.Subject, BodyPreview = m.BodyPreview, Body = m.Body?.Content, IsHtml = m.Body?.ContentType == BodyType.Html,
        CreatedDateTime = m.CreatedDateTime?.ToString("o"), ReceivedDateTime = m.ReceivedDateTime?.ToString("o"), SentDateTime = m.SentDateTime?.ToString("o"),
        HasAttachments = m.HasAttachments == true, IsRead = m.IsRead == true, IsDraft = m.IsDraft == true,
        ConversationId = m.ConversationId, ConversationIndex = m.ConversationIndex, Sender = ToAddress(m.Sender), From = ToAddress(m.From),
        ToRecipients = ToAddresses(m.ToRecipients), CcRecipients = ToAddresses(m.CcRecipients), BccRecipients = ToAddresses(m.BccRecipients), ReplyTo = ToAddresses(m.ReplyTo),
        Importance = (Importances?)m.Importance,
        Attachments = m.Attachments?.Select(ToOutput).ToList(), ExtendedProperty = m.SingleValueExtendedProperties?.FirstOrDefault()?.Value
    };

    /// <summary>
    /// Only file attachments get bytes and a content id; other kinds leave both null. A missing
    /// size counts as 0.
    /// </summary>
    static EmailAttachmentOutput ToOutput(Attachment a) => new()
    {
        Id = a.Id, Name = a.Name, ContentType = a.ContentType, Size = a.Size ?? 0, IsInline = a.IsInline == true,
        ContentBytes = (a as FileAttachment)?.ContentBytes, ContentId = (a as FileAttachment)?.ContentId
    };

    /// <summary>
    /// Each criterion that is set adds one condition, and the conditions are joined with and. For
    /// example, IsRead true plus a Subject whose Type is named Contains with text x give isRead eq
    /// true and contains(subject,'x'). With no criteria, or a null search, the result is null.
    /// </summary>
    static string Filter(EmailQueryBulider search)
    {
        var parts = new List<string>();
        foreach (var (path, flag) in new[] { ("isRead", search?.IsRead), ("hasAttachments", search?.HasAttachments) })
            if (flag != null)
                parts.Add($"{path} eq {(flag.SearchValue ? "true" : "false")}");
        foreach (var (path, text) in new[] { ("from/emailAddress/name", search?.DisplayName), ("from/emailAddress/address", search?.From), ("subject", search?.Subject), ("body/content", search?.Body) })
            if (text != null)
                parts.Add(Condition(path, text.Type.ToString(), text.SearchValue));
        // A To criterion matches when any recipient address passes the test.
        if (search?.To != null)
            parts.Add($"toRecipients/any(r:{Condition("r/emailAddress/address", search.To.Type.ToString(), search.To.SearchValue)})");
        // Tests the value only where the id is ExtendedPropertyId, so other extended properties
        // cannot match.
        if (search?.ExtendedProperty != null)
            parts.Add($"singleValueExtendedProperties/any(ep:ep/id eq '{ExtendedPropertyId}' and {Condition("ep/value", search.ExtendedProperty.Type.ToString(), search.ExtendedProperty.SearchValue)})");
        // The From and To of each range each add their own bound; a missing one is skipped.
        foreach (var (path, range) in new[] { ("receivedDateTime", search?.ReceivedDateTime), ("sentDateTime", search?.SentDate) })
            foreach (var date in new[] { range?.From, range?.To }.Where(d => d != null))
                parts.Add(DateCondition(path, date));
        return parts.Count == 0 ? null : string.Join(" and ", parts);
    }

    // By name: the text and extended property enums number their members differently.
    static string Condition(string path, string type, string value) => type switch
    {
        "Equals" => $"{path} eq {Quote(value)}",
        "NotEquals" => $"{path} ne {Quote(value)}",
        _ => $"{type.ToLower()}({path},{Quote(value)})"
    };

    static string DateCondition(string path, EmailDateQueryBulider date)
    {
        // Writes the time in UTC without fractions. ToUniversalTime treats a time of unspecified
        // kind as local.
        string Utc(DateTime t) => t.ToUniversalTime().ToString("s") + "Z";
        // These are the start of the local calendar day of Date and the start of the next day,
        // both in UTC.
        var (day, next) = (Utc(date.Date.Date), Utc(date.Date.Date.AddDays(1)));
        // With IncludeTime, the enum's value indexes the operator list, so its members must be
        // numbered 0 to 5 in the order eq, ne, lt, gt, le, ge. Otherwise whole days are compared.
        // Equals on day D means from D's start up to the next day's start. GreaterThan starts at
        // the next day, and LessThanOrEqualTo includes all of D.
        return date.IncludeTime ? $"{path} {new[] { "eq", "ne", "lt", "gt", "le", "ge" }[(int)date.Type]} {Utc(date.Date)}" : date.Type switch
        {
            EmailDateQueryTypes.Equals => $"({path} ge {day} and {path} lt {next})",
            EmailDateQueryTypes.NotEquals => $"({path} lt {day} or {path} ge {next})",
            EmailDateQueryTypes.LessThan => $"{path} lt {day}",
            EmailDateQueryTypes.GreaterThan => $"{path} ge {next}",
            EmailDateQueryTypes.LessThanOrEqualTo => $"{path} lt {next}",
            _ => $"{path} ge {day}"
        };
    }
}
