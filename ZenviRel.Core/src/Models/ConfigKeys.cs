/*
 * Holds two groups of string constants: keys for rows of the configuracion table, and keys of the
 * permiso catalog. The dotted prefix in each value, such as balanza., ticket. or cfdi., groups
 * related entries, and the C# name does not always match that prefix. These are const fields, so
 * each value is copied into every compiled caller. A changed value only reaches callers once they
 * are rebuilt, and rows stored under the old text stop matching.
 */
namespace ZenviRel.Core.Models
{
    /// <summary>Claves de la tabla configuracion.</summary>
    public static class ConfigKeys
    {
        /// <summary>
        /// Business identity keys use the negocio. prefix. The fiscal keys further down
        /// (razon_social, regimen_fiscal, cp) use the same prefix even though they sit with the
        /// CFDI keys.
        /// </summary>
        public const string NegocioNombre = "negocio.nombre";
        public const string NegocioDireccion = "negocio.direccion";
        public const string NegocioTelefono = "negocio.telefono";
        public const string NegocioRfc = "negocio.rfc";
        public const string NegocioLogoPath = "negocio.logo_path";
        public const string NegocioSucursal = "negocio.sucursal";
        /// <summary>
        /// Eight keys share the balanza. prefix, including the serial port, baud rate and serial
        /// unit settings.
        /// </summary>
        public const string BalanzaActiva = "balanza.activa";
        public const string BalanzaPrefijos = "balanza.prefijos";
        public const string BalanzaTipo = "balanza.tipo";
        public const string BalanzaDivisor = "balanza.divisor";
        public const string BalanzaModo = "balanza.modo";
        public const string BalanzaPuerto = "balanza.puerto";
        public const string BalanzaBaud = "balanza.baud";
        public const string BalanzaUnidadSerial = "balanza.unidad_serial";
        public const string TicketMensaje = "ticket.mensaje";
        public const string TicketAncho = "ticket.ancho";
        public const string TicketImpresora = "ticket.impresora";
        public const string VentaElegirLotes = "venta.elegir_lotes";
        public const string VentaNotaCarta = "venta.nota_carta";
        public const string TicketMostrarLotesCaducidad = "ticket.mostrar_lotes_caducidad";
        public const string TicketPreguntarImpresion = "ticket.preguntar_impresion";
        public const string TicketAbrirCajon = "ticket.abrir_cajon";
        /// <summary>
        /// The constant is named Moneda, but its key is moneda.simbolo. Lookups use the key text,
        /// not the field name.
        /// </summary>
        public const string Moneda = "moneda.simbolo";
        public const string ImpuestoActivo = "impuesto.activo";
        public const string ImpuestoTasa = "impuesto.tasa";
        public const string ImpuestoIncluido = "impuesto.incluido";
        public const string RespaldoCarpeta = "respaldo.carpeta";
        public const string RespaldoAutomatico = "respaldo.automatico";
        public const string RespaldoUltimo = "respaldo.ultimo";
        public const string RespaldoConservar = "respaldo.conservar";
        public const string UiTema = "ui.tema";
        /// <summary>
        /// The two recovery keys nest one level deeper than the other keys, under
        /// seguridad.recuperacion.
        /// </summary>
        public const string RecuperacionSolicitud = "seguridad.recuperacion.solicitud";
        public const string RecuperacionConsumida = "seguridad.recuperacion.consumida";
        public const string FarmaciaDiasAlertaCaducidad = "farmacia.dias_alerta_caducidad";

        // Sistema de puntos
        public const string PuntosActivo = "puntos.activo";
        /// <summary>
        /// These keys share the puntos. prefix with PuntosActivo just above. The valor_punto key is
        /// exposed as PuntosValor, so the field and key names differ.
        /// </summary>
        public const string PuntosAcumulaPorPeso = "puntos.acumula_por_peso";
        public const string PuntosValor = "puntos.valor_punto";

        // Folio auto-generado
        public const string FolioPrefijo = "folio.prefijo";
        public const string FolioConsecutivo = "folio.consecutivo";

        // Facturacion CFDI 4.0
        public const string CfdiActivo = "cfdi.activo";
        public const string NegocioRazonSocial = "negocio.razon_social";
        public const string NegocioRegimenFiscal = "negocio.regimen_fiscal";
        public const string NegocioCp = "negocio.cp";
        public const string CfdiSerie = "cfdi.serie";
        public const string CfdiFolio = "cfdi.folio";
        public const string CfdiCsdCerPath = "cfdi.csd_cer_path";
        public const string CfdiCsdKeyPath = "cfdi.csd_key_path";
        /// <summary>
        /// This key and the PAC user and token keys only name rows in the configuracion table. The
        /// constants hold key names, never the values stored under them.
        /// </summary>
        public const string CfdiCsdPassword = "cfdi.csd_password";
        public const string CfdiCsdNumero = "cfdi.csd_numero";
        public const string CfdiCsdVigencia = "cfdi.csd_vigencia";
        public const string CfdiPacAmbiente = "cfdi.pac_ambiente";
        public const string CfdiPacUsuario = "cfdi.pac_usuario";
        public const string CfdiPacToken = "cfdi.pac_token";
        public const string CfdiFoliosSaldo = "cfdi.folios_saldo";
    }

    /// <summary>Llaves del catálogo 'permiso'.</summary>
    public static class Permisos
    {
        // Traspasos entre sucursales
        public const string TraspasosDevolver = "traspasos.devolver";
        /// <summary>
        /// Permission keys follow an area.action form. Most have two segments, but
        /// StockSucursalesVer and ProductosCapturar have three.
        /// </summary>
        public const string TraspasosVer = "traspasos.ver";
        public const string TraspasosEnviar = "traspasos.enviar";
        public const string TraspasosRecibir = "traspasos.recibir";
        public const string TraspasosConfigurar = "traspasos.configurar";
        public const string VentaCancelar = "venta.cancelar";
        public const string VentaDescuento = "venta.descuento";
        public const string ProductoEliminar = "producto.eliminar";
        public const string InventarioAjustar = "inventario.ajustar";
        public const string CajaSalida = "caja.salida";
        public const string CajaCorte = "caja.corte";
        public const string UsuariosAdministrar = "usuarios.administrar";
        public const string ConfiguracionEditar = "configuracion.editar";
        public const string ReportesVer = "reportes.ver";
        public const string RespaldoAdministrar = "respaldo.administrar";
        /// <summary>
        /// Its key starts with sucursales., not stock., so it groups under branches rather than
        /// under the first word of the C# name.
        /// </summary>
        public const string StockSucursalesVer = "sucursales.stock.ver";
        /// <summary>
        /// Filed under the compras. area, next to ComprasAdministrar, even though the field name
        /// begins with Productos.
        /// </summary>
        public const string ProductosCapturar = "compras.productos.capturar";
        public const string ComprasAdministrar = "compras.administrar";
        public const string ProveedoresAdministrar = "proveedores.administrar";
    }
}
