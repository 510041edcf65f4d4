// Stand-in for the game's TaleWorlds.Engine assembly: scene entities and debug drawing, which
// keeps the last sphere it was given so that a host can show it. Not the game's code.
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace TaleWorlds.Engine
{
    public class Scene { }

    public class GameEntity
    {
        public enum Mobility { stationary, dynamic }

        internal MatrixFrame frame;

        public GameEntity(MatrixFrame frame) { this.frame = frame; }

        public Mobility CurrentMobility { get; private set; } = Mobility.dynamic;

        public MatrixFrame GetGlobalFrame() => frame;
        public void SetMobility(Mobility mobility) => CurrentMobility = mobility;

        // Takes the entity out of the scene with the mission object that it shows.
        public void Remove() => Mission.Current.ActiveMissionObjects.RemoveAll(o => o.GameEntity == this);
    }

    public static class MBDebug
    {
        public static Vec3 LastSpherePosition;
        public static float LastSphereRadius;

        public static void RenderDebugSphere(Vec3 position, float radius, uint color, bool depthCheck, float time)
        {
            LastSpherePosition = position;
            LastSphereRadius = radius;
        }
    }
}
