/*
 * Applies a guest-data change to the room's active accesses. It finds them by room number,
 * rewrites the end date and guest name and, for name-based login or password types, the
 * credentials, then saves each access. When the integrator mode runs Mikrotik and the room has
 * exactly one access whose credentials changed, the router user is removed. Any exception marks
 * the result as failed, and the Mikrotik connection is finalized at the end if one is open.
 */
using System;
using System.Text.RegularExpressions;
using RaldeNo.Integration.Service.Integration.Entities;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Integration.Service.Mikrotik;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using StructureMap;

namespace RaldeNo.Integration.Service.Integration.Processors
{
    public class AltProcessor : IntegrationProcessor, IIntegrationProcessor
    {
        #region IIntegrationProcessor Members

        public Services.Core.ExecutionResult Execute(Entities.IntegrationEntity entity, string line)
        {
            var result = new Services.Core.ExecutionResult();
            IMikrotikService mikrotikProvider = null;

            var company = ApplicationBootStrapper.Company;

            try
            {
                var altEntity = (AltEntity)entity;
                // Takes the first run of digits in the room text, so "A-102" gives 102. A room
                // with no digits makes Convert.ToInt32 throw, and the catch turns that into a
                // failed result.
                var apt = Convert.ToInt32(Regex.Match(altEntity.Apto, @"\d+").Value);
                var runMikrotik = IntegratorModePolicy.RunsMikrotik(ApplicationBootStrapper.IntegratorMode);
                if (runMikrotik)
                    mikrotikProvider = MikrotikFactory.GetInstance();
                var accessRepository = ObjectFactory.GetInstance<IAccessRepository>();
                var accesses = accessRepository.GetActiveByApartment(apt);

                // When multiple check-in is allowed and the room has more than one access, only
                // the access whose guest name equals the new full name is changed.
                foreach (var accessDb in accesses)
                {
                    // Não faz nada caso Checkins Multiplos na que outro hóspede tenha feito checkin nesta mesma UH.
                    if (company.IntegrationConfiguration.AllowMultipleCheckin && accessDb.GuestName != altEntity.NomeCompleto && accesses.Count > 1)
                        continue;

                    // The login is recorded before it may be replaced below, so the result holds
                    // the old value.
                    result.AddLogin(accessDb.Login);
                    accessDb.EndDate = altEntity.DataSaida;
                    accessDb.GuestName = altEntity.NomeCompleto;

                    var oldLogin = accessDb.Login;
                    var oldPassword = accessDb.Password;

                    // Only name-based types regenerate credentials; code, apartment and random
                    // types keep the stored login and password. The login switch has no FullName
                    // case, so that setting leaves the login unchanged.
                    switch (company.IntegrationConfiguration.LoginType)
                    {
                        case LoginPasswordType.FirstName:
                            accessDb.Login = altEntity.NomeHospede.ToLower();
                            break;

                        case LoginPasswordType.LastName:
                            accessDb.Login = altEntity.SobreNomeHospede.ToLower();
                            break;

                        default:
                            //Codigo ou Apartamento
                            break;
                    }

                    switch (company.IntegrationConfiguration.PasswordType)
                    {
                        case LoginPasswordType.FirstName:
                            accessDb.Password = altEntity.NomeHospede.ToLower();
                            break;

                        case LoginPasswordType.LastName:
                            accessDb.Password = altEntity.SobreNomeHospede.ToLower();
                            break;

                        case LoginPasswordType.FullName:
                            accessDb.Password = altEntity.NomeCompleto.ToLower();
                            break;

                        default:
                            //Codigo ou Apartamento
                            break;
                    }

                    // A departure date with no time part, that is midnight, gets the configured
                    // EndTime added. With an EndTime of 12:00 the access ends at noon of that day.
                    if (accessDb.EndDate.TimeOfDay.TotalMilliseconds <= 0)
                        accessDb.EndDate = accessDb.EndDate.Add(company.IntegrationConfiguration.EndTime);

                    if (runMikrotik)
                    {
                        // The router user is removed only when the room has a single access and
                        // its login or password changed.
                        if (accesses.Count == 1 && (oldLogin != accessDb.Login || oldPassword != accessDb.Password))
                        {
                            mikrotikProvider.Initialize();
                            mikrotikProvider.RemoveUser(accessDb.MikrotikLogin);
                        }
                    }

                    // Each access is saved as soon as it is changed, so an exception partway
                    // through the loop leaves the earlier accesses updated.
                    accessRepository.Update(accessDb);
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Error = ex;
            }
            finally
            {
                // This runs even after an exception. A provider exists only when the mode runs
                // Mikrotik.
                if (mikrotikProvider != null && mikrotikProvider.IsConnected())
                    mikrotikProvider.Finalize();
            }
            return result;
        }

        #endregion IIntegrationProcessor Members
    }
}
