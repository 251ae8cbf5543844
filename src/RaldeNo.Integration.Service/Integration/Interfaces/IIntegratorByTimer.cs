/*
 * Contract for a component that creates, updates and deletes Access records against an
 * IMikrotikService, adds single IntegrationBaseEntity items or processes a whole list in one call
 * with a bool result, and exposes helpers for logging a typed line, generating a random key and
 * extracting a surname.
 */
using RaldeNo.Integration.Service.Mikrotik;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Entities;
using System.Collections.Generic;

namespace RaldeNo.Integration.Service.Integration.Interfaces
{
    public interface IIntegratorByTimer
    {
        object CreateUserForMikrotik(Access access);
        void LogLine(string type, string line);
        string GenerateRandomKey();
        string ExtractSurname(string surname);
        void DeleteAccess(Access access, IMikrotikService mikrotikService);
        bool AddAccess(IntegrationBaseEntity entity);
        void UpdateAccess(IntegrationBaseEntity entity, Access access, IMikrotikService mikrotikService);
        bool ProcessIntegration(List<IntegrationBaseEntity> guests);
    }
}
