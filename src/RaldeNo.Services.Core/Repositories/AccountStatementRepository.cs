/*
 * Posts every statement in one request, so a single failing call rejects the whole list.
 */
using System.Collections.Generic;
using RaldeNo.Services.Core.Entities;
using RestSharp;

namespace RaldeNo.Services.Core.Repositories
{
    public class AccountStatementRepository : Repository, IAccountStatementRepository
    {
        public AccountStatementRepository()
        {
        }

        public AccountStatementRepository(InternalApiCredential credential)
            : base(credential)
        {
        }

        public void Update(List<AccountStatement> statements)
        {
            Send(InternalApiRoutes.AccountStatements, Method.POST, statements);
        }
    }
}
