namespace ALVOVIA.EmailCore.Interfaces
{
    /// <summary>
    /// Picks the service for a provider or account by key.
    /// </summary>
    public interface IEmailFactory
    {
        /// <summary>
        /// The key picks which service is returned; the same key is carried on requests as
        /// ALVOVIAKey.
        /// </summary>
        IEmailService GetContext(string key);
    }
   
     
}
