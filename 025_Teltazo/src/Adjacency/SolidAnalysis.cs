/*
 * Bundles the settings for analysing a solid. It wraps a SolidOffsetParameters instance, exposes
 * that instance's polygon brep, clearance distance and shell distance, and records whether the
 * solid is treated as not closed. It also carries sets of exterior and interior faces, which stay
 * null until a caller assigns them.
 */
namespace Adjacency
{
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Polygon;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    internal sealed class SolidAnalysis
    {
        private SolidOffsetParameters creator;
        private bool notClosedSolid;
        private HashSet<IwPolyFace> exteriorFaces;
        private HashSet<IwPolyFace> interiorFaces;
        [ThreadStatic]
        private IwTArray<IwPolyFace> faceBuffer;
        [ThreadStatic]
        private IwTArray<IwPolyEdge> edgeBuffer;
        [ThreadStatic]
        private IwTArray<IwPolyEdge> secondEdgeBuffer;

        /// <summary>
        /// Neither argument is checked; a null creator only fails when a delegating property is
        /// read.
        /// </summary>
        internal SolidAnalysis(SolidOffsetParameters creator, bool notClosedSolid)
        {
            this.NotClosedSolid = notClosedSolid;
            this.Creator = creator;
        }

        internal SolidOffsetParameters Creator
        {
            get
            {
                return this.creator;
            }
            set
            {
                this.creator = value;
            }
        }

        /// <summary>
        /// This property and the two distance properties read through Creator on each access, so
        /// they follow later changes to that object and throw if Creator is null.
        /// </summary>
        internal IwPolyBrep PolyBrep
        {
            get
            {
                return this.Creator.Poly;
            }
        }

        internal double ClearanceDistance
        {
            get
            {
                return this.Creator.ClearenceDistance;
            }
        }

        internal double ShellDistance
        {
            get
            {
                return this.Creator.ShellDistance;
            }
        }

        internal bool NotClosedSolid
        {
            get
            {
                return this.notClosedSolid;
            }
            set
            {
                this.notClosedSolid = value;
            }
        }

        internal HashSet<IwPolyFace> ExteriorFaces
        {
            get
            {
                return this.exteriorFaces;
            }
            set
            {
                this.exteriorFaces = value;
            }
        }

        internal HashSet<IwPolyFace> InteriorFaces
        {
            get
            {
                return this.interiorFaces;
            }
            set
            {
                this.interiorFaces = value;
            }
        }
    }
}
