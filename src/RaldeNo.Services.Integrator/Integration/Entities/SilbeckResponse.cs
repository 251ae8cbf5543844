/*
 * Nested response of stays. Each stay has an id, apartment text and a list of guests, and each
 * guest has an id, name, email and phone. With no JsonProperty attributes, JSON keys map by
 * property name.
 */
using System.Collections.Generic;

namespace RaldeNo.Services.Integrator.Integration.Entities
{ 
    public  class SilbeckResponse
    {
        public List<SilbeckEstadia> ListaEstadia { get; set; }
    }

    public class SilbeckEstadia
    {
        public int Id { get; set; }
        public string Apartamento { get; set; }

        /// <summary>
        /// The list is null when the key is absent from the JSON, so code walking stays and guests
        /// must handle null lists.
        /// </summary>
        public List<SilbeckReservaHospede> ListaHospede { get; set; }
    }

    public class SilbeckReservaHospede
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public string Email { get; set; }
        public string Telefone { get; set; }
    }

}
