/*
 * Refreshes a company's account statement by choosing a source for its configured PMS, reading the
 * statement from it and passing the result to the repository's Update. Checkin, CmNet, SqlServer
 * and LotusApi have sources. TotvsCm and any other value leave the source null, so nothing is read
 * or updated.
 */
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Integration.AccountStatementSources;
using StructureMap;

namespace RaldeNo.Services.Integrator.Services
{
    public class AccountStatementService
    {
        private Company _company;
        private IAccountStatementRepository _accountStatementRepository;

        /// <summary>
        /// Resolves the repository from the StructureMap ObjectFactory container; the second
        /// constructor takes it explicitly.
        /// </summary>
        public AccountStatementService(Company company)
            : this(company, ObjectFactory.GetInstance<IAccountStatementRepository>())
        { }

        public AccountStatementService(Company company, IAccountStatementRepository accountStatementRepository)
        {
            _company = company;
            _accountStatementRepository = accountStatementRepository;
        }

        public void UpdatedAccountStatement()
        {
            IAccountStatementSource accountStatementSource = null;

            switch (_company.IntegrationConfiguration.Pms)
            {
                case IntegrationPms.Checkin:
                    accountStatementSource = new CheckinAccountStatementSource(_company);
                    break;
                case IntegrationPms.CmNet:
                    accountStatementSource = new CmNetAccountStatementSource(_company);
                    break;
                case IntegrationPms.SqlServer:
                    accountStatementSource = new SqlServerAccountStatement(_company);
                    break;
                case IntegrationPms.LotusApi:
                    accountStatementSource = new LotusApiAccountStatementSource(_company);
                    break;
                case IntegrationPms.TotvsCm:
                    break;
            }

            // The source is disposed in the finally even when Get or Update throws; the exception
            // itself still reaches the caller.
            try
            {
                if (accountStatementSource != null)
                {
                    _accountStatementRepository.Update(accountStatementSource.Get());
                }
            }
            finally
            {
                if (accountStatementSource != null)
                {
                    accountStatementSource.Dispose();
                }
            }
        }
    }
}
