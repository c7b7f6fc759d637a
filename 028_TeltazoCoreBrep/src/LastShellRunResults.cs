/*
 * Captures the inputs of one shell run and tells whether a later capture matches it. The
 * constructor serializes the body and face breps into memory streams and copies the distance,
 * percentage and flag settings. AreSame checks the settings first, then reads both pairs of breps
 * back from their streams and compares their geometry. Dispose releases the two streams.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.VPGASubObjectCommands.SubObjectTopology;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.CommandEditors;
using Teltazo.VPGASubObjectCommands.GlobalLibrary;
using System.IO;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;

namespace Teltazo.CoreBrep
{
    /// <summary>
    /// Holds the inputs of the last shell run, so a repeated run with the same inputs can be detected.
    /// </summary>
    [Serializable]
    public class LastShellRunResults : IwAObject
    {
        /// <summary>
        /// Serialized body brep; AreSame rebuilds a brep from these bytes on every comparison
        /// instead of keeping a live brep.
        /// </summary>
        MemoryStream m_bodyBrepStream;
        public MemoryStream m_facesBrepStream;
        double m_shellDistance;
        double m_clearencePercentage;
        double m_quadSizePercentage;
        bool m_shellOutward;
        bool m_thicken;
        bool m_ignoreShellFaces;

        public LastShellRunResults(IwBrep bodyBrep,
             IwBrep facesBrep,
             double shellDistance,
             double clearencePercentage,
             double quadSizePercentage,
             bool shellOutward,
             bool thicken,
             bool ignoreShellFaces)
        {
            // Each stream is rewound after writing, so the first read starts at the first written
            // byte rather than at the end of the data.
            bodyBrep.WriteToMemoryStream(ref m_bodyBrepStream);
            m_bodyBrepStream.Position = 0;
            facesBrep.WriteToMemoryStream(ref m_facesBrepStream);
            m_facesBrepStream.Position = 0;
            m_shellDistance = shellDistance;
            m_clearencePercentage = clearencePercentage;
            m_quadSizePercentage = quadSizePercentage;
            m_shellOutward = shellOutward;
            m_thicken = thicken;
            m_ignoreShellFaces = ignoreShellFaces;

        }
        public bool AreSame(LastShellRunResults lastRun)
        {
            // Settings are checked before any brep is read, so a mismatch returns false without
            // deserializing. The comparisons are exact: 2.0 against 2.0000001 counts as different.
            if (m_shellDistance != lastRun.m_shellDistance) return false;
            if (m_clearencePercentage != lastRun.m_clearencePercentage) return false;
            if (m_quadSizePercentage != lastRun.m_quadSizePercentage) return false;
            if (m_shellOutward != lastRun.m_shellOutward) return false;
            if (m_thicken != lastRun.m_thicken) return false;
            if (m_ignoreShellFaces != lastRun.m_ignoreShellFaces) return false;
            // All four streams are rewound on every call, because reading moves the position
            // forward and a second AreSame on the same objects would otherwise read from the end.
            m_bodyBrepStream.Position = 0;
            lastRun.m_bodyBrepStream.Position = 0;
            m_facesBrepStream.Position = 0;
            lastRun.m_facesBrepStream.Position = 0;
            IwBrep bodyBrep;
            IwBrep.ReadFromMemoryStream(m_bodyBrepStream, out bodyBrep);
            IwBrep lastBodyBrep;
            IwBrep.ReadFromMemoryStream(lastRun.m_bodyBrepStream, out lastBodyBrep);
            // The body breps must match before the face breps are read at all.
            if (!bodyBrep.AreIdenticalBreps(lastBodyBrep)) return false;
            IwBrep facesBrepc;
            IwBrep.ReadFromMemoryStream(m_facesBrepStream, out facesBrepc);
            IwBrep lastfacesBrep;
            IwBrep.ReadFromMemoryStream(lastRun.m_facesBrepStream, out lastfacesBrep);
            if (!facesBrepc.AreIdenticalBreps(lastfacesBrep)) return false;
            return true;
        }

        #region IDisposable Overrides
        protected override void Dispose(bool disposing)
        {

            // The streams are released only on explicit disposal and then set to null, so a
            // repeated Dispose skips them.
            if (disposing)
            {
                if (null != m_bodyBrepStream)
                {
                    m_bodyBrepStream.Dispose();
                    m_bodyBrepStream = null;
                }
                if (null != m_facesBrepStream)
                {
                    m_facesBrepStream.Dispose();
                    m_facesBrepStream = null;
                }
            }
            base.Dispose(disposing);
        }
        #endregion
    }
}
