/*
 * Draws a set of primitive lists chosen by index each frame, and turns capability 2929 on or off
 * to match each list's m_zBufferEnabled setting. It also provides a lazily created static
 * PrimitiveLists, which IwgfxInterface's immediate-mode calls use as their shared target. Callers
 * fill m_visibility with indices into m_meshes before each Draw, and Draw empties it afterwards.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Teltazo.OpenGL
{
    public class DrawablePrimitives : IDisposable
    {
        public readonly List<PrimitiveLists> m_meshes = new List<PrimitiveLists>();
        /// <summary>
        /// Indices into m_meshes that name the lists to draw and the order to draw them in. A
        /// repeated index draws that list again.
        /// </summary>
        public readonly IwTArray<int> m_visibility = new IwTArray<int>();
        public int m_clearZIndex = -1;

        public static PrimitiveLists instance = null;

        public static PrimitiveLists GraphicPrimitiveList
        {
            get
            {
                // Created on first access and kept afterwards. The field is public, so assigning
                // it directly replaces the shared lists.
                if (instance == null)
                {
                    instance = new PrimitiveLists();
                }
                return instance;
            }
        }

        private void OnDisposing()
        {}

        public void Draw()
        {
            if (m_meshes.Count > 0)
            {
                // Draw disables 3553 here and does not enable it again.
                IwgfxInterface.glDisable(3553U);
                IwgfxInterface.glDisable(2929U);
                // True while 2929 is disabled, so the enable and disable calls happen only when
                // one list differs from the one before it. For visibility 2, 0, 2, where list 2
                // uses the z-buffer and list 0 does not, Draw enables, draws 2, disables, draws 0,
                // enables and draws 2.
                bool flag = true;
                int num = 0;
                if (num < m_visibility.Size)
                {
                    do
                    {
                        // A null entry in m_meshes is skipped and leaves the 2929 state unchanged.
                        if (m_meshes[m_visibility[num]] != null)
                        {
                            if (m_meshes[m_visibility[num]].m_zBufferEnabled)
                            {
                                if (flag)
                                {
                                    flag = false;
                                    IwgfxInterface.glEnable(2929U);
                                }
                            }
                            else if (!flag)
                            {
                                flag = true;
                                IwgfxInterface.glDisable(2929U);
                            } 
                            m_meshes[m_visibility[num]].Draw();
                        }
                        num += 1;
                    }
                    while (num < m_visibility.Size);
                }
            }
            // This runs even when m_meshes is empty, so every Draw ends with 2929 enabled and
            // m_visibility empty.
            IwgfxInterface.glEnable(2929U);
            m_visibility.Clear();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            if (disposing)
            {
                // The finally block disposes m_visibility even if OnDisposing throws.
                try
                {
                    OnDisposing();

                }
                finally
                {
                    ((IDisposable)this.m_visibility).Dispose();

                }
            }
        }
    }
}
