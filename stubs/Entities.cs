// Stand-in for the game's API (Vintagestory.API.Common.Entities and the player entity): only positions,
// facing and eye and camera offsets, which the mod reads.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw;
        public int Dimension;

        public void SetPos(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public class Entity
    {
        public IWorldAccessor World;
        public EntityPos Pos = new();
    }
}

namespace Vintagestory.API.Common
{
    public class EntityAgent : Entity { }

    public class EntityPlayer : EntityAgent
    {
        public IPlayer Player;
        public Vec3d LocalEyePos = new(0, 1.6, 0);
        public Vec3d CameraPos => new(Pos.X + LocalEyePos.X, Pos.Y + LocalEyePos.Y, Pos.Z + LocalEyePos.Z);
    }
}
