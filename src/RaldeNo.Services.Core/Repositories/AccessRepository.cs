/*
 * REST implementation of IAccessRepository. Each operation maps to one InternalApiRoutes path, and
 * bodies go out as JSON through Repository, so a transport failure or any status other than 200
 * throws ApplicationException.
 */
using System;
using System.Collections.Generic;
using RaldeNo.Services.Core.Entities;
using RestSharp;

namespace RaldeNo.Services.Core.Repositories
{
    public class AccessRepository : Repository, IAccessRepository
    {
        /// <summary>
        /// Reads the credential from ApplicationBootStrapper, so it must be called after Configure.
        /// </summary>
        public AccessRepository()
        {
        }

        public AccessRepository(InternalApiCredential credential)
            : base(credential)
        {
        }

        public void Add(Access access)
        {
            Send(InternalApiRoutes.Accesses, Method.POST, access);
        }

        public void Update(Access access)
        {
            Send(string.Format(InternalApiRoutes.Access, access.Id), Method.PUT, access);
        }

        public void Close(int id)
        {
            // Posts without a body; only the id in the path identifies the access.
            Send(string.Format(InternalApiRoutes.CloseAccess, id), Method.POST, null);
        }

        public List<Access> GetActiveByApartment(int apartment)
        {
            return Get<List<Access>>(string.Format(InternalApiRoutes.ActiveAccessesByApartment, apartment));
        }

        public IEnumerable<Access> GetCurrentAccesses()
        {
            return Get<List<Access>>(InternalApiRoutes.CurrentAccesses);
        }

        public IEnumerable<Access> GetCurrentAccessesForLogin(string login)
        {
            // A null login is sent as empty, and the value is escaped, so "a b" becomes
            // login=a%20b.
            return Get<List<Access>>(string.Format(InternalApiRoutes.CurrentAccessesForLogin, Uri.EscapeDataString(login ?? string.Empty)));
        }
    }
}
