/*
 * Exposes each IEmailService operation as a POST endpoint under api/Email, where the action
 * segment of the route is the method name, for example api/Email/GetFolders. Every request body
 * carries an ALVOVIAKey, which selects the configured account. Every action except GetUsers also
 * passes input.Data on unchanged. Each action returns the service's Task as it is. Graph failures
 * therefore come back as a normal result with IsSuccess and ErrorMsg set, not as an HTTP error
 * status.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ALVOVIA.EmailCore.Domain;
using ALVOVIA.EmailCore.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace ALVOVIA.EmailCore.Controllers;

[ApiController]
[Route("api/Email/[action]")]
public class EmailController : ControllerBase
{
    readonly IEmailFactory factory;

    public EmailController(IEmailFactory factory)
    {
        this.factory = factory;
    }

    /// <summary>
    /// The key is looked up in the factory's dictionary. An unknown or missing key throws there,
    /// before any Graph call, so that error is not wrapped in an EmailOutput.
    /// </summary>
    IEmailService Service(EmailInputBase input) => factory.GetContext(input.ALVOVIAKey);

    [HttpPost]
    public Task<EmailOutputBase> MessageSubsription(EmailInput<SubsriptionInput> input) => Service(input).MessageSubsriptionAsync(input.Data);

    [HttpPost]
    public Task<EmailOutput<List<EmailContactInfo>>> GetContacts(EmailInput<EmailContactInput> input) => Service(input).GetContactsAsync(input.Data);

    [HttpPost]
    public Task<EmailOutput<List<EmailContactInfo>>> GetUsers(EmailInputBase input) => Service(input).GetUsersAsync();

    [HttpPost]
    public Task<EmailOutput<string>> SendMail(EmailInput<EmailMessageBase> input) => Service(input).SendMailAsync(input.Data);

    [HttpPost]
    public Task<EmailOutput<string>> CreateDraft(EmailInput<EmailMessageBase> input) => Service(input).CreateDraftAsync(input.Data);

    [HttpPost]
    public Task<EmailOutput<EmailMessageOutput>> GetMessage(EmailInput<EmailMessageInput> input) => Service(input).GetMessageAsync(input.Data);

    [HttpPost]
    public Task<EmailOutput<EmailMessagePage>> GetMessages(EmailInput<EmailMessagesInput> input) => Service(input).GetMessagesAsync(input.Data);

    [HttpPost]
    public Task<EmailOutput<EmailAttachmentOutput>> GetAttachment(EmailInput<EmailAttachmentInput> input) => Service(input).GetAttachmentAsync(input.Data);

    [HttpPost]
    public Task<EmailOutputBase> CreateFolder(EmailInput<EmailFolderInput> input) => Service(input).CreateFolderAsync(input.Data);

    [HttpPost]
    public Task<EmailOutput<List<EmailFolder>>> GetFolders(EmailInput<EmailBaseInput> input) => Service(input).GetFoldersAsync(input.Data);

    [HttpPost]
    public Task<EmailOutputBase> DeleteFolder(EmailInput<DeleteEmailFolderInput> input) => Service(input).DeleteFolderAsync(input.Data);

    [HttpPost]
    public Task<EmailOutputBase> EditFolderName(EmailInput<UpdateEmailFolderInput> input) => Service(input).EditFolderNameAsync(input.Data);

    [HttpPost]
    public Task<EmailOutput<List<EmailCategory>>> GetCategories(EmailInput<EmailBaseInput> input) => Service(input).GetCategoriesAsync(input.Data);

    [HttpPost]
    public Task<EmailOutputBase> CreateCategory(EmailInput<EmailCategoryInput> input) => Service(input).CreateCategoryAsync(input.Data);
}
