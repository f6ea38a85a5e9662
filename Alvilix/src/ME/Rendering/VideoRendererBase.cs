using Alvilix.ME.Container;
using Alvilix.ME.Engine;

namespace Alvilix.ME.Rendering
{
    /// <summary>
    /// Receives the picture the engine clock has reached. One rendering cycle runs at a time: a
    /// picture offered while the previous one is still being drawn is skipped.
    /// </summary>
    internal abstract class VideoRendererBase
    {
        private int cycleActive;

        protected VideoRendererBase(MediaEngine mediaCore)
        {
            MediaCore = mediaCore;
        }

        public MediaEngine MediaCore { get; }
        public MediaElement MediaElement => MediaCore.Parent;
        public double DpiX => 96;
        public double DpiY => 96;
        /// <summary>True while a picture handed to <see cref="Render"/> is still being drawn.</summary>
        public bool IsRenderingCycleActive => Volatile.Read(ref cycleActive) != 0;

        public abstract void Render(MediaBlock mediaBlock, TimeSpan clockPosition);

        public virtual void OnSeek() { }

        public virtual void OnClose() { }

        /// <summary>Starts a cycle for a video block; null when it isn't one or a cycle is running.</summary>
        protected VideoBlock BeginRenderingCycle(MediaBlock mediaBlock)
        {
            if (mediaBlock is not VideoBlock videoBlock || videoBlock.IsDisposed)
                return null;
            return Interlocked.CompareExchange(ref cycleActive, 1, 0) == 0 ? videoBlock : null;
        }

        protected void FinishRenderingCycle() => Volatile.Write(ref cycleActive, 0);
    }
}
