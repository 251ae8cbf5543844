/*
 * Opens a Firebird connection from the company's integration connection string as soon as the
 * source is constructed, and holds it until Dispose; Get delegates to a private helper for the
 * statement list.
 */
using System;
using System.Collections.Generic;
using FirebirdSql.Data.FirebirdClient;
using RaldeNo.Services.Core.Entities;

namespace RaldeNo.Services.Integrator.Integration.AccountStatementSources
{
    public class LotusAccountStatementSource : IAccountStatementSource, IDisposable
    {
        private FbConnection _connection;

        /// <summary>
        /// Because the connection opens here, any failure to open it surfaces from the constructor
        /// rather than from Get.
        /// </summary>
        public LotusAccountStatementSource(Company company)
        {
            _connection = new FbConnection(company.IntegrationConfiguration.ConnectionString);
            _connection.Open();
        }

        public List<AccountStatement> Get()
        {
            return _getAccountStatements();
        }

        /// <summary>
        /// Disposing the ADO.NET connection also closes it.
        /// </summary>
        public void Dispose()
        {
            if (_connection != null)
            {
                _connection.Dispose();
            }
        }


        private static List<AccountStatement> _getAccountStatements()
        {
            return null;
        }        
    }
}
