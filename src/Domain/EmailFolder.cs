using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ALVOVIA.EmailCore.Domain
{
    public class EmailAttachmentInput
    {
        /// <summary>
        /// This could be the email address or userid for microsoft
        /// </summary>
        [Required]
        public string EmailID { get; set; }
        [Required]
        public string MessageId { get; set; }
        [Required]
        public string Id { get; set; }

    }


    /// <summary>
    /// Creates a folder under the mailbox in EmailID; a null or empty ParentFolderID places it at
    /// the root.
    /// </summary>
    public class EmailFolderInput:EmailBaseInput
    {       
        [Required]        
        public string DisplayName { get; set; }
        public bool IsHidden { get; set; }
        /// <summary>
        /// This if for sub folders. Set it to null or empty if root.
        /// </summary>
        public string ParentFolderID { get; set; }

    }
    public class UpdateEmailFolderInput : EmailBaseInput
    {
        [Required]
        public string DisplayName { get; set; }
        [Required]
        public string FolderID { get; set; }
    }

    public class DeleteEmailFolderInput : EmailBaseInput
    {       
        [Required]
        public string FolderID { get; set; }        

    }

    public class EmailFolder
    {
        public string ID { get; set; }
        public string DisplayName { get; set; }
        public int UnreadItemCount { get; set; }
        public int TotalItemCount { get; set; }
        /// <summary>
        /// Child folders nest recursively, so a whole folder tree comes back from one call.
        /// </summary>
        public List<EmailFolder> ChildFolders { get; set; }
    } 
}
