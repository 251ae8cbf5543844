/*
 * REST implementation of ICompanyRepository. GetById uses the id it is given, while both status
 * calls use the credential's company id. Enums are serialised with Newtonsoft's default numeric
 * form, so Error with PmsFolderUnavailable is sent as Status 2 and MessageCode 3.
 */
using RaldeNo.Services.Core.Entities;
using RestSharp;

namespace RaldeNo.Services.Core.Repositories
{
    public class CompanyRepository : Repository, ICompanyRepository
    {
        public CompanyRepository()
        {
        }

        public CompanyRepository(InternalApiCredential credential)
            : base(credential)
        {
        }

        public Company GetById(int companyId)
        {
            return Get<Company>(string.Format(InternalApiRoutes.Company, companyId));
        }

        public void UpdateIntegrationServiceStatus(string version)
        {
            Send(string.Format(InternalApiRoutes.IntegrationServiceStatus, Credential.CompanyId), Method.POST,
                new { Version = version });
        }

        public void UpdatePmsCommunicationStatus(PmsCommunicationStatus status, PmsCommunicationMessageCode messageCode)
        {
            Send(string.Format(InternalApiRoutes.PmsCommunicationStatus, Credential.CompanyId), Method.POST,
                new { Status = status, MessageCode = messageCode });
        }
    }
}
