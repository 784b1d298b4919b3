// Stand-in for the SilverMotion 3D engine (SilverMotion.Motions and .Physics): motions that the environment
// steps each frame, and what a pick returns.
using System;
using SilverMotion.EnvironmentTypes;

namespace SilverMotion.Motions
{
    public abstract class Motion
    {
        /// <summary>
        /// Advances the motion by the seconds since the last frame; false ends it.
        /// </summary>
        internal abstract bool Step(float seconds);
    }

    public class CustomMotion : Motion
    {
        private readonly Func<float, bool> function;

        public CustomMotion(Func<float, bool> function)
        {
            this.function = function;
        }

        internal override bool Step(float seconds) => function(seconds);
    }

    /// <summary>
    /// Plays a branch's keyframes; the placeholder scene has none, so it only keeps its frame.
    /// </summary>
    public class KeyframeMotion : Motion
    {
        private readonly int firstFrame, lastFrame;
        private readonly float framesPerSecond;
        private readonly bool loop;
        private float frame;

        public KeyframeMotion(RenderBranch branch, int firstFrame, int lastFrame, float framesPerSecond, bool loop)
        {
            this.firstFrame = firstFrame;
            this.lastFrame = lastFrame;
            this.framesPerSecond = framesPerSecond;
            this.loop = loop;
            frame = firstFrame;
        }

        internal override bool Step(float seconds)
        {
            frame += seconds * framesPerSecond;
            if (frame <= lastFrame) return true;
            frame = firstFrame + (frame - firstFrame) % (lastFrame - firstFrame);
            return loop;
        }
    }
}

namespace SilverMotion.Motions.Physics
{
    public class PickInfo
    {
        public RenderBranch PickedBranch { get; set; }
    }
}
