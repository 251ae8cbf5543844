/*
 * Result of one execution: it starts as a success, and callers set Success and Error on failure.
 * Logins exposes the same list that AddLogin fills, in the order logins were added.
 */
using System;
using System.Collections.Generic;

namespace RaldeNo.Services.Core
{
    public class ExecutionResult
    {
        private readonly List<string> _logins = new List<string>();

        public ExecutionResult()
        {
            Success = true;
        }

        public bool Success { get; set; }

        public Exception Error { get; set; }

        /// <summary>Logins dos acessos tratados na execução.</summary>
        public IList<string> Logins
        {
            get { return _logins; }
        }

        public void AddLogin(string login)
        {
            _logins.Add(login);
        }
    }
}
