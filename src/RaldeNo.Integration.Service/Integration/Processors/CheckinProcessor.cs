/*
 * Creates a guest network access from a check-in entity. It turns away past departure dates,
 * builds an Access for the room with a login and password chosen by the company's integration
 * settings, and moves a midnight end time to the configured end hour. It then checks existing
 * accesses for the same login and adds the new one. Exceptions become a failed result that carries
 * the error.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using RaldeNo.Integration.Service.Integration.Entities;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using StructureMap;

namespace RaldeNo.Integration.Service.Integration.Processors
{
    public class CheckinProcessor : IntegrationProcessor, IIntegrationProcessor
    {
        public Services.Core.ExecutionResult Execute(Entities.IntegrationEntity entity, string line)
        {
            var result = new Services.Core.ExecutionResult();
            var checkinEntity = (CheckinEntity)entity;

            var company = ApplicationBootStrapper.Company;

            // A departure before today is only logged, and no access is added; a departure dated
            // today passes. The result is returned as created, without setting Success.
            if (checkinEntity.DataSaida.Date < DateTime.Now.Date)
            {
                ErrorsLogger.Log("*ACESSO NÃO INSERIDO - Data do checkout deve ser maior que a data atual: " + line);
                return result;
            }

            try
            {
                // Takes the first digit run of the room text, so "302B" gives 302. Text with no
                // digits throws, and the catch below handles it.
                var apt = Convert.ToInt32(Regex.Match(checkinEntity.Apto, @"\d+").Value);
                var accessRepository = ObjectFactory.GetInstance<IAccessRepository>();
                var access = new Services.Core.Entities.Access();
                access.ConnectionPlanId = company.IntegrationConfiguration.ConnectionPlanId;
                access.Status = Status.Enable;
                access.Apartment = apt;
                access.EndDate = checkinEntity.DataSaida;
                access.GuestName = checkinEntity.NomeCompleto;

                // Unknown types fall back to the room number for the login. FullName is not a
                // login option here, so it also gets the room number.
                switch (company.IntegrationConfiguration.LoginType)
                {
                    case LoginPasswordType.Random:
                        // KeyRandom gives a four-digit number between 1111 and 9998.
                        access.Login = KeyRandom();
                        break;

                    case LoginPasswordType.Appartment:
                        access.Login = apt.ToString();
                        break;

                    case LoginPasswordType.FirstName:
                        access.Login = checkinEntity.NomeHospede.ToLower();
                        break;

                    case LoginPasswordType.LastName:
                        access.Login = checkinEntity.SobreNomeHospede.ToLower();
                        break;

                    case LoginPasswordType.Code:
                        access.Login = checkinEntity.CodigoAcesso.ToString();
                        break;

                    default:
                        access.Login = apt.ToString();
                        break;
                }

                switch (company.IntegrationConfiguration.PasswordType)
                {
                    case LoginPasswordType.Random:
                        access.Password = KeyRandom();
                        break;

                    case LoginPasswordType.Appartment:
                        access.Password = apt.ToString();
                        break;

                    case LoginPasswordType.FirstName:
                        access.Password = checkinEntity.NomeHospede.ToLower();
                        break;

                    case LoginPasswordType.LastName:
                        access.Password = checkinEntity.SobreNomeHospede.ToLower();
                        break;

                    case LoginPasswordType.Code:
                        access.Password = checkinEntity.CodigoAcesso.ToString();
                        break;

                    case LoginPasswordType.FullName:
                        access.Password = checkinEntity.NomeCompleto.ToLower();
                        break;

                    // Unmatched password types fall back to the lowercased surname.
                    default:
                        access.Password = checkinEntity.SobreNomeHospede.ToLower();
                        break;
                }

                // A midnight departure gets EndTime added, so an EndTime of 12:00 makes the access
                // expire at noon.
                if (access.EndDate.TimeOfDay.TotalMilliseconds <= 0)
                    access.EndDate = access.EndDate.Add(company.IntegrationConfiguration.EndTime);

                var accessesForLogin = accessRepository.GetCurrentAccessesForLogin(access.Login);

                // An existing current access with the same login blocks the new one unless
                // multiple check-in is allowed. Even then a matching password is refused, so two
                // guests in room 302 whose passwords are their different surnames can both get
                // login "302". A refusal sets Success to false with no Error and adds nothing.
                if (accessesForLogin != null && accessesForLogin.Any())
                {
                    if (!company.IntegrationConfiguration.AllowMultipleCheckin || accessesForLogin.Any(x => x.Password == access.Password))
                    {
                        result.Success = false;
                        return result;
                    }
                }

                accessRepository.Add(access);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Error = ex;
            }

            return result;
        }
    }
}
