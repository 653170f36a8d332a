/*
 * Defines protobuf messages for adjusting a mounted display's pose, offsets, rotation and
 * selection box at a block position. Tags come implicitly from the public fields, so adding,
 * removing or renaming a field changes the wire layout.
 */
using ProtoBuf;

namespace Taxidermy;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MountAdjustPacket
{
    public string Pose;
    public float OffX, OffY, OffZ;
    public float RotationDeg, TiltDeg;
    public bool BoxFollows;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class HeadAdjustPacket
{
    public int X, Y, Z;
    public float OffX, OffY, OffZ;
    public float RotationDeg, TiltDeg;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class OpenAdjustPacket
{
    public int X, Y, Z;
    public bool Head;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class DisplayBoxPacket
{
    public int X, Y, Z;
    public float X1, Y1, Z1, X2, Y2, Z2;
}
