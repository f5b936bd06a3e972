using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using Quatefen.SharePoint.Enums;
using Quatefen.SharePoint.QuatefenCode;
using Quatefen.SharePoint.Quatefen;
using Quatefen.SharePoint.Models;

namespace Quatefen.SharePoint.Common
{
    /// <summary>
    /// Process-wide cache of public-key identities keyed by email, plus a shared list of emails
    /// still waiting for their public keys from the key service.
    /// </summary>
    public static class GMemoryCache
    {
        static MemoryCache cache;

        /// <summary>
        /// Shared by every request and accessed under a lock on the list; entries are only taken out once
        /// their identity is added to the cache.
        /// </summary>
        static List<string> lstEmailsToFetch;

        static GMemoryCache()
        {
            cache = MemoryCache.Default;
            lstEmailsToFetch = new List<string>();
        }

        /// <summary>
        /// This function gets called when loading people pickers in New item and Edit item screen.<br/>
        /// It saves QuatefenIdentityEssential objects in cache and after that fetches Public keys for the users whose public keys were not available either in cache or in disk<br/>
        /// After that it saves public key of the fetched users in Session and in cache
        /// </summary>
        /// <param name="strSiteTitle"></param>
        /// <param name="lstUnionUsers"></param>
        /// <param name="lstUnregisteredQuatefenUsers"></param>
        /// <returns></returns>
        public static bool fnUpdateCache(string strSiteTitle, string strCurrentUserEmail, List<string> lstUnionUsers, out List<string> lstUnregisteredQuatefenUsers)
        {
            lstUnregisteredQuatefenUsers = new List<string>();
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Updating cache of QuatefenIdentityEssentials");
                bool bFetchSucceeded = true;
                if (lstUnionUsers != null && lstUnionUsers.Count > 0)
                {
                    foreach (string strUser in lstUnionUsers)
                    {
                        // The cache key is the email exactly as given, so the same address with
                        // different casing is a separate entry.
                        if (!cache.Contains(strUser))
                        {
                            // Try to fill QuatefenIdentityEssential object from Public
                            QuatefenIdentityEssentials quatefenIdentity = new QuatefenIdentityEssentials(strUser, strSiteTitle, QuatefenIdentityLoad.PublicKey);

                            // Does it have publickey? That means it was in Physical location
                            // If not, then add it in cache to fetch its publickey from server
                            if (quatefenIdentity.fnIsPublicKeyLoaded())
                            {
                                fnAddToCache(quatefenIdentity, strSiteTitle);
                            }
                            else
                            {
                                lock (lstEmailsToFetch)
                                {
                                    if (!lstEmailsToFetch.Contains(strUser, StringComparer.InvariantCultureIgnoreCase))
                                    {
                                        lstEmailsToFetch.Add(strUser);
                                    }
                                }
                            }
                        }
                    }
                }
                // The fetch also covers emails left pending by earlier calls, not just the users
                // passed in this time.
                lock (lstEmailsToFetch)
                {
                    if (lstEmailsToFetch != null && lstEmailsToFetch.Count > 0)
                    {
                        // When nothing needs fetching the out list stays empty and the result is true.
                        bFetchSucceeded = fnFetch(strSiteTitle, strCurrentUserEmail, out lstUnregisteredQuatefenUsers);
                    }
                }
                return bFetchSucceeded;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                return false;
            }
        }

        /// <summary>
        /// It tries to find if the QuatefenIdentityEssential object for provided key exists in memory<br />
        /// If not then try to look up for it disk<br />
        /// If object is present on disk then copy that object to memory and return the same<br />
        /// If object is not on disk then it will return null
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static QuatefenIdentityEssentials fnGetItem(string strKey, string strSiteTitle)
        {
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, string.Format("Trying to retrieve QuatefenIdentityEssential of {0}.", strKey));
                // The cast throws if another type is cached under the same key; the catch then
                // returns null.
                QuatefenIdentityEssentials quatefenIdentity = (QuatefenIdentityEssentials)cache.Get(strKey);
                if (quatefenIdentity == null)
                {
                    quatefenIdentity = new QuatefenIdentityEssentials(strKey, strSiteTitle, QuatefenIdentityLoad.PublicKey);
                    if (quatefenIdentity.fnIsPublicKeyLoaded())
                    {
                        fnAddToCache(quatefenIdentity, strSiteTitle);
                        return quatefenIdentity;
                    }
                }
                else
                {
                    return quatefenIdentity;
                }
                return null;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                return null;
            }
        }

        /// <summary>
        /// This function fetches public keys of users provided in function <b>fnUpdateCache</b>
        /// </summary>
        /// <param name="strSiteTitle"></param>
        private static bool fnFetch(string strSiteTitle, string strCurrentUserEmail, out List<string> lstUnregisteredQuatefenUsers)
        {
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Fetching Public keys of users missing from cache and disk.");
                // Requests every pending email in a single call to the key service.
                List<QuatefenIdentityEssentials> lstFetchedIdentities = IdentityManager.GetIdentityManager().fnGetQuatefenUsersEncryptionKeys(strSiteTitle, lstEmailsToFetch, strCurrentUserEmail, out lstUnregisteredQuatefenUsers);
                if (lstFetchedIdentities != null && lstFetchedIdentities.Count > 0)
                {
                    foreach (QuatefenIdentityEssentials quatefenIdentity in lstFetchedIdentities)
                    {
                        // Each fetched public key is saved to the session under "EKLIST" for that
                        // email before it is cached.
                        string sXmlForKeys = SessionManager.fnGetXmlForKeys(new List<string>() { quatefenIdentity.fnGetPublickey() }, quatefenIdentity.Email, QuatefenIdentityLoad.PublicKey, strSiteTitle);
                        SessionManager.fnSaveSessionData("EKLIST", sXmlForKeys, quatefenIdentity.Email, strSiteTitle);
                        fnAddToCache(quatefenIdentity, strSiteTitle);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                lstUnregisteredQuatefenUsers = null;
                return false;
            }
        }

        /// <summary>
        /// It adds provided QuatefenIdentityEssential object to cache
        /// </summary>
        /// <param name="quatefenIdentity"></param>
        private static void fnAddToCache(QuatefenIdentityEssentials quatefenIdentity, string strSiteTitle)
        {
            try
            {
                if (quatefenIdentity != null)
                {
                    LogHelper.fnLogInfo(strSiteTitle, "Adding QuatefenIdentityEssential object to cache.");
                    CacheItem item = new CacheItem(quatefenIdentity.Email, quatefenIdentity);
                    CacheItemPolicy policy = new CacheItemPolicy();
                    // A sliding expiration keeps frequently used identities cached; one unused for
                    // an hour is evicted and loaded again on the next request.
                    policy.SlidingExpiration = TimeSpan.FromHours(1);
                    // MemoryCache.Add leaves an existing entry with the same key untouched.
                    cache.Add(item, policy);
                    lock (lstEmailsToFetch)
                    {
                        if (lstEmailsToFetch != null && lstEmailsToFetch.Count > 0 && lstEmailsToFetch.Contains(quatefenIdentity.Email, StringComparer.InvariantCultureIgnoreCase))
                        {
                            // Removed whatever its casing, as Contains matched it.
                            lstEmailsToFetch.RemoveAll(s => s.Equals(quatefenIdentity.Email, StringComparison.InvariantCultureIgnoreCase));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
            }
        }
    }
}
