/*
 * Keeps a verified cloud owner reply in memory and hands it out only while the local session that
 * stored it stays valid. Remember checks the reply and records the local session revision and a
 * service bitmask. Current rechecks authentication, revision, expiry and the bound account on
 * every call, and forgets the reply once any check fails. Callers always get copies.
 */
using System;
using Dalrarel.Access.Backups;

namespace ZenviRel.Services
{
    /// <summary>
    /// Mantiene el token de un dueño verificado únicamente durante la sesión local
    /// autenticada actual.
    /// </summary>
    public sealed class OwnerAccountSession
    {
        private readonly AppSession local;
        private readonly Func<string> boundAccount;
        private readonly Func<DateTimeOffset> clock;
        /// <summary>
        /// Held copy of the accepted reply; null means no owner is remembered.
        /// </summary>
        private CloudReply owner;
        /// <summary>
        /// Local session revision at the time of Remember; any later change makes Current forget
        /// the owner.
        /// </summary>
        private long revision;
        /// <summary>
        /// Bitmask of services granted with the owner, tested bit by bit in Current.
        /// </summary>
        private int services;
        public OwnerAccountSession(AppSession local, Func<string> boundAccount, Func<DateTimeOffset> clock = null)
        {
            this.local = local;
            this.boundAccount = boundAccount;
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        }
        public void Clear() { owner = null; services = 0; }
        public void Remember(CloudReply value, int authorizedServices = 1)
        {
            // Clearing first means a rejected reply also drops any owner remembered before.
            Clear();
            string vinculada = boundAccount();
            Guid parsed;
            if (!local.Autenticado || value == null || value.State != "verified" || !Guid.TryParseExact(value.AccountId,"N",out parsed)
                || string.IsNullOrWhiteSpace(value.Email) || string.IsNullOrWhiteSpace(value.Token)
                || value.Expires <= clock().ToUnixTimeSeconds()
                || (!string.IsNullOrEmpty(vinculada) && vinculada != value.AccountId))
                throw new InvalidOperationException("La cuenta verificada no corresponde al dueño de esta base. Se conservó su vínculo.");
            owner=Copy(value);
            revision=local.Revision;
            services=authorizedServices;
        }
        public CloudReply Current(int requiredServices = 1)
        {
            string vinculada = boundAccount();
            if (owner==null) return null;
            if (!local.Autenticado || local.Revision!=revision || owner.Expires<=clock().ToUnixTimeSeconds()
                || (!string.IsNullOrEmpty(vinculada) && vinculada != owner.AccountId)) { Clear(); return null; }
            // Missing service bits return null but keep the owner: with services 1 and
            // requiredServices 3, 1 & 3 is 1, not 3, so nothing is returned.
            if ((services&requiredServices)!=requiredServices) return null;
            return Copy(owner);
        }
        private static CloudReply Copy(CloudReply value)
        {
            return new CloudReply { AccountId = value.AccountId, Email = value.Email, Token = value.Token,
                Expires = value.Expires, State = "verified" };
        }
    }
}
