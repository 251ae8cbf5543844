/*
 * Contract with a single Initialize method and no other members.
 */
using RaldeNo.Integration.Service.Integration.Managers;

namespace RaldeNo.Integration.Service.Integration.Interfaces
{
    public interface IIntegratorController
    {
        void Initialize();
    }
}
