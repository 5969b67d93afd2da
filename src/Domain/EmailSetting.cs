using System.Collections.Generic;
using System.Text.Json;

namespace ALVOVIA.EmailCore.Domain
{
    public class EmailSetting
    {
        //this enables the email settings to be saved via an external source
        // the key would ehablt it to store the settings in a central location if desired
        public string ALVOVIAKey { get; set; }
        public string ClientType { get; set; }
        public string TenantID { get; set; }
        public string AppID { get; set; }
        public string AppSecret { get; set; }
        public string DefaultEmailIDorUserID { get; set; }
        /// <summary>
        /// setting this allows for multiple email accomounts with Microsoft Graph-- important for sending as another user
        /// </summary>
        public List<EmailInfo> Emails { get; set; }//if the key is empty its for the default        
        /// <summary>
        /// Account-wide default; each EmailInfo entry carries its own SaveToSentItem as well.
        /// </summary>
        public bool SaveToSentItem { get; set; }

    }

}
