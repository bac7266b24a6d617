namespace YouAreBeingLogged.Registration;

/// <summary>Order of day, month and year in log timestamps and file names.</summary>
public enum DateFormat
{
    DD_MM_YYYY,
    YYYY_MM_DD,
    MM_DD_YYYY
}

/// <summary>Order in which the axes of a position are written.</summary>
public enum CoordinateFormat
{
    XYZ,
    XZY,
    YXZ,
    YZX,
    ZXY,
    ZYX
}
