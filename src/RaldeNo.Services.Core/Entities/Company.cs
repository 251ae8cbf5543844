/*
 * Company loaded by CompanyRepository.GetById at startup. Its IntegrationConfiguration decides
 * which controller CreateController builds; when it is null, no controller is created.
 */
namespace RaldeNo.Services.Core.Entities
{
    public class Company
    {
        public int Id { get; set; }

        public bool EnableAccountStatement { get; set; }

        public bool PreCheckinModuleEnabled { get; set; }

        public bool PreCheckinAutomaticInvitesEnabled { get; set; }

        public IntegrationConfiguration IntegrationConfiguration { get; set; }

        public MikrotikConfiguration MikrotikConfiguration { get; set; }
    }

    public class MikrotikConfiguration
    {
        public string Ip { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }
    }
}
