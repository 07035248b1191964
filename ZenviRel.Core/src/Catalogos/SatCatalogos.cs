/*
 * Provides fixed SAT catalog data for CFDI 4.0 as key–description pairs, in two static arrays: tax
 * regimes and CFDI uses. Each array is built once, the first time the class is used, and the same
 * instances are then handed to every caller. The properties have no setter, but each OpcionSat
 * keeps public setters, so editing one entry's Clave or Descripcion changes it for every screen
 * that reads the catalog. Binding a combo to an array shows each item through ToString, for
 * example "601 - General de Ley Personas Morales", while the selected object still carries the
 * bare key in Clave for storing or sending.
 */
namespace ZenviRel.Core.Catalogos
{
    /// <summary>Opción de un catálogo del SAT.</summary>
    public class OpcionSat
    {
        /// <summary>
        /// The catalog key as text, such as "601", "G03" or "CP01", so keys with letters and
        /// leading characters fit. When it is null or empty, ToString returns only the description,
        /// with no separator.
        /// </summary>
        public string Clave { get; set; }
        /// <summary>
        /// The readable label that ToString places after the key and the " - " separator, or
        /// returns by itself when Clave is empty.
        /// </summary>
        public string Descripcion { get; set; }

        /// <summary>
        /// Stores both values exactly as given, with no trimming or checking. A null description
        /// with a key present makes ToString return the key followed by " - " and nothing after it,
        /// because concatenating null adds no text.
        /// </summary>
        public OpcionSat(string clave, string descripcion)
        {
            Clave = clave;
            Descripcion = descripcion;
        }

        /// <summary>Texto que muestran los combos; sin clave, solo la descripción.</summary>
        public override string ToString() => string.IsNullOrEmpty(Clave) ? Descripcion : Clave + " - " + Descripcion;
    }

    /// <summary>Catálogos del SAT para CFDI 4.0.</summary>
    public static class SatCatalogos
    {
        /// <summary>c_RegimenFiscal.</summary>
        public static OpcionSat[] RegimenesFiscales { get; } =
        {
            new OpcionSat("601", "General de Ley Personas Morales"),
            new OpcionSat("603", "Personas Morales con Fines no Lucrativos"),
            new OpcionSat("605", "Sueldos y Salarios e Ingresos Asimilados a Salarios"),
            new OpcionSat("606", "Arrendamiento"),
            new OpcionSat("607", "Régimen de Enajenación o Adquisición de Bienes"),
            new OpcionSat("608", "Demás ingresos"),
            new OpcionSat("610", "Residentes en el Extranjero sin Establecimiento Permanente en México"),
            new OpcionSat("611", "Ingresos por Dividendos (socios y accionistas)"),
            new OpcionSat("612", "Personas Físicas con Actividades Empresariales y Profesionales"),
            new OpcionSat("614", "Ingresos por intereses"),
            new OpcionSat("615", "Régimen de los ingresos por obtención de premios"),
            new OpcionSat("616", "Sin obligaciones fiscales"),
            new OpcionSat("620", "Sociedades Cooperativas de Producción que optan por diferir sus ingresos"),
            new OpcionSat("621", "Incorporación Fiscal"),
            new OpcionSat("622", "Actividades Agrícolas, Ganaderas, Silvícolas y Pesqueras"),
            new OpcionSat("623", "Opcional para Grupos de Sociedades"),
            new OpcionSat("624", "Coordinados"),
            new OpcionSat("625", "Régimen de las Actividades Empresariales con ingresos a través de Plataformas Tecnológicas"),
            new OpcionSat("626", "Régimen Simplificado de Confianza"),
        };

        /// <summary>c_UsoCFDI.</summary>
        public static OpcionSat[] UsosCfdi { get; } =
        {
            new OpcionSat("G01", "Adquisición de mercancías"),
            new OpcionSat("G02", "Devoluciones, descuentos o bonificaciones"),
            new OpcionSat("G03", "Gastos en general"),
            new OpcionSat("I01", "Construcciones"),
            new OpcionSat("I02", "Mobiliario y equipo de oficina por inversiones"),
            new OpcionSat("I03", "Equipo de transporte"),
            new OpcionSat("I04", "Equipo de computo y accesorios"),
            new OpcionSat("I05", "Dados, troqueles, moldes, matrices y herramental"),
            new OpcionSat("I06", "Comunicaciones telefónicas"),
            new OpcionSat("I07", "Comunicaciones satelitales"),
            new OpcionSat("I08", "Otra maquinaria y equipo"),
            new OpcionSat("D01", "Honorarios médicos, dentales y gastos hospitalarios"),
            new OpcionSat("D02", "Gastos médicos por incapacidad o discapacidad"),
            new OpcionSat("D03", "Gastos funerales"),
            new OpcionSat("D04", "Donativos"),
            new OpcionSat("D05", "Intereses reales efectivamente pagados por créditos hipotecarios (casa habitación)"),
            new OpcionSat("D06", "Aportaciones voluntarias al SAR"),
            new OpcionSat("D07", "Primas por seguros de gastos médicos"),
            new OpcionSat("D08", "Gastos de transportación escolar obligatoria"),
            new OpcionSat("D09", "Depósitos en cuentas para el ahorro, primas que tengan como base planes de pensiones"),
            new OpcionSat("D10", "Pagos por servicios educativos (colegiaturas)"),
            new OpcionSat("S01", "Sin efectos fiscales"),
            new OpcionSat("CP01", "Pagos"),
            new OpcionSat("CN01", "Nómina"),
        };
    }
}
