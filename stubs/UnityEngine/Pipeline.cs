// Stand-in for Unity's scriptable render pipeline hooks (UnityEngine.Rendering, not available
// here). Nothing renders; a host program can call RenderPipelineManager.RenderCamera to raise the
// camera events as a frame would.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
        public void Submit() { }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, Camera[]> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;

        /// <summary>Raises beginCameraRendering then endCameraRendering for one camera.</summary>
        public static void RenderCamera(Camera cam)
        {
            var ctx = new ScriptableRenderContext();
            beginContextRendering?.Invoke(ctx, new[] { cam });
            beginCameraRendering?.Invoke(ctx, cam);
            endCameraRendering?.Invoke(ctx, cam);
            endContextRendering?.Invoke(ctx, new List<Camera> { cam });
        }
    }
}
