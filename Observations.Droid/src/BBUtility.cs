/// <summary>
/// Shared helpers; Orientation holds the EXIF orientation values of the rotations that
/// PlatformUtils undoes.
/// </summary>
public static class BBUtility
{
    public enum Orientation
    {
        Normal = 1,
        Rotate90 = 6,
        Rotate180 = 3,
        Rotate270 = 8,
    }
}
