/*
 * Polls a Lotus Firebird database on a timer and hands the current guests to the synchronization
 * in IntegratorByTimer. Each tick opens a new connection and runs either the configured custom
 * SELECT or a default view query. It maps the rows to LotusEntity, keeps only guests whose end
 * date is still ahead, and converts them to IntegrationBaseEntity with lower-cased name parts.
 * Initialize starts the timer only when a connection string is configured.
 */
using FirebirdSql.Data.FirebirdClient;
using RaldeNo.Integration.Service.Integration;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Integration.Entities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using System.Timers;

namespace RaldeNo.Services.Integrator.Integration.Controllers
{
    public class LotusController : IntegratorByTimer, IIntegratorController
    {
        private Company _company;

        public LotusController(Company company, IAccessRepository accessRepository)
            : base(accessRepository)
        {
            _company = company;
        }

        public override void Initialize()
        {
            if (string.IsNullOrEmpty(_company.IntegrationConfiguration.ConnectionString))
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", "String de conexão para o banco de dados Lotus não definida!");
                return;
            }

            // Milliseconds from IntegrationTime, or 120000 when the setting is absent.
            Timer timer = new Timer(Convert.ToInt32(ConfigurationManager.AppSettings["IntegrationTime"] ?? "120000"));

            timer.Elapsed += (object sender, ElapsedEventArgs eventArgs) => { _checkUpdates(); };
            timer.Start();
        }

        private void _checkUpdates()
        {
            SynchronizeWithPms(_getGuests, "Lotus");
        }

        private List<IntegrationBaseEntity> _getGuests()
        {
            // A custom SELECT must return the same column aliases as the default (reservationId,
            // guestId, apartment, name, startDate and endDate), because the reader looks each one
            // up by name.
            var query = !String.IsNullOrEmpty(_company.IntegrationConfiguration.CustomSelect)
                    ? _company.IntegrationConfiguration.CustomSelect
                    : @"
                   select
                        vw.reserva as reservationId,
                        vw.apto as apartment,
                        vw.id_hospede as guestId,
                        vw.nome_pax as name,
                        vw.chegada as startDate,
                        vw.partida as endDate
                    from 
                        VW_VEGA_HOSPEDES vw
                ";

            using (var conn = new FbConnection(_company.IntegrationConfiguration.ConnectionString))
            {
                conn.Open();

                using var cmd = new FbCommand(query, conn);
                using var reader = cmd.ExecuteReader();

                var guestsAdded = new List<LotusEntity>();

                while (reader.Read())
                {
                    // The apartment keeps only the first run of digits in its text, so "A-102"
                    // gives 102 and text with no digits gives 0. Reservation and guest ids must
                    // convert to Int32, and the dates must parse with the current culture, or the
                    // whole tick fails.
                    guestsAdded.Add(new LotusEntity()
                    {
                        IdReservation = Convert.ToInt32(reader["reservationId"]),
                        IdGuest = Convert.ToInt32(reader["guestId"]),
                        Apartment = int.TryParse(Regex.Match(reader["apartment"].ToString(), @"\d+").Value, out int apartment) ? apartment : 0,
                        FullName = reader["name"].ToString(),
                        StartDate = DateTime.Parse(reader["startDate"].ToString()),
                        EndDate = DateTime.Parse(reader["endDate"].ToString())
                    });
                }

                // Guests whose end date is not after the current local time are dropped; the
                // apartment is sent as text, and Name and Surname are lower-cased.
                return guestsAdded
                    .Where(x => x.EndDate > DateTime.Now).Select(entity => new IntegrationBaseEntity()
                    {
                        Apartment = entity.Apartment.ToString(),
                        FullName = entity.FullName,
                        IdGuest = entity.IdGuest,
                        IdReservation = entity.IdReservation,
                        Name = entity.Name.ToLower(),
                        Surname = entity.Surname.ToLower()
                    }).ToList();
            }
        }
    }
}
