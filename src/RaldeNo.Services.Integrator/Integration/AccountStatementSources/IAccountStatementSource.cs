/*
 * Disposable contract whose Get returns a list of AccountStatement records from one source.
 */
using RaldeNo.Services.Core.Entities;
using System;
using System.Collections.Generic;

namespace RaldeNo.Services.Integrator.Integration.AccountStatementSources
{
    public interface IAccountStatementSource : IDisposable
    {
        List<AccountStatement> Get();
    }
}
