/*
 * Holds one customer's contact, fiscal and credit data as plain settable properties; the customer
 * forms fill it, read it and pass it to the services.
 */
using System;

namespace ZenviRel.Core.Models
{
    public class Cliente
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Rfc { get; set; }
        public string Telefono { get; set; }
        public string Correo { get; set; }
        public string Domicilio { get; set; }
        /// <summary>Límite de crédito (fiado) que se le puede dejar. 0 = sin límite.</summary>
        public decimal LimiteCredito { get; set; }
        // Datos fiscales (CFDI)
        public string Cp { get; set; }
        public string RegimenFiscal { get; set; }
        public string UsoCfdi { get; set; }
        public string Notas { get; set; }
        public bool Activo { get; set; }
        public DateTime CreadoUtc { get; set; }
        /// <summary>
        /// ClienteEditForm never sets this. ClientesForm.Cargar fills it from the credit service
        /// for each customer before showing the list.
        /// </summary>
        public decimal Saldo { get; set; }
    }
}
