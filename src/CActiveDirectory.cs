/*
 * Reads Active Directory for a setup program: forest and domain names, the NetBIOS domain name,
 * the default SIP domain, Exchange database and server DNs, mailboxes on a server, Exchange client
 * access hosts, RTC pool attributes, and the recursive expansion of a group into SIP-enabled
 * users. It also deletes this host's trusted application entry and the contacts that point to it.
 * Container entries are cached in static fields, so the Exchange searches need
 * hrGetExConfigContainer to have run first. Group expansion keeps its results in the static
 * aMemberList until hrLookupDnMembers copies and clears them. Most methods return 0 for success
 * and a numeric code on failure, and log each exception rather than throw it.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Management;
using System.Text;

namespace Setup_psIMAlert_1_0_Std_x64_ENU
{
    /// <summary>
    /// Stateless helpers plus shared static caches. Return codes used here are 0 for success, 500
    /// for general lookup failures, 501 for membership failures, and 505 or 506 for the two trusted
    /// application phases.
    /// </summary>
    public static class CActiveDirectory
    {
        #region Trace
        /// <summary>
        /// Sends every message to the "AD" trace channel as "Function() message", so each log line
        /// names the routine that wrote it.
        /// </summary>
        private static void vLog(string strFunction, string s1)
        {
            CTrace.vLogMaster("AD", strFunction + "() " + s1);
        }
        #endregion

        #region Filter Escaping
        /// <summary>
        /// Escapes the characters that have meaning in an LDAP search filter, so a name can be
        /// placed inside a filter as a literal value. For example, "Sales (EU)*" becomes "Sales
        /// \28EU\29\2a". Null and empty input come back unchanged.
        /// </summary>
        private static string strEscapeLdapFilter(string strValue)
        {
            if (string.IsNullOrEmpty(strValue))
            {
                return strValue;
            }

            // The capacity is only a starting size; each escaped character adds two more
            // characters, so the builder grows as needed.
            StringBuilder sb = new StringBuilder(strValue.Length);
            foreach (char ch in strValue)
            {
                switch (ch)
                {
                    // The backslash must become \5c as well, or an escape already in the input
                    // would be read as a hex escape.
                    case '\\': sb.Append("\\5c"); break;
                    case '*':  sb.Append("\\2a"); break;
                    case '(':  sb.Append("\\28"); break;
                    case ')':  sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default:   sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }
        #endregion

        #region Core Lookup

        /// <summary>
        /// Gets the DNS name of the forest's root domain and returns 0, or returns 500 with a null
        /// output when the forest cannot be reached.
        /// </summary>
        public static int hrGetRootDomain(out string strDnsDomainName)
        {
            int hr = 0;

            strDnsDomainName = null;

            try
            {
                // The Forest object is disposed by the using block, so the name is copied out
                // before the block ends.
                using (Forest forest = System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest())
                {
                    strDnsDomainName = forest.RootDomain.Name;
                }
            }
            catch (System.Exception ex)
            {
                vLog("hrGetRootDomain", " Exception. More information: " + ex.Message);
                hr = 500;
            }

            return hr;
        }

        /// <summary>
        /// Gets the current forest's name the same way hrGetRootDomain gets its root domain name: 0
        /// on success, 500 and null on any exception.
        /// </summary>
        public static int hrGetForest(out string strForestName)
        {
            int hr = 0;

            strForestName = null;

            try
            {
                using (Forest forest = System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest())
                {
                    strForestName = forest.Name;
                }
            }
            catch (System.Exception ex)
            {
                vLog("hrGetForest", " Exception. More information: " + ex.Message);
                hr = 500;
            }

            return hr;
        }

        /// <summary>
        /// Builds a comma-separated list of every domain in the forest, for example "corp.example,
        /// emea.corp.example".
        /// </summary>
        public static int hrGetDomains(out string strDomains)
        {
            int hr = 0;

            strDomains = null;

            try
            {
                using (Forest forest = System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest())
                {
                    StringBuilder sbDomains = new StringBuilder();
                    foreach (Domain domain in forest.Domains)
                    {
                        sbDomains.Append(domain.Name + ", ");
                    }
                    strDomains = sbDomains.ToString();
                    // Each name is followed by ", ", so the last two characters are cut off. With
                    // no domains the string is empty, and Substring throws; the catch block turns
                    // that into 500.
                    strDomains = strDomains.Substring(0, strDomains.Length - 2);
                }
            }
            catch (System.Exception ex)
            {
                vLog("hrGetDomains", " Exception. More information: " + ex.Message);
                hr = 500;
            }

            return hr;
        }

        /// <summary>
        /// Gets the DNS domain of this computer. It first asks the domain controller and, if that
        /// throws, asks WMI instead. hr is 500 only when both attempts fail.
        /// </summary>
        public static int hrGetDomainOfComputer(out string strDnsDomainName)
        {
            int hr = 0;
            // Set only by the first catch, so WMI is queried only when the directory call has
            // failed.
            bool bUseWmi = false;

            strDnsDomainName = null;

            try
            {
                using (Domain domain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain())
                {
                    strDnsDomainName = domain.Name;
                }
            }
            catch (System.Exception ex)
            {
                vLog("hrGetDomainOfComputer", " Exception. More information: " + ex.Message);
                hr = 500;
                bUseWmi = true;
            }

            if (bUseWmi)
            {
                // Fall back to asking WMI for the computer's domain.
                try
                {
                    string strDomainRole;
                    // Reads the Win32_ComputerSystem instance whose key is this machine's name.
                    // Get() fetches its properties before the indexer reads them.
                    using (ManagementObject moComputer = new ManagementObject("Win32_ComputerSystem.Name='" + Environment.MachineName + "'"))
                    {
                        moComputer.Get();
                        strDnsDomainName = moComputer["domain"].ToString();
                        // The domain role is read only so it can be logged next to the domain
                        // name.
                        strDomainRole = moComputer["domainrole"].ToString();
                    }
                    vLog("hrGetDomainOfComputer", "Host's Domain Role: " + strDomainRole);
                    vLog("hrGetDomainOfComputer", "Computer's Active Directory Domain Name: " + strDnsDomainName);
                    // A successful fallback clears the 500 left by the failed directory call.
                    hr = 0;
                }
                catch (System.Exception ex)
                {
                    vLog("hrGetDomainOfComputer", " Exception. More information: " + ex.Message);
                    hr = 500;
                }
            }

            return hr;
        }

        /// <summary>
        /// Converts a DNS domain name to its NetBIOS name by finding the matching crossRef object
        /// under CN=Partitions in the configuration partition. Returns null when no object matches
        /// or when any step throws. Errors are only logged.
        /// </summary>
        public static string GetNetbiosDomainName(string dnsDomainName)
        {
            string strNetbiosName = null;

            try
            {
                DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE");
                // RootDSE gives the configuration partition DN, so the Partitions container is
                // found without hard-coding the forest name.
                string strConfigurationNamingContext = rootDse.Properties["configurationNamingContext"][0].ToString();

                using (DirectoryEntry dePartitions = new DirectoryEntry("LDAP://cn=Partitions," + strConfigurationNamingContext))
                {
                    using (DirectorySearcher deSearch = new DirectorySearcher(dePartitions))
                    {
                        // crossRef objects sit directly under CN=Partitions, so a one-level search
                        // is enough.
                        deSearch.SearchScope = SearchScope.OneLevel;
                        deSearch.PropertiesToLoad.Add("netbiosname");
                        // (netBIOSName=*) skips crossRefs without a NetBIOS name, such as
                        // application partitions. The DNS name is escaped so that characters like
                        // "*" match literally.
                        deSearch.Filter = string.Format("(&(objectcategory=Crossref)(dnsRoot={0})(netBIOSName=*))", strEscapeLdapFilter(dnsDomainName));

                        SearchResult sr = deSearch.FindOne();

                        if (sr != null)
                        {
                            strNetbiosName = sr.Properties["netbiosname"][0].ToString();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                vLog("GetNetbiosDomainName", " Exception. More information: " + ex.Message);
            }

            return strNetbiosName;
        }

        /// <summary>
        /// Tests whether a directory entry can be bound. Reading objectClass forces the bind, and
        /// any failure to bind or read sets hr to 500 with bExists false. The value that is read is
        /// not used.
        /// </summary>
        private static int hrExistsDe(DirectoryEntry de, 
                                      out bool bExists)
        {
            int hr = 0;
            bExists = false;

            try
            {
                string strObjectClass = de.Properties["objectClass"].Value.ToString();
                bExists = true;
            }
            catch (System.Exception)
            {
                hr = 500;
            }

            return hr;

        }

        /// <summary>
        /// In this function we also hard cache the containers for R/W directory lookups to speed the process up.
        /// </summary>
        /// <returns></returns>
        public static int hrGetImRootConfigContainer()
        {
            // Finds and caches the RTC Service configuration container. It tries four DNs in turn
            // and keeps the first one that binds. After the first call the static fields stay set,
            // so later calls return 0 without looking again, even when no candidate bound and hr
            // was 500.
            string RoutineName = "hrGetImRootConfigContainer";
            int hr = 0;

            //  Step 1. Lookup the IM config container for this domain.
            try
            {
                // The cache test is on _deImRootConfig alone. Once it is non-null, including when
                // it was left pointing at the last unbound candidate, this whole block is skipped.
                if( _deImRootConfig == null )
                {
                    DirectoryEntry de = new DirectoryEntry("LDAP://RootDSE");
                    // defaultNamingContext is the DN of the domain the process is logged on to,
                    // for example "DC=emea,DC=corp,DC=example". The first two candidates are built
                    // from it.
                    string strRootDN = de.Properties["defaultNamingContext"][0].ToString();
                    
                    _deImRoot       = new DirectoryEntry("LDAP://" + strRootDN);
                    _deImRootConfig = new DirectoryEntry("LDAP://CN=RTC Service,CN=Services,CN=Configuration," + strRootDN);

                    bool bExists;
                    // hr keeps the result of the last existence check that runs, so the method
                    // returns 0 only if the candidate finally kept is bindable.
                    hr = hrExistsDe(_deImRootConfig, out bExists);
                    if( !bExists )
                    {
                        // Not in current domain, so try same domain location where Exchange typically AD extends into.
                        _deImRootConfig = new DirectoryEntry("LDAP://CN=RTC Service,CN=Microsoft,CN=System," + strRootDN);
                        hr = hrExistsDe(_deImRootConfig, out bExists);

                        if( !bExists )
                        {
                            vLog(RoutineName, "IM Configuration in root domain of forest.");

                            // Not found, so see if we can find branch in domain at root of forest.
                            Forest forest = System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest();
                            vLog(RoutineName, "Forest: " + forest.Name);
                            vLog(RoutineName, "Root Domain: " + forest.RootDomain.Name);

                            // The root domain's DNS name becomes its DN, e.g. "corp.example" gives
                            // "DC=corp,DC=example".
                            _deImRootConfig = new DirectoryEntry("LDAP://CN=RTC Service,CN=Microsoft,CN=System,DC=" + forest.RootDomain.Name.Replace(".", ",DC="));

                            hr = hrExistsDe(_deImRootConfig, out bExists);

                            if( !bExists )
                            {
                                // Last chance, search into old domain functional default location.
                                _deImRootConfig = new DirectoryEntry("LDAP://CN=RTC Service,CN=Services,CN=Configuration," + strRootDN);

                                hr = hrExistsDe(_deImRootConfig, out bExists);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                vLog(RoutineName, " Exception. More information: " + ex.Message);
                hr = 500;
            }
            return hr;

        }

        /// <summary>
        /// Caches the domain root entry and the Microsoft Exchange configuration container, which
        /// the Exchange searches below use as their search roots. No existence check is made, so a
        /// missing container appears later, as a search exception.
        /// </summary>
        public static int hrGetExConfigContainer()
        {
            string RoutineName = "hrGetExConfigContainer";
            int hr = 0;

            try
            {
                // Tests only _deExRoot. Both fields are set together, so one test covers both.
                if( _deExRoot == null )
                {
                    DirectoryEntry de = new DirectoryEntry("LDAP://RootDSE");
                    string strRootDN = de.Properties["defaultNamingContext"][0].ToString();
                    vLog(RoutineName, " RootDN: " + strRootDN);
                    _deExRoot = new DirectoryEntry("LDAP://" + strRootDN);
                    _deExRootConfig = new DirectoryEntry("LDAP://CN=Microsoft Exchange,CN=Services,CN=Configuration," + strRootDN);
                }
            }
            catch (System.Exception ex)
            {
                vLog(RoutineName, " Exception. More information: " + ex.Message);
                hr = 500;
            }

            return hr;

        }

        /// <summary>
        /// Returns the name of the msRTCSIP-Domain object marked as default, searched under the
        /// cached RTC container. hr reflects only the container lookup. A failed search is logged,
        /// strDomain stays null, and hr is unchanged.
        /// </summary>
        public static int hrGetDefaultSipDomain(out string strDomain)
        {
            int hr = 0;

            strDomain = null;

            try
            {
                // Must run before the search, because _deImRootConfig is the search root and is
                // filled only by this call.
                hr = hrGetImRootConfigContainer();
                // This reads _deImRootConfig before hr is checked. If the field is null, the
                // exception goes to the catch below, which does not change hr.
                vLog("hrGetDefaultSipDomain", "RTC Config Container: " + _deImRootConfig.Path);

                if (hr != 0)
                {
                    // If we could not successfully cache the IM root config container, then exit.
                    vLog("hrGetDefaultSipDomain", "Failed to get IM root config container");
                }
                else
                {
                    // The filter needs both the default flag and the domain class, so other
                    // objects with msRTCSIP-Default set are not returned.
                    using (DirectorySearcher deSearch = new DirectorySearcher(_deImRootConfig, "(&(msRTCSIP-Default=TRUE)(objectClass=msRTCSIP-Domain))"))
                    {
                        vLog("hrGetDefaultSipDomain", " About to perform lookup of SIP Domain.");
                        // Clearing first means only msRTCSIP-DomainName comes back, instead of
                        // every attribute.
                        deSearch.PropertiesToLoad.Clear();
                        deSearch.PropertiesToLoad.Add("msRTCSIP-DomainName");

                        SearchResult srDomain = deSearch.FindOne();

                        vLog("hrGetDefaultSipDomain", " Perform lookup of SIP Domain - done.");

                        if (srDomain != null)
                        {
                            // Checking Count before indexing avoids an exception when the
                            // attribute is absent from the result.
                            int iCount = srDomain.Properties["msRTCSIP-DomainName"].Count;

                            vLog("hrGetDefaultSipDomain", " Number of properties: " + iCount);

                            if (iCount > 0)
                            {
                                strDomain = srDomain.Properties["msRTCSIP-DomainName"][0].ToString();
                                vLog("hrGetDefaultSipDomain", " SipDomain: " + strDomain);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                vLog("hrGetDefaultSipDomain", " Failed to perform AD lookup of default SIP domain. Exception. More information: " + ex.Message);
            }

            return hr;
        }

        /// <summary>
        /// Looks up an Exchange mailbox database by name under the cached Exchange configuration
        /// container and returns its DN and legacyExchangeDN. strExchangeServer is only logged. The
        /// method returns 0 even when the search fails or finds nothing, so callers must test the
        /// outputs for null.
        /// </summary>
        public static int hrGetExchangeDbDn(string strExchangeServer,
                                                   string strDb,
                                                   out string strDn,
                                                   out string strLegacyDn)
        {
            int hr = 0;
            strDn = null;
            strLegacyDn = null;

            vLog("hrGetExchangeDbDn", "Entry.");

            try
            {
                vLog("hrGetExchangeDbDn", "ExchangeServer: " + strExchangeServer);
                vLog("hrGetExchangeDbDn", "            DB: " + strDb);


                // _deExRootConfig must already be set by hrGetExConfigContainer, because this
                // search uses it as its root.
                using (DirectorySearcher deSearch = new DirectorySearcher
                    (_deExRootConfig, 
                    "(&(objectClass=msExchPrivateMDB)(name=" + strEscapeLdapFilter(strDb) + "))"))
                {
                    deSearch.PropertiesToLoad.Clear();
                    deSearch.PropertiesToLoad.Add("distinguishedName"); // DN
                    deSearch.PropertiesToLoad.Add("legacyExchangeDN");

                    vLog("hrGetExchangeDbDn", " About to perform lookup.");

                    SearchResult sr = deSearch.FindOne();

                    vLog("hrGetExchangeDbDn", " Perform lookup - done.");

                    if (sr != null)
                    {
                        // Each attribute is checked on its own, so one output can be filled while
                        // the other stays null.
                        int iCount = sr.Properties["distinguishedName"].Count;

                        vLog("hrGetExchangeDbDn", " Number of properties: " + iCount);

                        if (iCount > 0)
                        {
                            strDn = sr.Properties["distinguishedName"][0].ToString();
                            vLog("hrGetExchangeDbDn", " DbDistinguishedName: " + strDn);
                        }

                        iCount = sr.Properties["legacyExchangeDN"].Count;

                        vLog("hrGetExchangeDbDn", " Number of properties: " + iCount);

                        if (iCount > 0)
                        {
                            strLegacyDn = sr.Properties["legacyExchangeDN"][0].ToString();
                            vLog("hrGetExchangeDbDn", " DbLegacyExchangeDN: " + strLegacyDn);
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                vLog("hrGetExchangeDbDn", " Failed to perform AD lookup of Exchange objects. " +
                                "Exception. More information: " + ex.Message);
            }

            vLog("hrGetExchangeDbDn", "Exit. Outcome: " + hr);

            return hr;
        }

        /// <summary>
        /// Finds an Exchange server object by name and returns its DN and legacyExchangeDN. Like
        /// hrGetExchangeDbDn, it reports "not found" and exceptions only through null outputs, and
        /// always returns 0.
        /// </summary>
        public static int hrGetExchangeServerDn(string strExchangeServerName,
                                                out string strDn,
                                                out string strLegacyDn)
        {
            int hr = 0;

            strDn = null;
            strLegacyDn = null;

            try
            {
                using (DirectorySearcher deSearch = new DirectorySearcher
                        (_deExRootConfig,
                         "(&(objectClass=msExchExchangeServer)(name=" +
                                                                      strEscapeLdapFilter(strExchangeServerName) + "))"))
                {
                    deSearch.PropertiesToLoad.Clear();
                    deSearch.PropertiesToLoad.Add("distinguishedName"); // DN
                    deSearch.PropertiesToLoad.Add("legacyExchangeDN");

                    SearchResult sr = deSearch.FindOne();

                    if (sr != null)
                    {
                        int iCount = sr.Properties["distinguishedName"].Count;
                        vLog("hrGetExchangeServerDn", " Number of properties: " + iCount);

                        if (iCount > 0)
                        {
                            strDn = sr.Properties["distinguishedName"][0].ToString();
                            vLog("hrGetExchangeServerDn", " ServerDistinguishedName: " + strDn);
                        }

                        iCount = sr.Properties["legacyExchangeDN"].Count;
                        vLog("hrGetExchangeServerDn", " Number of properties: " + iCount);

                        if (iCount > 0)
                        {
                            strLegacyDn = sr.Properties["legacyExchangeDN"][0].ToString();
                            vLog("hrGetExchangeServerDn", " ServerLegacyExchangeDN: " + strLegacyDn);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                vLog("hrGetExchangeServerDn", " Failed to perform AD lookup of Exchange objects. " +
                                "Exception. More information: " + ex.Message);
            }

            return hr;

        }
        #endregion

        #region Recipients


        /// <summary>
        /// Lists the users whose msExchHomeServerName equals the given server legacy DN, searched
        /// from the cached domain root _deExRoot. The list is created before the search, so it is
        /// empty rather than null on failure. Only entries with a DN, a SIP address and an account
        /// name are added.
        /// </summary>
        public static int hrGetMailboxesOnExchangeServer(string strServerLegacyDN,
                                                         out List<CRecipient> aMailboxes)
        {
            int hr = 0;

            aMailboxes = new List<CRecipient>();

            try
            {
                using (DirectorySearcher deSearch = new DirectorySearcher
                        (_deExRoot,
                         "(msExchHomeServerName=" + strEscapeLdapFilter(strServerLegacyDN) + ")"))
                {
                    // A nonzero PageSize makes the searcher fetch results in pages, so servers
                    // with more mailboxes than one server response allows are still listed in
                    // full.
                    deSearch.PageSize = 1000;
                    deSearch.PropertiesToLoad.Clear();
                    deSearch.PropertiesToLoad.Add("msRTCSIP-PrimaryUserAddress");
                    deSearch.PropertiesToLoad.Add("distinguishedName");
                    deSearch.PropertiesToLoad.Add("samAccountName");
                    deSearch.PropertiesToLoad.Add("displayName");


                    SearchResultCollection src = deSearch.FindAll();

                    if (src != null)
                    {
                        foreach (SearchResult sr in src)
                        {
                            string strDN = null;
                            string strAddress = null;
                            string strAccount = null;
                            string strDisp = null;

                            int iCount = sr.Properties["distinguishedName"].Count;

                            if (iCount > 0)
                            {
                                strDN = sr.Properties["distinguishedName"][0].ToString();
                                vLog("hrGetMailboxesOnExchangeServer", " MailboxDN: " + strDN);
                            }

                            iCount = sr.Properties["msRTCSIP-PrimaryUserAddress"].Count;

                            if (iCount > 0)
                            {
                                strAddress = sr.Properties["msRTCSIP-PrimaryUserAddress"][0].ToString();
                                vLog("hrGetMailboxesOnExchangeServer", " SIPAddress: " + strAddress);
                            }

                            iCount = sr.Properties["samAccountName"].Count;

                            if (iCount > 0)
                            {
                                strAccount = sr.Properties["sAMAccountName"][0].ToString();
                                vLog("hrGetMailboxesOnExchangeServer", " SamAccountName: " + strAccount);
                            }

                            iCount = sr.Properties["displayName"].Count;

                            if (iCount > 0)
                            {
                                strDisp = sr.Properties["displayName"][0].ToString();
                                vLog("hrGetMailboxesOnExchangeServer", " DispayName: " + strDisp);
                            }

                            // The display name is not required and may be passed to CRecipient as
                            // null. Entries missing any of the three required values are skipped
                            // without a log line.
                            if( ( strDN != null && strDN != "" ) &&
                                ( strAddress != null && strAddress != "" ) &&
                                ( strAccount != null && strAccount != "" ) )
                            {
                                CRecipient mbx = new CRecipient(strDN, strAccount, strDisp, strAddress);
                                aMailboxes.Add(mbx);
                            }

                        }
                        // The result collection holds unmanaged resources and is not in a using
                        // block, so it is disposed here. It is not disposed if an exception is
                        // thrown during the loop.
                        src.Dispose();
                    }
                }
            }
            catch (System.Exception ex)
            {
                vLog("hrGetMailboxesOnExchangeServer", " Failed to lookup mailboxes. " +
                                "Exception. More information: " + ex.Message);
            }
            return hr;
        }

        /// <summary>
        /// Returns the single value of a search result attribute as a string. It returns null when
        /// the attribute is missing, has no value, has more than one value, or the read throws. A
        /// multi-valued attribute therefore comes back as null, not as its first value.
        /// </summary>
        public static string strGetAdProperty(SearchResult sr, string strName)
        {
            try
            {
                if (sr.Properties.Contains(strName))
                {
                    if (sr.Properties[strName].Count == 1)
                    {
                        return sr.Properties[strName][0].ToString();
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same rule as the SearchResult overload, but read from a bound DirectoryEntry, where
        /// Value gives the lone value directly.
        /// </summary>
        public static string strGetAdProperty(DirectoryEntry de, string strName)
        {
            try
            {
                if (de.Properties.Contains(strName))
                {
                    if (de.Properties[strName].Count == 1)
                    {
                        return de.Properties[strName].Value.ToString();
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Shared result store for group expansion, keyed by lower-cased SIP URI, so a user reached
        /// through several groups is stored once. In this class, only hrLookupDnMembers empties it,
        /// after copying its values out.
        /// </summary>
        public static Dictionary<String,CRecipient> aMemberList = new Dictionary<string,CRecipient>();

        /// <summary>
        /// Handles one member DN during group expansion. A user account with a SIP address is added
        /// to aMemberList. Any other account type is treated as a group and expanded through
        /// hrLookupMembers, which calls back here for each of its members. Returns 501 if reading
        /// the entry throws.
        /// </summary>
        public static int hrGetMember(string strADDN,
                                      ref List<string> aGroups)
        {
            string RoutineName = "hrGetMember";
            int hr = 0;

            vLog(RoutineName, "Entry.");

            try
            {
                vLog(RoutineName, "ADDN: " + strADDN);

                // Binding by DN means each member costs its own directory read.
                DirectoryEntry de = new DirectoryEntry("LDAP://" + strADDN);

                // samAccountType: 805306368 (object is person or user account)
                //                 268435456 (object is a security group in a Microsoft Windows NT 4.0 domain)
                //                 536870912 (object is a distribution group in a Microsoft Windows NT 4.0 domain)

                if (805306368 == UInt64.Parse(de.Properties["samAccountType"].Value.ToString()))
                {
                    vLog(RoutineName, "User Entry.");

                    // displayName is read with .Value.ToString(), so a user without a display name
                    // throws here and the member is reported as 501.
                    string strName = de.Properties["displayName"].Value.ToString();

                    if (de.Properties.Contains("msRTCSIP-PrimaryUserAddress"))
                    {
                        string strUri = de.Properties["msRTCSIP-PrimaryUserAddress"].Value.ToString();

                        vLog(RoutineName, "User DisplayName: " + strName );
                        vLog(RoutineName, "        User Uri: " + strUri);

                        string strLower = strUri.ToLower();

                        if (aMemberList.ContainsKey(strLower))
                        {
                            vLog(RoutineName, "Already a member");
                        }
                        else
                        {
                            string strAccount = strGetAdProperty(de, "samAccountName");
                            CRecipient rcpMember =
                                new CRecipient(strADDN, strAccount, strName, strUri);

                            aMemberList.Add(strLower, rcpMember);
                            vLog(RoutineName, "aMembers.Add completed successfully");
                        }
                    }
                    else
                    {
                        vLog(RoutineName, "No SIP address.");
                    }
                }
                else
                {
                    // aGroups holds every group DN already expanded in this run. It stops endless
                    // recursion when groups contain each other, and avoids walking a shared group
                    // twice.
                    if (aGroups.Contains(strADDN))
                    {
                        vLog(RoutineName, "Already added group members.");
                    }
                    else
                    {
                        // The group is recorded before its members are read, so a cycle that leads
                        // back to this group stops at the check above.
                        aGroups.Add(strADDN);
                        hr = hrLookupMembers(de, ref aGroups);
                    }
                }
            }
            catch (System.Exception ex)
            {
                vLog(RoutineName, "Exception. More information:  " + ex.Message);
                hr = 501;
            }
            vLog(RoutineName, "Exit. Outcome: " + hr);
            return hr;
        }

        /// <summary>
        /// Reads a group's member attribute in ranged chunks of 1000 values and passes each member
        /// DN to hrGetMember. The returned hr is the one from the last member handled, or 501 if a
        /// search throws, so an earlier member's failure can be overwritten by a later success.
        /// </summary>
        public static int hrLookupMembers(DirectoryEntry deDL,
                                          ref List<string> aGroups)
        {
            string RoutineName = "hrLookupMembers";
            int hr = 0;

            vLog(RoutineName, "Entry.");

            try
            {
                DirectorySearcher deSearch = new DirectorySearcher(deDL);
                deSearch.Filter = "(objectClass=*)";

                // Active Directory limits how many values of a multi-value attribute come back at once.
                // Stepping in 1000 value range chunks.
                uint iRangeWindow = 1000;
                uint iRangeLow = 0;
                // Window bounds are inclusive: the first chunk is 0-999, the next 1000-1999.
                uint iRangeHigh = iRangeLow + (iRangeWindow - 1);

                // Step 1. Find the numeric boundary to limit issue evaluation to.
                bool bUseWildcardLimiter = false;    // For very first time through DS, we do not need/want to use the wildcard.
                // Loop state: a bounded range is requested until its exact attribute name is
                // missing from the result. Then one open-ended "low-*" request fetches the rest,
                // and the loop ends.
                bool bEndOfMultiValueAttribute = false;
                string strLargeAttribute = null;

                do // the value range chunk retrieval loop
                {
                    if (!bUseWildcardLimiter)
                    {
                        strLargeAttribute = string.Format("member;range={0}-{1}", iRangeLow, iRangeHigh);
                    }
                    else
                    {
                        strLargeAttribute = string.Format("member;range={0}-*", iRangeLow);
                    }

                    deSearch.PropertiesToLoad.Clear();
                    // Only the ranged member attribute is requested, so the result carries just
                    // that chunk. The returned name is compared with the requested string below.
                    deSearch.PropertiesToLoad.Add(strLargeAttribute);

                    SearchResult sr = deSearch.FindOne();

                    foreach (string attributeName in sr.Properties.PropertyNames)
                    {
                        vLog(RoutineName, "Atribute: " + attributeName);
                    }

                    // Step 2. Evaluate if data was returned.
                    if (sr.Properties.Contains(strLargeAttribute))
                    {
                        foreach (Object member in sr.Properties[strLargeAttribute])
                        {
                            // Values that are not strings are logged and skipped, so only DN
                            // strings reach hrGetMember.
                            if( !member.GetType().Equals(typeof(String)) )
                            {
                                vLog(RoutineName, "Unexpected attribute value type: " + member.GetType());
                                continue;
                            }

                            string strMemberDN = member.ToString();
                            vLog(RoutineName, "Member ADDN: " + strMemberDN);

                            // Step 3. Evaluate Legacy Exchange Active Directory branch for mail enabled address.
                            // Recursive (mostly) lookup begins!
                            hr = hrGetMember(strMemberDN, ref aGroups);
                        }

                        // The open-ended request returns everything left, so one successful
                        // wildcard pass finishes the attribute.
                        if( bUseWildcardLimiter )
                        {
                            // We are using the wildcard limiter now,
                            // so the data retrieval must be complete and we
                            // can exit.
                            bEndOfMultiValueAttribute = true;
                        }
                    }
                    else
                    {
                        // iRangeLow is not advanced on this pass, so the wildcard request starts
                        // at the first value not yet read.
                        if (!bUseWildcardLimiter)
                        {
                            // The bounded range returned no entries, so fetch
                            // the remaining records with the wildcard range.
                            bUseWildcardLimiter = true;
                        }
                        else
                        {
                            // Nothing under the open-ended name either, for example when the entry
                            // has no members, so there is nothing more to read.
                            bEndOfMultiValueAttribute = true;
                            break;
                        }
                    }

                    // Only bounded passes move the window. Wildcard passes keep iRangeLow so the
                    // "low-*" request covers the unread tail.
                    if (!bUseWildcardLimiter)
                    {
                        iRangeLow = iRangeHigh + 1;
                        iRangeHigh = iRangeLow + (iRangeWindow - 1);
                    }
                
                } while (!bEndOfMultiValueAttribute);
                deSearch.Dispose();

            }
            catch (System.Exception ex)
            {
                vLog(RoutineName, "Exception. More information:  " + ex.Message);
                hr = 501;
            }

            vLog(RoutineName, "Exit. Outcome: " + hr);
            return hr;
        }

        /// <summary>
        /// Expands a group DN, including nested groups, into a list of SIP-enabled users. It runs
        /// hrLookupMembers with a fresh visited list, then moves everything gathered in aMemberList
        /// into aRecipients. aRecipients is null only when the run was aborted by an exception in
        /// this method. A non-zero hr from hrLookupMembers still yields the partial list.
        /// </summary>
        public static int hrLookupDnMembers(string strDN,
                                            out List<CRecipient> aRecipients)
        {
            string RoutineName = "hrLookupDnMembers";
            int hr = 0;
            bool bAborted = false;

            vLog(RoutineName, "Entry.");

            aRecipients = null;

            try
            {
                vLog(RoutineName, "Group DN: " + strDN);

                // Caches the default naming context root once per process in _deRoot.
                if (_deRoot == null)
                {
                    DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE");
                    string strDefaultNamingContext = rootDse.Properties["defaultNamingContext"][0].ToString();
                    _deRoot = new DirectoryEntry("LDAP://" + strDefaultNamingContext);
                }
            }
            catch (System.Exception ex)
            {
                vLog(RoutineName, "Failed to perform AD lookup. Exception. More information: " + ex.Message);
                hr = 500;

                bAborted = true;

            }

            if (!bAborted)
            {
                DirectoryEntry deGroup = new DirectoryEntry("LDAP://" + strDN);
                try
                {
                    // A new visited-group list for each call, so groups expanded in an earlier
                    // call are walked again here.
                    List<string> aGroups = new List<string>();
                    hr = hrLookupMembers(deGroup, ref aGroups);
                    if (hr != 0)
                    {
                        vLog(RoutineName, "Failed to get members.");
                    }
                }
                catch (System.Exception ex)
                {
                    vLog(RoutineName, "Failed to perform AD lookup. Exception. More information: " + ex.Message);
                    hr = 500;

                    bAborted = true;
                }
            }

            if (!bAborted)
            {
                // The count is known ahead of time, so the list is created at its final size.
                aRecipients = new List<CRecipient>(aMemberList.Count);
                vLog(RoutineName, "Member count: " + aMemberList.Count);

                aRecipients.AddRange(aMemberList.Values);

                // Clearing after the copy leaves aMemberList empty for the next expansion. Without
                // it, members from this group would appear in the next result.
                aMemberList.Clear();
            }

            vLog(RoutineName, "Exit. Outcome: " + hr);
            return hr;
        }


        #endregion

        #region Exchange Client Access Role Operations

        /// <summary>
        /// Lists the internal host name of every OWA virtual directory under the Exchange
        /// configuration container. A null is added for any object whose host name is missing or
        /// has more than one value. Errors are logged, and 0 is still returned with whatever was
        /// gathered.
        /// </summary>
        public static int hrGetExchangeServerClientAccessServers(out List<string> aCas)
        {
            int hr = 0;

            aCas = new List<string>();

            try
            {
                using (DirectorySearcher deSearch = new DirectorySearcher
                        (_deExRootConfig,
                         "(objectClass=msExchOWAVirtualDirectory)"))
                {
                    // Paging lets the search return more virtual directories than a single server
                    // response would hold.
                    deSearch.PageSize = 1000;
                    deSearch.PropertiesToLoad.Clear();
                    deSearch.PropertiesToLoad.Add("msExchInternalHostName"); // Server URL FQDN


                    SearchResultCollection src = deSearch.FindAll();

                    if (src != null)
                    {
                        foreach (SearchResult sr in src)
                        {
                            string strCasUrl = strGetAdProperty(sr, "msExchInternalHostName");

                            aCas.Add(strCasUrl);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                vLog("hrGetExchangeServerClientAccessServers", " Failed to lookup Exchange client access service (CAS) URLs. " +
                                "Exception. More information: " + ex.Message);
            }

            return hr;

        }

        #endregion
          
        #region RTC Pools

        /// <summary>
        /// Reads a fixed set of attributes from the pool entry CN=&lt;pool&gt;,CN=Pools under the
        /// RTC configuration container. Each output is null unless the attribute has exactly one
        /// value. hr is the container lookup's result unless an exception raises it to 500.
        /// </summary>
        public static int hrGetRtcPool(string strPoolName, 
                                       out string strPoolBackEnd,
                                       out string strPoolDomainFQDN,
                                       out string strPoolFunctionality,
                                       out string strPoolType,
                                       out string strPoolVersion,
                                       out string strWhenCreated)
        {
            string RoutineName = "hrGetRtcPool";
            int hr = 0;

            strPoolBackEnd = null;
            strPoolDomainFQDN = null;
            strPoolFunctionality = null;
            strPoolType = null;
            strPoolVersion = null;
            strWhenCreated = null;

            try
            {
                hr = hrGetImRootConfigContainer();

                using (DirectoryEntry de = new DirectoryEntry("LDAP://CN=" + strPoolName + ",CN=Pools," + _deImRootConfig.Path.Substring(7)))
                {
                    strPoolBackEnd = strGetAdProperty(de, "msRTCSIP-BackEndServer");
                    strPoolDomainFQDN = strGetAdProperty(de, "msRTCSIP-PoolDomainFQDN");
                    strPoolFunctionality = strGetAdProperty(de, "msRTCSIP-PoolFunctionality");
                    strPoolType = strGetAdProperty(de, "msRTCSIP-PoolType");
                    strPoolVersion = strGetAdProperty(de, "msRTCSIP-PoolVersion");
                    strWhenCreated = strGetAdProperty(de, "whenCreated");
                }

            }
            catch (System.Exception ex)
            {
                vLog(RoutineName, " Exception. More information: " + ex.Message);
                hr = 500;
            }

            return hr;
        }

        #endregion

        #region RTC Trusted Application

        /// <summary>
        /// Returns the first value of a property as a string, or null when the property is absent
        /// or the read throws. Unlike strGetAdProperty, it accepts multi-valued attributes.
        /// </summary>
        private static string strADProp(DirectoryEntry objDirectoryEntry,
                                        string strPropName)
        {
            string strOutput = null;
            try
            {

                strOutput = objDirectoryEntry.Properties[strPropName][0].ToString();

            }
            catch (System.Exception)
            {
                // Silently fail.
            }
            return strOutput;


        }

        /// <summary>
        /// Removes this host's trusted application entry in two phases. Phase 1 deletes the
        /// msRTCSIP-TrustedService entry whose service type matches strAppName, ignoring case, and
        /// whose server FQDN is this host's FQDN, then records its DN. A failure there returns 506
        /// at once. Phase 2 deletes every application contact whose destination equals that DN.
        /// Phase 2 failures give 505.
        /// </summary>
        public static int hrRemoveTrustedApplication(string strAppName)
        {
            int hr = 0;

            string strDistinguisedName = null;

            try
            {
                vLog("hrRemoveTrustedApplication", "Trusted Application Name: " + strAppName);
                string strHostName = Dns.GetHostName();
                string strDomainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                // The FQDN is built from the host name and the IP domain suffix, for example
                // "srv1" and "corp.example" give "srv1.corp.example". It is compared with
                // msRTCSIP-TrustedServerFQDN without regard to case.
                string strHostFQDN = strHostName + "." + strDomainName;

                vLog("hrRemoveTrustedApplication", "            HostFQDN: " + strHostFQDN);

                // The result is ignored. _deImRootConfig only has to be non-null for the search
                // that follows.
                hrGetImRootConfigContainer();

                vLog("hrRemoveTrustedApplication", "           Container: " + _deImRootConfig.Path);

                DirectorySearcher deSearch = new DirectorySearcher(
                        _deImRootConfig,
                        "(objectClass=msRTCSIP-TrustedService)");

                int iCount = 0;
                SearchResultCollection results = deSearch.FindAll();
                vLog("hrRemoveTrustedApplication", "Number of (globally) trusted applications in this AD domain: " + results.Count);
                foreach (SearchResult child in results)
                {
                    DirectoryEntry de = child.GetDirectoryEntry();
                    iCount++;
                    // The D2 format pads the counter to two digits, for example 01, so the
                    // numbered log blocks line up.
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "  ApplicationName: " + strADProp(de, "msRTCSIP-TrustedServiceType"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "            AD DN: " + strADProp(de, "distinguishedName"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "     When Created: " + strADProp(de, "whenCreated"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "     When Changed: " + strADProp(de, "whenChanged"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "       ServerFQDN: " + strADProp(de, "msRTCSIP-TrustedServerFQDN"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "          Version: " + strADProp(de, "msRTCSIP-TrustedServerVersion"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "            Flags: " + strADProp(de, "msRTCSIP-TrustedServiceFlags"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + " TCP Service Port: " + strADProp(de, "msRTCSIP-TrustedServicePort"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "         Routable: " + strADProp(de, "msRTCSIP-Routable"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "    RoutingPoolDN: " + strADProp(de, "msRTCSIP-RoutingPoolDN"));
                    vLog("hrRemoveTrustedApplication", "");
                    if (strADProp(de, "msRTCSIP-TrustedServiceType").ToLower() == strAppName.ToLower())
                    {
                        vLog("hrRemoveTrustedApplication", "Found Trusted Application with name of '" + strAppName + "'");

                        // Matching on both service type and host means an application of the same
                        // type registered by another server is left in place.
                        if (strADProp(de, "msRTCSIP-TrustedServerFQDN").ToLower() == strHostFQDN.ToLower())
                        {
                            vLog("hrRemoveTrustedApplication", "About to remove AD branch");
                            strDistinguisedName = strADProp(de, "distinguishedName");
                            try
                            {
                                // DeleteTree removes the entry along with any child objects.
                                de.DeleteTree();
                            }
                            catch(Exception ex)
                            {
                                vLog("hrRemoveTrustedApplication", "Failed to remove trusted application.");
                                // The exception is rethrown so the outer catch returns 506, and
                                // phase 2 is not run.
                                throw ex;                                
                            }
                            vLog("hrRemoveTrustedApplication", "Remove AD branch - done");
                            // Only the first matching entry is deleted, and strDistinguisedName
                            // holds its DN for phase 2.
                            break;
                        }
                    }
                }
                results.Dispose();
                deSearch.Dispose();
            }
            catch (System.Exception ex)
            {
                hr = 506;
                vLog("hrRemoveTrustedApplication", "Exception. More information: " + ex.Message);
                return hr;
            }

            //  Cleanup contacts that refer to the Trusted Application.
            try
            {
                // The FQDN is recomputed here, but phase 2 matches contacts only by the DN
                // recorded in phase 1.
                string strHostName = Dns.GetHostName();
                string strDomainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string strHostFQDN = strHostName + "." + strDomainName;

                vLog("hrRemoveTrustedApplication", "            HostFQDN: " + strHostFQDN);
                vLog("hrRemoveTrustedApplication", "           Container: " + _deImRootConfig.Path);

                DirectoryEntry deParent = null;
                // The contacts container is found by a case-insensitive prefix test on each
                // child's path under the RTC container. The loop stops at the first match.
                foreach(DirectoryEntry child in _deImRootConfig.Children)
                {
                    string strPath = child.Path.ToLower();
                    if( strPath.StartsWith("ldap://cn=application contacts") )
                    {
                        // Found it.
                        deParent = child;
                        break;
                    }
                }

                // Only contact objects that have an application destination are returned. If no
                // container matched, deParent is still null when passed as the search root.
                DirectorySearcher deSearch = new DirectorySearcher(
                    deParent,
                    "(&(msRTCSIP-ApplicationDestination=*)(objectClass=contact))");

                int iCount = 0;
                SearchResultCollection results = deSearch.FindAll();
                vLog("hrRemoveTrustedApplication", "Number of (globally) trusted contacts in this AD domain: " + results.Count);
                foreach (SearchResult child in results)
                {
                    DirectoryEntry de = child.GetDirectoryEntry();
                    iCount++;
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "      PrimaryUserAddress: " + strADProp(de, "msRTCSIP-PrimaryUserAddress"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "  ApplicationDestination: " + strADProp(de, "msRTCSIP-ApplicationDestination"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "                   AD DN: " + strADProp(de, "distinguishedName"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "            When Created: " + strADProp(de, "whenCreated"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "            When Changed: " + strADProp(de, "whenChanged"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "      ApplicationOptions: " + strADProp(de, "msRTCSIP-ApplicationOptions"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "        ArchivingEnabled: " + strADProp(de, "msRTCSIP-ArchivingEnabled"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "       FederationEnabled: " + strADProp(de, "msRTCSIP-FederationEnabled"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "   InternetAccessEnabled: " + strADProp(de, "msRTCSIP-InternetAccessEnabled"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "             RTCSIP-Line: " + strADProp(de, "msRTCSIP-Line"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "             OptionFlags: " + strADProp(de, "msRTCSIP-OptionFlags"));
                    vLog("hrRemoveTrustedApplication", iCount.ToString("D2") + "       PrimaryHomeServer: " + strADProp(de, "msRTCSIP-PrimaryHomeServer"));
                    vLog("hrRemoveTrustedApplication", "");

                    // The comparison is exact and case-sensitive. If phase 1 deleted nothing,
                    // strDistinguisedName is null and no contact is removed.
                    if (strADProp(de, "msRTCSIP-ApplicationDestination") == strDistinguisedName)
                    {
                        vLog("hrRemoveTrustedApplication", "Remove trusted service.");
                        de.DeleteTree();
                    }
                }
                results.Dispose();
                deSearch.Dispose();
            }
            catch (System.Exception ex)
            {
                hr = 505;
                vLog("hrRemoveTrustedApplication", "Exception. More information: " + ex.Message);
            }

            return hr;
        }
        #endregion

        #region Cache

        /// <summary>
        /// Domain root entry cached by hrGetImRootConfigContainer.
        /// </summary>
        public static DirectoryEntry _deImRoot = null;
        /// <summary>
        /// RTC Service container kept by hrGetImRootConfigContainer. Its being non-null is what
        /// stops that method from looking again. It is the search root for the SIP domain, pool and
        /// trusted application code.
        /// </summary>
        public static DirectoryEntry _deImRootConfig = null;
        /// <summary>
        /// Domain root cached by hrGetExConfigContainer and used as the search root for mailboxes.
        /// </summary>
        public static DirectoryEntry _deExRoot = null;
        /// <summary>
        /// Exchange configuration container cached by hrGetExConfigContainer. It is the search root
        /// for database, server and client access lookups.
        /// </summary>
        public static DirectoryEntry _deExRootConfig = null;
        /// <summary>
        /// Default naming context root, cached the first time hrLookupDnMembers runs.
        /// </summary>
        public static DirectoryEntry _deRoot = null;

        #endregion
    }
}
