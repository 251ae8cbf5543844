/*
 * Moves a guest's active accesses from one apartment to another. Execute parses both apartment
 * numbers from a MovEntity, loads the active accesses of the old apartment and, for each, sets the
 * new apartment, rewrites Login and Password when they equal the old number, and saves the access.
 * When the integrator mode runs Mikrotik, the matching Mikrotik user is fetched and changed in
 * step. A failed Mikrotik update is logged with the raw line and marks the result failed, but the
 * loop goes on with the next access.
 */
using RaldeNo.Integration.Service.Integration.Entities;
using RaldeNo.Integration.Service.Mikrotik;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using StructureMap;

namespace RaldeNo.Integration.Service.Integration.Processors
{
    public class MovProcessor : IIntegrationProcessor
    {
        public ExecutionResult Execute(IntegrationEntity entity, string line)
        {
            var result = new ExecutionResult();
            IMikrotikService mikrotik = null;

            try
            {
                var mov = (MovEntity)entity;

                int oldApto;
                // Unparsable apartment numbers return the new result untouched, without an error.
                if (!int.TryParse(mov.OldApto, out oldApto))
                    return result;


                int newApto;
                if (!int.TryParse(mov.NewApto, out newApto))
                    return result;


                var mode = ApplicationBootStrapper.IntegratorMode;
                var runMikrotik = IntegratorModePolicy.RunsMikrotik(mode);

                if (runMikrotik)
                    mikrotik = MikrotikFactory.GetInstance();

                var repository = ObjectFactory.GetInstance<IAccessRepository>();
                var accesses = repository.GetActiveByApartment(oldApto);

                foreach (Access access in accesses)
                {
                    result.AddLogin(access.Login);

                    access.Apartment = newApto;
                    dynamic user = null;

                    if (runMikrotik)
                    {
                        // Initialize is called for every access, without the IsConnected check
                        // CheckoutProcessor uses.
                        mikrotik.Initialize();
                        user = mikrotik.GetUser(access.Login);
                    }

                    //atualiza login
                    if (access.Login == oldApto.ToString())
                    {
                        // Only a login equal to the old number is rewritten: moving from 101 to
                        // 205 turns "101" into "205", while "101a" stays as it is. The Mikrotik
                        // user's name gets the same substitution when a user was found.
                        if (user != null)
                            user.name = ((string)(user.name)).Replace(oldApto.ToString(), newApto.ToString());

                        access.Login = access.Login.Replace(oldApto.ToString(), newApto.ToString());
                    }

                    //atualiza senha
                    if (access.Password == oldApto.ToString())
                    {
                        if (user != null)
                            user.password = newApto.ToString();

                        access.Password = newApto.ToString();
                    }

                    // The access is saved before the Mikrotik update, so the database keeps the
                    // new values even if that update fails.
                    repository.Update(access);

                    if (runMikrotik && user != null && !mikrotik.UpdateUser(user))
                    {
                        result.Success = false;
                        result.Error = new System.ApplicationException(mikrotik.Error);

                        ErrorsLogger.LogError(result.Error);
                        ErrorsLogger.Log("*ACESSO NÃO ATUALIZADO: " + line);
                    }
                }
            }
            catch (System.Exception e)
            {
                result.Success = false;
                result.Error = e;
            }
            finally
            {
                if (mikrotik != null && mikrotik.IsConnected())
                    mikrotik.Finalize();
            }

            return result;
        }
    }
}
