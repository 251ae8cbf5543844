/*
 * Closes the active accesses of a checked-out apartment. Execute takes a CheckoutEntity, parses
 * its Apto and, for each active access of that apartment, records the login and closes the access,
 * directly when the integrator mode runs no Mikrotik, or only after the Mikrotik user is removed.
 * ExecuteToApto works from an apartment number and marks accesses STT_OTHER through Update instead
 * of closing them. Both open the Mikrotik connection only when the mode needs it, catch errors
 * into the ExecutionResult and finalize any open connection in finally.
 */
using RaldeNo.Integration.Service.Integration.Entities;
using RaldeNo.Integration.Service.Mikrotik;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using StructureMap;

namespace RaldeNo.Integration.Service.Integration.Processors
{
    public class CheckoutProcessor : IIntegrationProcessor
    {
        public ExecutionResult Execute(IntegrationEntity entity, string line)
        {
            var result = new ExecutionResult();
            IMikrotikService mikrotik = null;

            //validar se quarto é int
            int apartment;
            // A non-numeric or non-positive Apto returns the new result untouched with no error
            // set, so such lines are skipped without a failure.
            if (!int.TryParse(((CheckoutEntity)entity).Apto, out apartment))
                return result;

            if (apartment <= 0)
                return result;

            try
            {
                var mode = ApplicationBootStrapper.IntegratorMode;
                var runMikrotik = IntegratorModePolicy.RunsMikrotik(mode);

                if (runMikrotik)
                    mikrotik = MikrotikFactory.GetInstance(); 

                var accessRepository = ObjectFactory.GetInstance<IAccessRepository>();
                var accesses = accessRepository.GetActiveByApartment(apartment);

                // An apartment with no open access is reported as a failure, unlike the parse
                // checks above.
                if (accesses == null || accesses.Count <= 0)
                {
                    result.Success = false;
                    result.Error = new System.Exception("Nenhum acesso em aberto encontrado");
                    return result;
                }

                foreach (var access in accesses)
                {
                    // The login is added before any removal, so it is reported even when the
                    // Mikrotik removal fails and the access stays open.
                    result.AddLogin(access.Login);

                    if (!runMikrotik)
                    {
                        accessRepository.Close(access.Id);
                        continue;
                    }

                    // Connects only when not already connected, so one connection serves the
                    // remaining accesses.
                    if (!mikrotik.IsConnected())
                        mikrotik.Initialize();

                    // Removal uses MikrotikLogin while the result records Login; the access is
                    // closed only when RemoveUser returns true.
                    if (mikrotik.RemoveUser(access.MikrotikLogin))
                        accessRepository.Close(access.Id);
                }
            }
            catch (System.Exception e)
            {
                result.Success = false;
                result.Error = e;
            }
            finally
            {
                // Runs on every exit path, including the early return inside try.
                if (mikrotik != null && mikrotik.IsConnected())
                    mikrotik.Finalize();
            }

            return result;
        }

        /// <summary>
        /// Accesses here are not null-checked. In Mikrotik mode, work proceeds only when the
        /// connection was not yet open and Initialize returns true; otherwise no access is touched
        /// and the result stays as created.
        /// </summary>
        public ExecutionResult ExecuteToApto(int apartment)
        {
            IMikrotikService mikrotikConnection = null;
            var result = new ExecutionResult();

            try
            {
                var mode = ApplicationBootStrapper.IntegratorMode;
                var runMikrotik = IntegratorModePolicy.RunsMikrotik(mode);

                if (runMikrotik)
                    mikrotikConnection = MikrotikFactory.GetInstance();

                var accessRepository = ObjectFactory.GetInstance<IAccessRepository>();
                var accesses = accessRepository.GetActiveByApartment(apartment);

                if (!runMikrotik)
                {
                    //occorre salvar os usuários removidos para que não recebam mais o login
                    foreach (var access in accesses)
                    {
                        result.AddLogin(access.Login);
                        access.Status = Status.STT_OTHER;
                        accessRepository.Update(access);
                    }
                }
                else if (!mikrotikConnection.IsConnected() && mikrotikConnection.Initialize())
                {
                    // Removal here uses Login, whereas Execute removes by MikrotikLogin.
                    foreach (var access in accesses)
                    {
                        //libera acesso do hotspot apenas caso remova do mikrotik
                        if (mikrotikConnection.RemoveUser(access.Login))
                        {
                            result.AddLogin(access.Login);

                            //occorre salvar os usuários removidos para que não recebam mais o login
                            access.Status = Status.STT_OTHER;
                            accessRepository.Update(access);
                        }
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
                if (mikrotikConnection != null && mikrotikConnection.IsConnected())
                    mikrotikConnection.Finalize();
            }

            return result;
        }

    }
}
