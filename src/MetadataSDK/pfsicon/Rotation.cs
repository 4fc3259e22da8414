namespace MetadataSDK.pfsicon
{
    /// <summary>
    /// Rotation of an icon, counter-clockwise; None (0) is the state of a new RotationAndMirror.
    /// The RotateXxx names stand for the same angles as the rXxx ones.
    /// </summary>
    public enum Rotation
    {
        None = 0,
        r90 = 1,
        r180 = 2,
        r270 = 3,
        RotateNone = None,
        Rotate90 = r90,
        Rotate180 = r180,
        Rotate270 = r270
    }

    /// <summary>
    /// Mirroring of an icon: MirrorX flips the y values about the x axis, MirrorY flips x about the y axis.
    /// </summary>
    public enum Mirror
    {
        None = 0,
        MirrorX = 1,
        MirrorY = 2
    }
}
