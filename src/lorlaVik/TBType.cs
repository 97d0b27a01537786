namespace lorlaVik
{
    /// <summary>
    /// The symbol table (or, for MLineStyle, the named-object dictionary entry) that a name is
    /// looked up in.
    /// </summary>
    public enum TBType
    {
        Block,
        TextStyle,
        DimStyle,
        Layer,
        LineType,
        MLineStyle,
    }
}
