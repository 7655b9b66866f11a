namespace ValheimAdminForge.Net
{
    /// <summary>
    /// Where a position-based command takes its position from; the values follow PositionPicker's
    /// labels, whose toolbar index is cast to this enum.
    /// </summary>
    internal enum AnchorMode : byte
    {
        Me = 0,
        Target = 1,
        Coords = 2,
    }
}
