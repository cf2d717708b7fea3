using System;
using System.DirectoryServices.ActiveDirectory;

namespace HttpCommander
{
    public enum AccountRealmType { LocalMachine, Domain }

    /// <summary>Where Windows accounts come from: this machine, or a domain with its NetBIOS and DNS names.</summary>
    public class AccountRealm
    {
        public string NetBiosName { get; set; }
        public string DnsName { get; set; }
        public AccountRealmType Type { get; set; }

        public static AccountRealm LocalMachine
        {
            // Returns a fresh instance on every call. The machine name stands in for both the
            // NetBIOS and the DNS name.
            get { return new AccountRealm { NetBiosName = Environment.MachineName, DnsName = Environment.MachineName, Type = AccountRealmType.LocalMachine }; }
        }
    }

    /// <summary>Resolves domain names through Active Directory.</summary>
    public static class ResolveNamesUtils
    {
        /// <summary>The DNS name of a domain given by its NetBIOS (or DNS) name; null when no domain answers.</summary>
        public static string GetDnsDomainName(string domain)
        {
            if (string.IsNullOrEmpty(domain))
                return null;
            try
            {
                // Any lookup failure, such as an unreachable or unknown domain, becomes null
                // rather than an exception.
                return Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, domain)).Name;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static AccountRealm GetAccountRealm(string domain)
        {
            if (string.IsNullOrEmpty(domain))
                return null;
            // A name equal to this machine's name, in any case, maps to the local realm without
            // querying Active Directory.
            if (string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                return AccountRealm.LocalMachine;
            string dns = GetDnsDomainName(domain);
            return dns == null ? null : new AccountRealm { NetBiosName = domain, DnsName = dns, Type = AccountRealmType.Domain };
        }
    }

    /// <summary>The domain applied to account names given without one (setting ActiveDirectory.DefaultDomain).</summary>
    public class DefaultDomain
    {
        public DefaultDomain(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }

        public static DefaultDomain Default
        {
            // Reads the setting on each call, so a changed default domain applies to the next
            // caller.
            get { return new DefaultDomain(HCSettings.Instance.ActiveDirectory.DefaultDomain.Value); }
        }
    }
}
