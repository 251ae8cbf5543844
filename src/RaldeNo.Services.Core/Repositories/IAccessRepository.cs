/*
 * Contracts that Program.Configure binds to the REST repositories in ObjectFactory. They declare
 * no failure mode, but the implementations in this code throw ApplicationException on a failed
 * call.
 */
using System.Collections.Generic;
using RaldeNo.Services.Core.Entities;

namespace RaldeNo.Services.Core.Repositories
{
    public interface IAccessRepository
    {
        void Add(Access access);

        void Update(Access access);

        void Close(int id);

        List<Access> GetActiveByApartment(int apartment);

        IEnumerable<Access> GetCurrentAccesses();

        IEnumerable<Access> GetCurrentAccessesForLogin(string login);
    }

    public interface IAccountStatementRepository
    {
        void Update(List<AccountStatement> statements);
    }

    public interface ICompanyRepository
    {
        Company GetById(int companyId);

        void UpdateIntegrationServiceStatus(string version);

        void UpdatePmsCommunicationStatus(PmsCommunicationStatus status, PmsCommunicationMessageCode messageCode);
    }
}
