namespace MetadataSDK.pfslib
{
    /// <summary>
    /// The kind of a flowsheet object (Pfsobj.m_class).
    /// </summary>
    public enum ObjectTypeEnum
    {
        Base,
        Block,
        Stream,
        ModelTable
    }

    /// <summary>
    /// Index of a stream kind in the flowsheet's legend colour arrays.
    /// </summary>
    public enum StreamPhase
    {
        VAPOR,
        LIQUID,
        MIXED,
        HEAT,
        WORK,
        UNKNOWN,
        INPUT,
        PHASES
    }

    /// <summary>
    /// The terminal side of a stream, as bits of Block.m_nTerminal.
    /// </summary>
    public enum Side
    {
        Feed = 1,
        Prod = 2
    }
}
