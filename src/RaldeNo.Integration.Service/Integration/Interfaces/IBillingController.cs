/*
 * Billing contract: SendBilling takes an int id and a text line and returns a bool, two events
 * carry an int id for success and error, and Initialize is declared alongside.
 */
using System;
using RaldeNo.Integration.Service.Integration.Managers;

namespace RaldeNo.Integration.Service.Integration.Interfaces
{
    public interface IBillingController
    {
        bool SendBilling(int id, string line);
        event Action<int> BilledWithSuccess;
        event Action<int> BilledWithError;
        void Initialize();        
    }
}
