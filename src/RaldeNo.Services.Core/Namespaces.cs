// Namespaces que arquivos do Integrator importam sem usar nenhum tipo deles.
namespace RaldeNo.Services.Core.Controllers
{
}

namespace RaldeNo.Integration.Service.Integration.Helpers
{
}

namespace RaldeNo.Integration.Service.Integration.Cinnamon
{
}
