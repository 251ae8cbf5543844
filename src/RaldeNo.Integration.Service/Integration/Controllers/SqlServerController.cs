/*
 * Periodically reads current guests from a SQL Server database and hands them to the inherited
 * SynchronizeWithPms. Initialize starts a timer that calls Synchronize on every tick, and
 * Synchronize passes GetCurrentGuests as the guest source. GetCurrentGuests runs either its
 * built-in query or the company's CustomSelect and maps the rows into IntegrationBaseEntity
 * objects by column position.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Timers;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Integration.Entities;

namespace RaldeNo.Integration.Service.Integration.Controllers
{
    public class SqlServerController : IntegratorByTimer, IIntegratorController
    {
        private Company _company;

        public SqlServerController(Company company, IAccessRepository accessRepository)
            : base(accessRepository)
        {
            _company = company;
        }

        public override void Initialize()
        {
            // With no connection string the timer is never started, so nothing is synchronized for
            // this company.
            if (string.IsNullOrEmpty(_company.IntegrationConfiguration.ConnectionString))
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", "String de conexão para o banco de dados SqlServer não definida!");
                return;
            }

            // Interval in milliseconds from the IntegrationTime app setting, defaulting to 120000;
            // Elapsed then calls Synchronize on a thread-pool thread.
            Timer timer = new Timer(Convert.ToInt32(ConfigurationManager.AppSettings["IntegrationTime"] ?? "120000"));
            timer.Elapsed += delegate {
                Synchronize();
            };
            timer.Start();
        }

        public bool Synchronize()
        {
            return SynchronizeWithPms(GetCurrentGuests, "SQL Server");
        }

        private System.Collections.Generic.List<IntegrationBaseEntity> GetCurrentGuests()
        {
            string sql = @"
                SELECT
                    r.numreserva,
                    RTRIM(r.coduh),
                    RTRIM(h.nome),
                    RTRIM(h.sobrenome),
                    h.idhospede,
                    p.email
                FROM reservasfront r
                INNER JOIN movimentohospedes m ON r.idreservasfront = m.idreservasfront
                INNER JOIN hospede h ON h.idhospede = m.idhospede
                LEFT JOIN pessoa p ON p.idpessoa = h.idhospede
                WHERE r.statusreserva = 2
            ";

            // A custom select replaces the whole query, so it must return the same six columns in
            // the same order. SqlDataReader.GetDecimal does not convert, so columns 0 and 4 must
            // have a decimal SQL type or the read throws InvalidCastException.
            if (!string.IsNullOrEmpty(_company.IntegrationConfiguration.CustomSelect))
            {
                sql = _company.IntegrationConfiguration.CustomSelect;
            }

            using (SqlConnection connection = new SqlConnection(_company.IntegrationConfiguration.ConnectionString))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand(sql, connection))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    var guests = new System.Collections.Generic.List<IntegrationBaseEntity>();
                    while (reader.Read())
                    {
                        var guest = new IntegrationBaseEntity()
                        {
                            IdReservation = Convert.ToInt32(reader.GetDecimal(0)),
                            Apartment = reader.GetString(1),
                            Name = reader.GetString(2),
                            Surname = ExtractSurname(reader.GetString(3)),
                            IdGuest = Convert.ToInt32(reader.GetDecimal(4)),
                            FullName = reader.GetString(2) + " " + reader.GetString(3)
                        };

                        // A null e-mail from the LEFT JOIN makes GetString throw; the catch keeps
                        // the guest with Email unset.
                        try { guest.Email = reader.GetString(5); } catch { }

                        guests.Add(guest);
                    }

                    return guests;
                }
            }
        }
    }
}
