/*
 * Keeps one IndexedOpenGLMesh and removes it through IndexedOpenGLMesh.RemoveMesh when disposed.
 * TAttributeManager adds an int attribute array and two maps keyed by attribute: one of colors and
 * one of texture IDs. Each material change is also pushed to the held mesh when there is one.
 * SetMesh on the subclass replays every stored material onto the incoming mesh, so materials
 * registered before a mesh exists still reach it. Reset resizes the attribute array and drops all
 * materials.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.OpenGL;
using System.Collections.Generic;

namespace Teltazo.VPGATopLevelObjects
{
    public class AttributeManager : IwAObject
    {
        protected IndexedOpenGLMesh m_Mesh;

        public IndexedOpenGLMesh Mesh
        {
            get { return m_Mesh; }
            // Assigns the field directly without replaying materials; only
            // TAttributeManager.SetMesh replays them.
            set
            {
                m_Mesh = value;
            }
        }

        public AttributeManager(IndexedOpenGLMesh mesh)
        {
            m_Mesh = mesh;
        }

        public virtual IndexedOpenGLMesh GetMesh()
        {
            return m_Mesh;
        }

        public virtual void SetMesh(IndexedOpenGLMesh mesh)
        {
            m_Mesh = mesh;
        }

        /// <summary>
        /// Does nothing here; TAttributeManager overrides it to resize its attribute array and
        /// clear its materials.
        /// </summary>
        public virtual void Reset(int size) { }

        #region IDisposable Overrides

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_Mesh != null)
                {
                    IndexedOpenGLMesh.RemoveMesh(m_Mesh.Handle, true);
                    // Nulling the field means a repeated Dispose skips RemoveMesh.
                    m_Mesh = null;
                }

                base.Dispose(disposing);
            }
        }

        #endregion
    }

    public class TAttributeManager : AttributeManager
    {
        /// <summary>
        /// Sized by Reset to the element count OglCommon passes in: faces, vertices or edges,
        /// depending on the cache.
        /// </summary>
        public IwTArray<int> Attributes;
        public System.Collections.Generic.Dictionary<int, IwVector3f> Colors;
        public System.Collections.Generic.Dictionary<int, int> TextureIDs;

        public override void SetMesh(IndexedOpenGLMesh mesh)
        {
            if (mesh != null)
            {
                foreach (KeyValuePair<int, IwVector3f> attribColorPair in Colors)
                {
                    // Looks up TextureIDs for every color key, so it relies on each key in Colors
                    // also being in TextureIDs; AddMaterial and SetMaterial keep this by writing
                    // both maps together.
                    mesh.SetMaterial(attribColorPair.Key, attribColorPair.Value, TextureIDs[attribColorPair.Key]);
                }
            }

            m_Mesh = mesh;
        }
        
        /// <summary>
        /// Remove-then-add gives the same end state as SetMaterial: both maps hold the new values,
        /// and textureID defaults to 0.
        /// </summary>
        public void AddMaterial(int attrib, IwVector3f color, int textureID = 0)
        {
            if (Colors.ContainsKey(attrib))
            {
                Colors.Remove(attrib);
            }

            Colors.Add(attrib, color);      

            if (TextureIDs.ContainsKey(attrib))
            {
                TextureIDs.Remove(attrib);
            }

            TextureIDs.Add(attrib, textureID);

            if (m_Mesh != null)
            {
                m_Mesh.SetMaterial(attrib, color, textureID);
            }
        }

        public void SetMaterial(int attrib, IwVector3f color, int textureID = 0)
        {
            if (!Colors.ContainsKey(attrib))
            {
                Colors.Add(attrib, color);
            }

            Colors[attrib] = color;

            if (!TextureIDs.ContainsKey(attrib))
            {
                TextureIDs.Add(attrib, textureID);
            }

            TextureIDs[attrib] = textureID;

            if (m_Mesh != null)
            {
                m_Mesh.SetMaterial(attrib, color, textureID);
            }
        }

        public void SetTextureID(int attrib, int textureID)
        {
            if (!TextureIDs.ContainsKey(attrib))
            {
                TextureIDs.Add(attrib, textureID);
            }

            TextureIDs[attrib] = textureID;

            if (m_Mesh != null)
            {
                if (!Colors.ContainsKey(attrib))
                {
                    // With no color stored for attrib, the mesh is updated for attribute 0 using
                    // Colors[0]. That lookup throws KeyNotFoundException if 0 has no color either.
                    // The texture ID itself stays stored under the original attrib.
                    attrib = 0;
                }

                m_Mesh.SetMaterial(attrib, Colors[attrib], textureID);
            }
        }

        public TAttributeManager(IndexedOpenGLMesh Mesh) : base(Mesh)
        {
            Attributes = new IwTArray<int>();
            Colors = new Dictionary<int, IwVector3f>();
            TextureIDs = new Dictionary<int, int>();
        }

        public override void Reset(int size)
        {
            Attributes.ReSet();
            // Empties the array and then sizes it to the count given; for example, a shaded cache
            // passes the mesh's face count.
            Attributes.SetSize(size);

            Colors.Clear();
            TextureIDs.Clear();
        }

        #region IDisposable Overrides

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Attributes.ReSet();
                // Attributes is released first, then the maps are dropped, and the base call
                // removes the mesh.
                Attributes.Dispose();
                Attributes = null;

                Colors = null;
                TextureIDs = null;

                base.Dispose(disposing);
            }
        }

        #endregion
    }
}
