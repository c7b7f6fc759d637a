using System;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
    //************************************************************************
    // Class
    //************************************************************************
    public class IwBrepConstructor
{
    //************************************************************************
    // Methods - Public
    //************************************************************************
    public IwBrepConstructor()
    {
        m_pBrep = null;
        m_pRegion = null;
        m_pShell = null;
        m_pInnerLUShell = null;
        m_pFace = null;
        m_pLoop = null;
        m_pEdge = null;
        m_pOldestEdgeuse = null;
        m_pOptionalOuterRegion = null;
    }

    /// <summary>
    /// Starts a new body; the tolerance must exceed 1e-12 and is copied to every face, edge and
    /// vertex made afterwards.
    /// </summary>
    public IwBrep StartBrep( double dTolerance )
    {
        IwAssert.IsTrue(m_pBrep == null);
        IwAssert.IsTrue(dTolerance > 1e-12);

        m_pBrep= new IwBrep();
        m_pBrep.SetTolerance(dTolerance);

        return m_pBrep;
    }

    public void EndBrep()
    {
        // A body may end only after every nested region, shell, face and loop has ended.
        if ((m_pBrep==null) || (m_pRegion!=null)||(m_pShell!=null)||(m_pInnerLUShell!=null)||(m_pFace!=null)||
            (m_pLoop!=null))
            IwAssert.Fails();

        m_pBrep=null;
    }

    /// <summary>
    /// bIsSolidRegion is not read; pOuterRegion, if given, receives the outer shells made before
    /// EndRegion.
    /// </summary>
    public IwRegion StartRegion(bool bIsSolidRegion, IwRegion pOuterRegion)
    {
        if ((m_pBrep==null)||(m_pRegion!=null))
            IwAssert.Fails();  // programmer error

        m_pRegion=new IwRegion();
        m_pBrep.PostInsert(m_pRegion);

        m_pOptionalOuterRegion=pOuterRegion;

        return m_pRegion;
    }

    public void EndRegion()
    {
        if ((m_pRegion==null)||(m_pShell!=null)||(m_pInnerLUShell!=null))
            IwAssert.Fails();

        m_pRegion=null;
        m_pOptionalOuterRegion=null;
    }

    /// <summary>
    /// Each shell gets an outer shell in the outer region (the infinite region when none was given)
    /// and, inside a region, an inner shell for the mate faceuses.
    /// </summary>
    public void StartShell(out IwShell rpOuterShell, out IwShell rpInnerShell)
    {
        if ((m_pBrep==null)||(m_pShell!=null)||(m_pInnerLUShell!=null))
            IwAssert.Fails(); // programmer error

        rpOuterShell=null;
        rpInnerShell=null;

        m_pShell=new IwShell();
        m_pShell.SetShellType(IwTopologyType.IwFaceuse);
        rpOuterShell=m_pShell;

        // The fallback is stored in the field, so later shells in the same region also go to the
        // infinite region.
        if (m_pOptionalOuterRegion==null)
            m_pOptionalOuterRegion=m_pBrep.InfiniteRegion;

        m_pOptionalOuterRegion.PostInsert(m_pShell);

        m_pInnerLUShell = null;

        if (m_pRegion == null)
            return;

        m_pInnerLUShell = new IwShell();
        m_pInnerLUShell.SetShellType(IwTopologyType.IwFaceuse);

        m_pRegion.PostInsert(m_pInnerLUShell);
        rpInnerShell = m_pInnerLUShell;
    }

    public void EndShell(bool bSewShell)
    {
        if ((m_pShell==null)||(m_pFace!=null))
            IwAssert.Fails();  // programmer error

        // Sewing runs over the whole body, using the edges and vertices gathered from this shell's
        // faces.
        if (bSewShell)
        {
            m_pBrep.ValidatePointers();

            IwTArray<IwFaceuse> faceuses = new IwTArray<IwFaceuse>();
            IwTArray<IwEdge> swEdges = new IwTArray<IwEdge>();
            IwTArray<IwEdge> swFaceEdges = new IwTArray<IwEdge>();
            IwTArray<IwVertex> swVertices = new IwTArray<IwVertex>();
            IwTArray<IwVertex> swFaceVertices = new IwTArray<IwVertex>();

            m_pShell.GetFaceuses(faceuses);
            for (int faceCounter = 0; faceCounter < faceuses.Size; faceCounter++)
            {
                // The per-face arrays are refilled for each face and appended to the shell totals,
                // so an item shared by two faces can appear twice.
                faceuses[faceCounter].Face.GetEdges(swFaceEdges);
                faceuses[faceCounter].Face.GetVertices(swFaceVertices);
                int edgeIndex = swEdges.Append(swFaceEdges);
                int vertexIndex = swVertices.Append(swFaceVertices);
            }

            IwSew pSewTool = new IwSew(new IwSewCallBack(), m_pBrep.Tolerance, false, true);
            ParallelOptions option = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
            int m1, m2;
            double p1, p2;
            pSewTool.DoSewing(m_pBrep, option, swVertices, swEdges, out m1, out m2, out p1, out p2, false);

        }

        m_pShell=null;
        m_pInnerLUShell=null;
    }

    /// <summary>
    /// Makes a face with two faceuses that point to each other with opposite orientations; the
    /// first loop later attached to them becomes the outer loop.
    /// </summary>
    public IwFace StartFace( IwOrientationType eOutsideFaceuse )
    {
        if ((m_pBrep==null)||(m_pShell==null))
        {
            // tell the programmer they screwed up
            IwAssert.Fails();
            return null;
        }

        m_pFace=new IwFace();
        m_pBrep.AddToFaceListHead(m_pFace);
        m_pFace.m_dTol = m_pBrep.Tolerance;

        IwFaceuse pNewFU =new IwFaceuse();
        IwFaceuse pMateFU=new IwFaceuse();

        m_pFace.m_pFU=pNewFU;

        pNewFU.face=m_pFace;
        pMateFU.face=m_pFace;

        pNewFU.otherFaceuse=pMateFU;
        pMateFU.otherFaceuse=pNewFU;

        pNewFU.orientation = IwOrientationType.SameOrientation;
        pMateFU.orientation = IwOrientationType.OppositeOrientation;

        // The outward faceuse goes to the outer shell and the other to the inner shell; with no
        // region both go to the same shell.
        if (eOutsideFaceuse == IwOrientationType.SameOrientation)
        {
            m_pShell.PostInsert(pNewFU);

            if (m_pInnerLUShell != null)
                m_pInnerLUShell.PostInsert(pMateFU);
            else
                m_pShell.PostInsert(pMateFU);
        }
        else
        {
            if (m_pInnerLUShell != null)
                m_pInnerLUShell.PostInsert(pNewFU);
            else
                m_pShell.PostInsert(pNewFU);

            m_pShell.PostInsert(pMateFU);
        }

        return m_pFace;
    }

    public void EndFace()
    {
        if ((m_pFace==null)||(m_pLoop!=null))
            // programmer error
            IwAssert.Fails();

        m_pFace=null;
    }

    public IwLoop StartLoop()
    {
        if ((m_pBrep==null)||(m_pFace==null))
        {
            IwAssert.Fails(); // programmer error
        }

        // Clearing the current edge makes the next StartEdge open a new edgeuse ring.
        m_pEdge=null; // initialize

        m_pLoop=new IwLoop();
        IwLoopuse pNewLU=new IwLoopuse();
        IwLoopuse pMateLU=new IwLoopuse();
        m_pLoop.loopuse=pNewLU;

        pNewLU.m_pLoop=m_pLoop;
        pMateLU.m_pLoop=m_pLoop;

        m_pFace.m_pFU.PostInsert(pNewLU);
        m_pFace.m_pFU.otherFaceuse.PostInsert(pMateLU);
               
        // is this the first loopuse?
        if (pNewLU.NextListNode==pNewLU)    // yes it is
        {
            pNewLU.m_eOrientation = IwOrientationType.SameOrientation; // this is the outer loopuse 
            pMateLU.m_eOrientation = IwOrientationType.SameOrientation;
        }
        else
        {
            pNewLU.m_eOrientation = IwOrientationType.OppositeOrientation; // this is an inner loopuse
            pMateLU.m_eOrientation = IwOrientationType.OppositeOrientation;
        }

        pNewLU.m_pOtherLoopuse=pMateLU;
        pMateLU.m_pOtherLoopuse=pNewLU;

        return m_pLoop;
    }

    /// <summary>
    /// Gives every vertexuse of the loop an owning vertex, reusing one already attached to the next
    /// edgeuse, the radial edgeuse, or a closed edge's radial start before making a new one.
    /// </summary>
    public void EndLoop()
    {
        if (m_pLoop==null)
        {
            // programmer error
            IwAssert.Fails();
        }

        IwTArray<IwVertexuse> aVertexuses = new IwTArray<IwVertexuse>(64);
        m_pLoop.loopuse.GetVertexuses(aVertexuses);
        for (int ii=0; ii<aVertexuses.Size; ii++)
        {
	        IwVertexuse vu    =aVertexuses[ii];
	        IwEdgeuse   eu    =(IwEdgeuse)(vu.m_pOwner);
	        IwEdge      edge  =eu.Edge;
	        IwVertex    v=null;
	        IwEdgeuse   peu   =eu.Mate;
	        IwEdgeuse   peNext=peu.m_pCCW;
	        IwVertexuse pvu   =peNext.Vertexuse;
	        IwEdgeuse   rad   =eu.Radial;
	        IwVertexuse rvu   =null;
	        // When the radial edgeuse is the mate, the edge is used by this loop alone and there
	        // is no radial neighbour.
	        if (rad!=peu)
		        rvu=rad.m_pCCW.Vertexuse;

	        // this vertexuse has not been inserted in the vertexuse list
	        // of a vertex, as we assumed above.
	        if (vu.ListOwner==null)
	        {
		        // is someone else using this process, too?
		        if (pvu.ListOwner!=null)
			        // yes; take control of that vertex
			        v=(IwVertex)(pvu.ListOwner);
		        else
			        if ( (rvu!=null)&&(rvu.ListOwner!=null))
				        v=(IwVertex)(rvu.ListOwner);
			        else
				        if ((rad!=null)&&(rad.Vertexuse.ListOwner!=null)&&
                            (edge.Curve.IsClosed(edge.Interval, edge.Tolerance)))
					        v=(IwVertex)(rad.Vertexuse.ListOwner);
		
	        // after searching for a neighbor vertex, see
	        // if we still need a new one
	        if (v==null)
	        {
		        v=new IwVertex();
		        m_pBrep.AddToVertexListHead(v);
		        v.Tolerance=m_pBrep.Tolerance;
		
		        // we want the owner vertex location to be the same as
		        // the edgeuse's start vertexuse location, so that
		        // means original curve's start(end) point.
		        
		        IwAssert.NotNull(eu);
                IwEdge pEdge = eu.Edge;
                IwCurve pCurve = pEdge.Curve;
		        // A reversed edgeuse starts at the interval maximum, so for interval [2,5] the new
		        // vertex is placed at curve(5).
		        double dParam=pEdge.Interval.Min;
                if (eu.Orientation == IwOrientationType.OppositeOrientation)
			        dParam=pEdge.Interval.Max;
                IwVector3d s;
                pCurve.EvaluatePoint(dParam, out s);
                v.Point = s;
	        }
	
	        v.PostInsert(vu);
        }
        else
            // someone else must have come along before we did
            // and set this vertex
            v=(IwVertex)(vu.ListOwner);

        // so we have another guaranteed vertexuse
        if (pvu.ListOwner==null)
	        v.PostInsert(pvu);

        // now, by definition, these two vertices must not
        // be interior vertices of an edge, they MUST be real
        // edge ends.  this is because all space around any
        // edge on a miniloop will have the SAME gaussian cross
        // section (including the mate loop, if one exists).  thus
        // there is no way to build a trimming condition with miniloops
        // that will include a segment of one curve but not a segment
        // of the next curve.  put another way, we will never have to build
        // a physcal edge split on an active miniloop.
        if (eu.CWEdgeuse.Mate!=peNext)
            IwAssert.Fails();
        }
        // Ending the loop also forgets the current edge, so the next loop starts a new ring.
        m_pLoop=null;
        m_pEdge=null;
    }

    /// <summary>
    /// Builds a loop that is one vertex with no edges; both loopuses point to vertexuses of the
    /// same new vertex, and the loop is closed on return.
    /// </summary>
    public IwLoop StartAndEndSingleVertexLoop( IwVector3d crVertexPoint )
    {
        if ((m_pBrep==null)||(m_pFace==null))
        {
            // programmer error
            IwAssert.Fails();
        }

        IwLoop pLoop=StartLoop();

        IwAssert.NotNull(pLoop);

        IwLoopuse pMasterLU, pMateLU;
        pLoop.GetLoopuses(out pMasterLU, out pMateLU);

        IwVertexuse pMasterVU=new IwVertexuse();
        IwVertexuse pMateVU=new IwVertexuse();

        IwVertex pVertex=new IwVertex();

        // attach the vtxs to the loopuses
        pVertex.PostInsert(pMasterVU);
        pVertex.PostInsert(pMateVU);

        // attach the vtxus peers
        pMasterLU.m_pChild=pMasterVU;
        pMateLU.m_pChild=pMateVU;

        pMasterLU.m_eChildType=IwTopologyType.IwVertexuse;
        pMateLU.m_eChildType=IwTopologyType.IwVertexuse;

        pMasterVU.m_pOwner=pMasterLU;
        pMasterVU.m_eTopologyType=IwTopologyType.IwLoopuse;

        pMateVU.m_pOwner=pMateLU;
        pMateVU.m_eTopologyType=IwTopologyType.IwLoopuse;

        pVertex.Point =crVertexPoint;
        pVertex.Tolerance=m_pBrep.Tolerance;
        m_pBrep.AddToVertexListHead(pVertex);

        // the miniloop is complete
        m_pLoop=null;

        return pLoop;
    } // StartAndEndSingleVertexLoop

    /// <summary>
    /// Adds an edgeuse pair to the current loop; an existing edge must be lamina, and its vertices
    /// are reused with start and end swapped when the orientations differ.
    /// </summary>
    public IwEdge StartEdge(IwOrientationType eOrientationInLoop,
	    IwEdge pOptExistingEdge, IwVertex pOptExistingStartVertex,
	    IwVertex pOptExistingEndVertex)
    {
        IwAssert.NotNull(m_pLoop);

        IwEdge pEdge;

        if (pOptExistingEdge == null)
        {
            pEdge = new IwEdge();

            m_pBrep.AddToEdgeListHead(pEdge);
            pEdge.m_dTol = m_pBrep.Tolerance; // start with tol from above
        }
        else
            pEdge = pOptExistingEdge;

        // make the new edgeuses and attach to edgeuses
        IwEdgeuse pMasterEU = new IwEdgeuse();
        IwEdgeuse pMateEU = new IwEdgeuse();

        IwVertexuse pMasterVU = new IwVertexuse();
        IwVertexuse pMateVU = new IwVertexuse();

        pMasterEU.m_pVU = pMasterVU;
        pMateEU.m_pVU = pMateVU;

        pMasterVU.m_pOwner = pMasterEU;
        pMateVU.m_pOwner = pMateEU;

        pMasterVU.m_eTopologyType = IwTopologyType.IwEdgeuse;
        pMateVU.m_eTopologyType = IwTopologyType.IwEdgeuse;

        // we know directly the orientation of the SU with relation
        // to the loop.  we know it must be opposite to the PU, since
        // the PU is always a firs order uv sense witht the face.

        if (eOrientationInLoop == IwOrientationType.SameOrientation)
        {
            pMasterEU.m_eOrientation = IwOrientationType.SameOrientation;
            pMateEU.m_eOrientation = IwOrientationType.OppositeOrientation;
        }
        else
        {
            pMasterEU.m_eOrientation = IwOrientationType.OppositeOrientation;
            pMateEU.m_eOrientation = IwOrientationType.SameOrientation;
        }

        pMasterEU.m_tEdgeuseType = IwTopologyType.IwLoopuse;
        pMateEU.m_tEdgeuseType = IwTopologyType.IwLoopuse;

        // The loopuse always points to the newest edgeuse, so after the loop is built it holds the
        // last edge added.
        pMasterEU.m_pSorLU = m_pLoop.loopuse;
        m_pLoop.loopuse.m_pChild = pMasterEU;

        pMateEU.m_pSorLU = m_pLoop.loopuse.m_pOtherLoopuse;
        m_pLoop.loopuse.m_pOtherLoopuse.m_pChild = pMateEU;

        if (m_pEdge == null)
        {
            // first in loop
            pMasterEU.m_pCCW = pMasterEU;
            pMasterEU.m_pCW = pMasterEU;
            pMateEU.m_pCCW = pMateEU;
            pMateEU.m_pCW = pMateEU;
        }
        else
        {
            // The new master goes just before the first edgeuse in the counter-clockwise ring and
            // the mate goes into the mate ring in the reverse direction, so the mate loop runs the
            // other way.
            IwEdgeuse pKid = m_pOldestEdgeuse;
            IwEdgeuse pKidMate = pKid.Mate;
            pMasterEU.m_pCCW = pKid.m_pCCW;
            pMasterEU.m_pCCW.m_pCW = pMasterEU;
            pKid.m_pCCW = pMasterEU;
            pMasterEU.m_pCW = pKid;

            pMateEU.m_pCW = pKidMate.m_pCW;
            pMateEU.m_pCW.m_pCCW = pMateEU;
            pKidMate.m_pCW = pMateEU;
            pMateEU.m_pCCW = pKidMate;
        }

        if (pOptExistingEdge == null)
        {
            if (pOptExistingStartVertex != null)
                pOptExistingStartVertex.PostInsert(pMasterVU);

            if (pOptExistingEndVertex != null)
                pOptExistingEndVertex.PostInsert(pMateVU);

            // The edgeuse running with the edge is inserted first, so it becomes the edge's
            // primary edgeuse.
            if (pMasterEU.Orientation == IwOrientationType.SameOrientation)
            {
                pEdge.PostInsert(pMasterEU);
                pEdge.PostInsert(pMateEU);
            }
            else
            {
                pEdge.PostInsert(pMateEU);
                pEdge.PostInsert(pMasterEU);
            }
        }
        else
        {
            if (!pEdge.IsLamina())
                IwAssert.Fails();
            // Do the best we can, but don't freak.
            IwEdgeuse pOldEdgeuse = pEdge.PrimaryEdgeuse;
            IwEdgeuse mate = pOldEdgeuse.Mate;
            pEdge.AddOrientedEUPair(pMasterEU, pMateEU, mate);
            // Setup any vertices
            IwVertexuse oldVU = pOldEdgeuse.Vertexuse;
            if (pOldEdgeuse.Orientation == pMasterEU.Orientation)
            {
                IwVertex owner = oldVU.Vertex;
                if (owner != null)
                    owner.PostInsert(pMasterVU);
                owner = mate.Vertexuse.Vertex;
                if (owner != null)
                    owner.PostInsert(pMateVU);
            }
            else
            {
                IwVertex owner = oldVU.Vertex;
                if (owner != null)
                    owner.PostInsert(pMateVU);
                owner = mate.Vertexuse.Vertex;
                if (owner != null)
                    owner.PostInsert(pMasterVU);
            }
        }

        m_pEdge = pEdge;
        m_pOldestEdgeuse = pMasterEU;
        return m_pEdge;
    }

    /// <summary>
    /// Sets the current edge's interval from two nodes; a point is dropped onto the curve and, on
    /// failure, dropped again with 100 times the edge tolerance.
    /// </summary>
    public void SetLimits( IwVertexNode crStartVertexNode, IwVertexNode crEndVertexNode )
    {
	       if (m_pEdge==null || m_pEdge.Curve==null)
		        // programmer error
		        IwAssert.Fails();

	        IwCurve pCurve=m_pEdge.Curve;

	        // find the parameters for the limiting points
           
	        // is the parameter directly on the vertex node?
	        double s, e;
	        // Only type 1 skips dropping; type 0 and type 2 are both treated as points.
	        if (crStartVertexNode.m_lType==1)
		        // yes
		        s=crStartVertexNode.m_dParameter;
	        else
	        {
		        // drop the point - the start and end limits are pretty tight
		        // for this routine, so we have to be carefull.  the vertex may not
		        // be a good parameter.
		        // if we fail, we must be far off, so bump up the tolerance.
		        double dParam;
		        bool bOK;
		        pCurve.DropPoint(pCurve.NaturalInterval, crStartVertexNode.m_vPoint, null, m_pEdge.Tolerance, null, out bOK, out e, out dParam);
		        if (!bOK)
		        {
			        pCurve.DropPoint(pCurve.NaturalInterval, crStartVertexNode.m_vPoint, null, 
				        m_pEdge.Tolerance*100.0, null, out bOK, out e, out dParam);
			
			        if (!bOK)
				        IwAssert.Fails();	// programmer is flipping us off...
		        }
		
		        s=e;
	        } // end of handling vertex

	        // do the same for the end vertex
	        if (crEndVertexNode.m_lType==1)
		        e=crEndVertexNode.m_dParameter;
	        else
	        {
		        double dParam;
		        bool bOK;
		        pCurve.DropPoint(pCurve.NaturalInterval, crEndVertexNode.m_vPoint, null,
			        m_pEdge.Tolerance, null, out bOK, out e, out dParam);
		        if (!bOK)
		        {

			        pCurve.DropPoint(pCurve.NaturalInterval, crEndVertexNode.m_vPoint, null,
				        m_pEdge.Tolerance*100.0, null, out bOK, out e, out dParam);
			
			        if (!bOK)
				        IwAssert.Fails();	// programmer is flipping us off...
		        }
		
		        // On a closed curve a start and end closer than 1e-12 mean a whole turn, so the
		        // end moves to the natural maximum instead of leaving a zero-length edge.
		        if (Math.Abs(e-s)<1e-12)
			        if (pCurve.IsClosed(pCurve.NaturalInterval))
				        // two vertices coincide, case is for closed curve where
				        // the drop point on edge will not be big enough and we
				        // would think it is closed (zero length)
				        e=pCurve.NaturalInterval.Max;
	        } // end of handling e vertex
	        m_pEdge.m_vInterval.SetMinMax(s,e);
    }

    public void EndEdge()
    {
        IwAssert.NotNull(m_pEdge);
    }

    /// <summary>
    /// A surface that is not yet owned goes to this face; an owned surface is shared through a
    /// CFace grouping the faces that use it.
    /// </summary>
    public void SetFaceSurface( IwSurface pSurface, IwExtent2d crUVDomain )
    {
        IwFace pSurfaceOwner = (IwFace)pSurface.SurfaceOwner;
        if (pSurfaceOwner == null)
        {
            pSurface.SetOwner(m_pFace);
            m_pFace.m_pSurface = pSurface;
        }
        else
        {
            IwCFace pCFace = null;
            pCFace = pSurfaceOwner as IwCFace;

            if (pCFace != null)
            {
                pCFace.AddFace(m_pFace);
            }
            else
            {
                pCFace = new IwCFace(pSurfaceOwner, m_pFace);

                m_pBrep.AddToCFaceListHead(pCFace);
            }
        }
        m_pFace.m_vUVDomain = crUVDomain;
    }

    public void SetEdgeCurve( IwCurve pCurve, bool bUVCurve )
    {
	     if (m_pEdge==null || m_pOldestEdgeuse==null)
		    // programmer error
		    IwAssert.Fails();

	    // The face is taken from the edgeuse added last in this loop, which is the edgeuse that
	    // gets the uv trim curve.
	    IwFace pPuFace = m_pOldestEdgeuse.Face;
	    IwSurface pPuSurface = pPuFace.Surface;

	    // A 3D curve may be set only once per edge; setting it again stops on an assertion.
	    if (!bUVCurve)
	    {
		    // global - trivial
		    if (m_pEdge.m_pCurve == null)
		    {
			    m_pEdge.m_pCurve = pCurve;
			    pCurve.SetOwner(m_pEdge);
		    }
		    else
			    IwAssert.Fails();
	    }
	    else  // 2D DECLARATION
	    {
		    // if the edgeuse in pu type already has a uv curve, then the uv curve
		    // is not going to be the middle
		    double dMiddle = 0.0;

		    // handle the uv's - usefull for both lifting and so forth
		    m_pOldestEdgeuse.SetUVTrimCurve(pCurve, dMiddle);

		    IwAssert.NotNull( m_pOldestEdgeuse.m_pUVTrimCurve);

		    // now handle the 3D curve
		    if (m_pEdge.m_pCurve == null)
		    {
			    // turn the surface off...
			    double dTangentAct;
			    IwCurve pLiftedCurve;
			    IwFace pSurfaceOwner=(IwFace)pPuSurface.SurfaceOwner;
                // The surface has no owner while the curve is lifted, and its face is set back
                // afterwards.
                pPuSurface.SetOwner(null);
			    pPuSurface.LiftCurve(pSurfaceOwner.UVDomain, 
				    m_pOldestEdgeuse.m_pUVTrimCurve, pCurve.NaturalInterval,
				    m_pEdge.Tolerance, out dTangentAct, out pLiftedCurve, true);

			    // turn surface back on
			    pPuSurface.SetOwner(pPuFace);

			    IwAssert.NotNull(pLiftedCurve);
			    m_pEdge.m_pCurve = pLiftedCurve;

			    pLiftedCurve.SetOwner(m_pEdge);
		    }

	    } // end of 2d declared curve
    }

    //************************************************************************
    // Members - Private
    //************************************************************************
    private IwBrep m_pBrep;
    private IwRegion m_pRegion;
    private IwRegion m_pOptionalOuterRegion;
    private IwShell m_pShell;
    private IwShell m_pInnerLUShell;
    private IwFace m_pFace;
    private IwLoop m_pLoop;
    private IwEdge m_pEdge;
    private IwEdgeuse m_pOldestEdgeuse;
}
}
