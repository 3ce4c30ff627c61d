// Stand-in for the directory (Active Directory): the domains of commcell.json with their accounts;
// it authenticates an account and looks up the SMTP address of a legacy Exchange DN.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Stubs
{
    public class ActiveDirectory
    {
        public class Account
        {
            public string name, password, smtp, legacyDN;
        }

        public class Domain
        {
            public string domainName;
            public List<Account> accounts = new List<Account>();
        }

        private class Seed
        {
            public List<Domain> domains = new List<Domain>();
        }

        public static ActiveDirectory Instance { get; } = new ActiveDirectory(Path.Combine(AppContext.BaseDirectory, "commcell.json"));

        public List<Domain> Domains { get; }

        public ActiveDirectory(string seedFile)
        {
            Domains = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedFile), new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true }).domains;
        }

        public bool Authenticate(string domainName, string userName, string password)
        {
            return Find(domainName)?.accounts.Any(a => a.name.Equals(userName, StringComparison.OrdinalIgnoreCase) && a.password == password) == true;
        }

        public string SmtpOf(string domainName, string legacyDN)
        {
            return Find(domainName)?.accounts.FirstOrDefault(a => string.Equals(a.legacyDN, legacyDN, StringComparison.OrdinalIgnoreCase))?.smtp;
        }

        private Domain Find(string domainName) => Domains.FirstOrDefault(d => d.domainName.Equals(domainName, StringComparison.OrdinalIgnoreCase));
    }
}
