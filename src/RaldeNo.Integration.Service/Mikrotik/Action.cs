/*
 * Six-member enum; None comes first, so it is value 0 and the default.
 */
using System;

namespace RaldeNo.Integration.Service.Mikrotik
{
    public enum Action
    {
        None,
        Print,
        Set,
        Add,
        Remove,
        Reset_Counters
    }
}
