namespace ZenviRel.Printing
{
    /// <summary>
    /// Formato en el que se imprimen las etiquetas.
    /// </summary>
    public enum LabelPaperMode
    {
        /// <summary>
        /// Values are explicit, so reordering members does not change their numbers.
        /// </summary>
        Individual = 0,
        Ticket58 = 1,
        Ticket80 = 2,
        Letter = 3,
        A4 = 4
    }
}
