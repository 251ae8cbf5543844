namespace RaldeNo.Services.Core.Repositories
{
    /// <summary>
    /// Caminhos da API interna do servidor web usados pelos repositórios (relativos à BaseUrl,
    /// autenticação HTTP Basic com o id da empresa e a senha).
    /// </summary>
    public static class InternalApiRoutes
    {
        public const string Company = "api/integration/companies/{0}";
        public const string IntegrationServiceStatus = "api/integration/companies/{0}/integration-service-status";
        public const string PmsCommunicationStatus = "api/integration/companies/{0}/pms-communication-status";
        public const string CurrentAccesses = "api/integration/accesses/current";
        public const string CurrentAccessesForLogin = "api/integration/accesses/current?login={0}";
        public const string ActiveAccessesByApartment = "api/integration/accesses/active?apartment={0}";
        public const string Accesses = "api/integration/accesses";
        public const string Access = "api/integration/accesses/{0}";
        public const string CloseAccess = "api/integration/accesses/{0}/close";
        public const string AccountStatements = "api/integration/account-statements";
    }
}
