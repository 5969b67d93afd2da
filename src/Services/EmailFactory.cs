/*
 * Builds one GraphEmailService per entry of the EmailSettings list, keyed by that entry's
 * ALVOVIAKey, and points each one at the GraphUrl setting. Duplicate keys make construction throw,
 * and GetContext throws on a key it does not hold.
 */
using System.Collections.Generic;
using System.Linq;
using ALVOVIA.EmailCore.Domain;
using ALVOVIA.EmailCore.Interfaces;
using Microsoft.Extensions.Configuration;

namespace ALVOVIA.EmailCore.Services;

public class EmailFactory : IEmailFactory
{
    readonly Dictionary<string, IEmailService> services;

    public EmailFactory(IConfiguration configuration)
    {
        services = configuration.GetSection("EmailSettings").Get<List<EmailSetting>>()
            .ToDictionary(s => s.ALVOVIAKey, s => (IEmailService)new GraphEmailService(s, configuration["GraphUrl"]));
    }

    public IEmailService GetContext(string key) => services[key];
}
