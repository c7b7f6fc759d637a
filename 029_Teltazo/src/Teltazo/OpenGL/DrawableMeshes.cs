/*
 * Sorts one frame's queued draw instances into four passes and renders them in a fixed order, then
 * releases meshes whose handles were queued for freeing. m_allDrawList and m_freeMeshes work as
 * per-frame queues: Draw consumes and empties both, so instances must be queued again before every
 * call. An instance whose handle sits in m_freeMeshes is skipped, and those handles go to
 * IndexedOpenGLMesh.RemoveMesh only after all passes finish. Dispose releases the three arrays the
 * class holds.
 */
namespace Teltazo.OpenGL
{
    using System;
    using Teltazo.SolidsSharp.Core;

    public class DrawableMeshes : IDisposable
    {
        /// <summary>
        /// Draw only checks whether this is empty; when it is, nothing is drawn, but freed handles
        /// are still released.
        /// </summary>
        public readonly IwTArray<DrawableInstance> m_meshes;
        public readonly IwTArray<DrawableInstance> m_allDrawList;
        public readonly IwTArray<int> m_freeMeshes;

        public void Draw()
        {
            // Scratch buckets, disposed at the end of each call: items holds transparent
            // instances, list opaque ones, drawInstances2 those flagged to draw last, and
            // drawInstances3 those that skip the depth buffer.
            using (IwTArray<DrawableInstance> items = new IwTArray<DrawableInstance>())
            using (IwTArray<DrawableInstance> list = new IwTArray<DrawableInstance>())
            using (IwTArray<DrawableInstance> drawInstances2 = new IwTArray<DrawableInstance>())
            using (IwTArray<DrawableInstance> drawInstances3 = new IwTArray<DrawableInstance>())
            {
                int num2;
                if ((m_meshes.Size > 0) && (m_allDrawList.Size > 0))
                {
                    for (int i = 0; i < m_allDrawList.Size; i++)
                    {
                        DrawableInstance instance = m_allDrawList[i];
                        bool isFreed = false;
                        // This linear scan makes each frame cost draw-list size times free-list
                        // size comparisons.
                        for (num2 = 0; num2 < m_freeMeshes.Size; num2++)
                        {
                            if (instance.handle == m_freeMeshes[num2])
                            {
                                isFreed = true;
                                break;
                            }
                        }
                        if (!isFreed && instance.m_owningMesh != null)
                        {
                            // The checks run in priority order, so each instance lands in one
                            // bucket only: one with m_noZBuffer set and alpha 0.5 goes to
                            // drawInstances3, and one with alpha 0 and m_drawLast set goes to
                            // drawInstances2.
                            if (instance.m_noZBuffer)
                            {
                                drawInstances3.Add(instance);
                            }
                            else if (instance.m_transparencyAlpha > 0.0)
                            {
                                items.Add(instance);
                            }
                            else if (instance.m_drawLast)
                            {
                                drawInstances2.Add(instance);
                            }
                            else
                            {
                                list.Add(instance);
                            }
                        }
                    }
                    // The pass order is opaque, then draw-last, then transparent, so transparent
                    // geometry is drawn over what the earlier passes left in the depth buffer.
                    for (num2 = 0; num2 < list.Size; num2++)
                    {
                        DrawableInstance instance2 = list[num2];
                        instance2.m_owningMesh.Draw(instance2);
                    }
                    for (num2 = 0; num2 < drawInstances2.Size; num2++)
                    {
                        DrawableInstance instance3 = drawInstances2[num2];
                        instance3.m_owningMesh.Draw(instance3);
                    }
                    for (num2 = 0; num2 < items.Size; num2++)
                    {
                        DrawableInstance instance4 = items[num2];
                        instance4.m_owningMesh.Draw(instance4);
                    }
                    // 0x100 is the OpenGL depth-buffer bit; clearing depth here lets the
                    // no-Z-buffer instances appear on top of everything drawn before.
                    Module1.glClear(0x100);
                    for (num2 = 0; num2 < drawInstances3.Size; num2++)
                    {
                        DrawableInstance instance5 = drawInstances3[num2];
                        instance5.m_owningMesh.Draw(instance5);
                    }
                }
                // This runs even when nothing was drawn, so queued handles are released on every
                // call and the queue does not carry over to the next frame.
                for (num2 = 0; num2 < m_freeMeshes.Size; num2++)
                {
                    IndexedOpenGLMesh.RemoveMesh(m_freeMeshes[num2], false);
                }
                m_freeMeshes.ReSet();
                m_allDrawList.ReSet();
            }
        }

        public void ReservedHook()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    m_freeMeshes.Dispose();
                }
                finally
                {
                    // The nested finally blocks make sure m_allDrawList and m_meshes are still
                    // disposed if disposing an earlier array throws.
                    try
                    {
                        m_allDrawList.Dispose();
                    }
                    finally
                    {
                        m_meshes.Dispose();
                    }
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
