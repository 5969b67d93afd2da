/*
 * Contract for a mail backend obtained from IEmailFactory by key. It covers change subscriptions,
 * contacts and users, sending and drafting, reading messages, pages and attachments, and managing
 * folders and categories. Each operation comes in a synchronous form and a Task-returning form,
 * with the same input and output types. Results are wrapped in EmailOutputBase or EmailOutput<T>,
 * so callers read IsSuccess and ErrorMsg.
 */
using ALVOVIA.EmailCore.Domain;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ALVOVIA.EmailCore.Interfaces
{
    public interface IEmailService
    {
        EmailOutputBase MessageSubsription(SubsriptionInput input);
        Task<EmailOutputBase> MessageSubsriptionAsync(SubsriptionInput input);

        //contacts
        EmailOutput<List<EmailContactInfo>> GetContacts(EmailContactInput input);
        Task<EmailOutput<List<EmailContactInfo>>> GetContactsAsync(EmailContactInput input);
        //should only pull the top 100 users
        EmailOutput<List<EmailContactInfo>> GetUsers();
        /// <summary>
        /// User listing is the only call that takes no input, so it names no mailbox.
        /// </summary>
        Task<EmailOutput<List<EmailContactInfo>>> GetUsersAsync();

        //email
        EmailOutput<string> SendMail(EmailMessageBase emailMessage);
        Task<EmailOutput<string>> SendMailAsync(EmailMessageBase emailMessage);
        /// <summary>
        /// Takes the same message type as SendMail and also returns a string result.
        /// </summary>
        EmailOutput<string> CreateDraft(EmailMessageBase emailMessage);
        Task<EmailOutput<string>> CreateDraftAsync(EmailMessageBase emailMessage);
        Task<EmailOutput<EmailMessageOutput>> GetMessageAsync(EmailMessageInput input);
        EmailOutput<EmailMessageOutput> GetMessage(EmailMessageInput input);
        /// <summary>
        /// Paging is by SkipCount, not by page number. With PageSize 25, the third page is
        /// requested with SkipCount 50, and MorePages in the returned page tells the caller whether
        /// to ask again.
        /// </summary>
        EmailOutput<EmailMessagePage> GetMessages(EmailMessagesInput input);
        Task<EmailOutput<EmailMessagePage>> GetMessagesAsync(EmailMessagesInput input);
        EmailOutput<EmailAttachmentOutput> GetAttachment(EmailAttachmentInput input);
        Task<EmailOutput<EmailAttachmentOutput>> GetAttachmentAsync(EmailAttachmentInput input);

        //folder handling
        EmailOutputBase CreateFolder(EmailFolderInput folder);
        Task<EmailOutputBase> CreateFolderAsync(EmailFolderInput folder);
        /// <summary>
        /// Needs only the mailbox identifier. Nested folders come back through each folder's
        /// ChildFolders list.
        /// </summary>
        EmailOutput<List<EmailFolder>> GetFolders(EmailBaseInput folder);
        Task<EmailOutput<List<EmailFolder>>> GetFoldersAsync(EmailBaseInput folder);
        Task<EmailOutputBase> DeleteFolderAsync(DeleteEmailFolderInput input);
        EmailOutputBase DeleteFolder(DeleteEmailFolderInput input);
        EmailOutputBase EditFolderName(UpdateEmailFolderInput input);
        Task<EmailOutputBase> EditFolderNameAsync(UpdateEmailFolderInput input);
        
        //categories
        Task<EmailOutput<List<EmailCategory>>> GetCategoriesAsync(EmailBaseInput input);
        EmailOutput<List<EmailCategory>> GetCategories(EmailBaseInput input);
        Task<EmailOutputBase> CreateCategoryAsync(EmailCategoryInput input);
        EmailOutputBase CreateCategory(EmailCategoryInput input);

    }
   
}
