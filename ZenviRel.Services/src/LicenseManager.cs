using System;

namespace ZenviRel.Licensing
{
    /// <summary>Datos de una llave de licencia ya verificada.</summary>
    public sealed class LicenseData
    {
        public byte Edicion { get; set; }
        public bool EsPerpetua { get; set; }
        /// <summary>Sin valor cuando la licencia es perpetua.</summary>
        public DateTime? FechaExpiracion { get; set; }
        /// <summary>Hash del equipo para el que se emitió (MachineFingerprint.ObtenerHash).</summary>
        public byte[] MachineHash { get; set; }
    }

    /// <summary>
    /// Una llave es la licencia firmada por el fabricante. Ni el formato de la llave ni la llave
    /// pública del fabricante están en este código, así que Verificar no puede comprobar ninguna
    /// y RECHAZA TODAS con un mensaje. El producto sigue funcionando sólo durante la prueba de
    /// LicenseService.
    /// </summary>
    public static class LicenseManager
    {
        public static bool Verificar(string llave, out LicenseData data, out string error)
        {
            // Sin el formato ni la llave pública del fabricante no hay llave que se pueda
            // comprobar: toda llave se rechaza y nada activa el producto.
            data = null;
            if (string.IsNullOrWhiteSpace(llave))
            {
                error = "Escribe la llave de licencia.";
                return false;
            }
            error = "No se pudo verificar la llave: este programa no incluye el formato de licencia ni la llave pública del fabricante. El producto no se activó.";
            return false;
        }
    }
}
