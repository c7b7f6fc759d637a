namespace Teltazo.SolidsSharp.Brep{
using System.Drawing;
using System.Collections;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using System.Threading.Tasks;

public partial class IwBrepCache : IwCacheObj
{
    private IwBrep        m_rBrep     = null;
    private IwPolyBrep    m_rPolyBrep = null;
    private IwTree<IwAObject>           m_rVertexTree;
    private IwTree<IwAObject>           m_rCurveTree;
    private IwTree<IwAObject>           m_rSurfaceTree;



    /// <summary>
    /// Accepts either a solid or its polygon form. The argument is kept in exactly one of the two
    /// fields, and anything else leaves both null, so a later BuildTrees call fails its own
    /// assertion.
    /// </summary>
    public IwBrepCache(IwAObject cpBrepOrPolyBrep)
    {
        m_rBrep = cpBrepOrPolyBrep as IwBrep;
        if (m_rBrep == null)
        {
            m_rPolyBrep = cpBrepOrPolyBrep as IwPolyBrep;
            if (m_rPolyBrep == null)
            {
                IwAssert.Message("\x86C4\xD670\x8B8B\xB9AD\x57AF\x8BAE\x884A\xF688\x849C\x4D26\x4826\x4787\x34D7\x6417\x6DE5\x4831\x6C66\x8F92\xE257\x9215\x5707\x58C9\x421C\x40CD\x340A\x1E3D\x103C\x425D\x161B\x471C\x4DBA\x3103\x2023\x3524\x23A9\x4A9B\x40FD");
            }
        }
    }
    


    /// <summary>
    /// Releases the three trees and drops the model references only on an explicit dispose. The
    /// IsDisposed flag makes a second call do nothing.
    /// </summary>
    protected override void Dispose(  bool  baDisposing  )
    {
        if  ( IsDisposed == false)
        {
            if  (baDisposing)
            {
                if  (m_rVertexTree != null)
                m_rVertexTree.Dispose();

                if  (m_rCurveTree != null)
                m_rCurveTree.Dispose();

                if  (m_rSurfaceTree != null)
                m_rSurfaceTree.Dispose();
               
                m_rBrep =  null;
                m_rPolyBrep =  null;
            }


            base.Dispose(  baDisposing  );
            IsDisposed = true;
        }
    }
    
    /// <summary>
    /// Stays null until one of the build methods has run, and becomes null-free only after all
    /// three trees are plugged in together.
    /// </summary>
    public IwTree<IwAObject> VertexTree
    {
        get {return m_rVertexTree;}
    }
    

    public IwTree<IwAObject> CurveTree
    {
        get{return m_rCurveTree;}
    }

    public IwTree<IwAObject> SurfaceTree
    {
        get{return m_rSurfaceTree;}
    }
    
    
  
    /// <summary>
    /// Builds the trees from chosen polygon faces, edges and vertices, and any of the three lists
    /// may be null. Items whose IsSelectable is false are left out of both the total box and the
    /// trees. The method may run only once per cache, because each tree field must still be null.
    /// </summary>
    public void BuildPolyTrees(  IwTArray<IwPolyFace> optPolyFaces, IwTArray<IwPolyEdge> optPolyEdges, IwTArray<IwPolyVertex>  optPolyVertices  )
    {
        IwAssert.IsTrue(  m_rVertexTree == null  );
        IwAssert.IsTrue(  m_rCurveTree == null  );
        IwAssert.IsTrue(  m_rSurfaceTree == null  );
        

        int             i;
        IwExtent3d      sTotalBBox = new  IwExtent3d();

    
        if  (optPolyFaces != null)
        {
            for  (i = 0; i < optPolyFaces.Size; i++)
            {
                IwPolyFace  rPolyFace = optPolyFaces[i];
                if  (  rPolyFace.IsSelectable == false  )
                continue;

                IwExtent3d  sBBox = new  IwExtent3d();
                rPolyFace.CalculateBoundingBox(    ref sBBox );

                
                //  The first time we don't need to call AddExtent but simply assign the first extent.
                if  (i == 0) 
                sTotalBBox = sBBox;
                else
                sTotalBBox.Union(  sBBox, ref sTotalBBox  );
            }
        }
        
        //  To guarantee that we also includes side edge and vertex in the total bbox
        //  extent the total bbox with the side edges and the vertices.
        if  (optPolyEdges != null)
        {
            for  (i = 0; i < optPolyEdges.Size; i++)
            {
                IwPolyEdge  rPolyEdge = optPolyEdges[i];
                if  (  rPolyEdge.IsSelectable == false  )
                continue;

                sTotalBBox.AddPoint3d(  rPolyEdge.StartPoint  );
                sTotalBBox.AddPoint3d(  rPolyEdge.EndPoint  );
            }
        }
        
        
        if  (optPolyVertices != null)
        {
            for  (i = 0; i < optPolyVertices.Size; i++)
            {
                IwPolyVertex  rPolyVertex = optPolyVertices[i];
                if  (  rPolyVertex.IsSelectable == false  )
                continue;

                sTotalBBox.AddPoint3d(  rPolyVertex.Point  );
            }
        }



        
        //  Expand the box by 10% size
        double      bboxLength = sTotalBBox.DiagonalVector.Length();
        sTotalBBox.ExpandAbsolute(  bboxLength * 0.1  );
        
        

        //  Create the spatial trees
        IwTree<IwAObject>   rVertexTree  = new  IwTree<IwAObject>(  sTotalBBox  );
        IwTree<IwAObject>   rCurveTree   = new  IwTree<IwAObject>(  sTotalBBox  );
        IwTree<IwAObject>   rSurfaceTree = new  IwTree<IwAObject>(  sTotalBBox  );


         
        //  Add the edge set of PolyEdge to the rCurveTree
        if  (optPolyEdges != null)
        {
            for  (i = 0; i < optPolyEdges.Size; i++)
            {
                IwPolyEdge      rPolyEdge = optPolyEdges[i];
                if  (  rPolyEdge.IsSelectable == false  )
                continue;

                IwExtent3d      sBBox = new  IwExtent3d();
                rPolyEdge.CalculateBoundingBox(    ref sBBox );
                // The edge tolerance widens its box, so a pick within tolerance of the edge still
                // finds it.
                sBBox.ExpandAbsolute(  rPolyEdge.Tolerance  );

                rCurveTree.AddToSpatialTree(  sBBox, rPolyEdge  );
            }
        }

    

        //  Add the vertex set of PolyEdge to the rVertexTree
        if  (optPolyVertices != null)
        {
            for  (i = 0; i < optPolyVertices.Size; i++)
            {
                IwPolyVertex    rPolyVertex = optPolyVertices[i];
                if  (  rPolyVertex.IsSelectable == false  )
                continue;

                IwExtent3d      sBBox = new  IwExtent3d( rPolyVertex.Point );
                sBBox.ExpandAbsolute(  rPolyVertex.Tolerance  );

                rVertexTree.AddToSpatialTree(  sBBox, rPolyVertex  );
            }
        }
        

        //  Then add the PolyFace set to the Surface Tree
        if  (optPolyFaces != null)
        {
            for  (i = 0; i < optPolyFaces.Size; i++)
            {
                IwPolyFace      rPolyFace = optPolyFaces[i];
                if  (  rPolyFace.IsSelectable == false  )
                continue;

                IwExtent3d      sBBox = new  IwExtent3d();
                rPolyFace.CalculateBoundingBox(    ref sBBox );
                
                // Face boxes are stored without any tolerance padding, unlike the boxes for edges
                // and vertices.
                rSurfaceTree.AddToSpatialTree(  sBBox, rPolyFace  );
            }
        }
    

        //
        //  Plug in the new trees
        //
        m_rVertexTree    = rVertexTree;
        m_rCurveTree     = rCurveTree;
        m_rSurfaceTree   = rSurfaceTree;
    }
    




    //
    //  This special case of building the trees based on PolyFaces uses
    //  the edges along the faces to build the trees, (instead of adding more edges to the poly edge set)
    //
    public void    BuildPolyTrees(
        IwTArray<IwPolyFace>    rPolyFaces
        )
    {
        IwAssert.IsTrue(  m_rVertexTree == null  );
        IwAssert.IsTrue(  m_rCurveTree == null  );
        IwAssert.IsTrue(  m_rSurfaceTree == null  );
        

        int             i;
        IwExtent3d      sTotalBBox = new  IwExtent3d();
        IwTArray<IwPolyEdge>        rPolyEdges = new IwTArray<IwPolyEdge>();


        for  (i = 0; i < rPolyFaces.Size; i++)
        {
            IwPolyFace      rPolyFace = rPolyFaces[i];
            if  (  rPolyFace.IsSelectable == false  )
            continue;

            IwExtent3d      sBBox = new  IwExtent3d();
            rPolyFace.CalculateBoundingBox(    ref sBBox );

            
            //  The first time we don't need to call AddExtent but simply assign the first extent.
            if  (i == 0) 
            sTotalBBox = sBBox;
            else
            sTotalBBox.Union(  sBBox, ref sTotalBBox  );

                
            //  We will also add all the edges from these PolyFaces to the total set
            IwTArray<IwPolyEdge>    rTFacePolyEdges = new  IwTArray<IwPolyEdge>();
            rPolyFace.GetPolyEdges(    rTFacePolyEdges );
            // The status that Append returns is not checked.
            int nStatus = rPolyEdges.Append(  rTFacePolyEdges  );
        }
        

        
        //  Expand the box by 10% size
        double      bboxLength = sTotalBBox.DiagonalVector.Length();
        sTotalBBox.ExpandAbsolute(  bboxLength * 0.1  );
        

        //  Create the spatial trees
        IwTree<IwAObject>   rVertexTree  = new  IwTree<IwAObject>(  sTotalBBox  );
        IwTree<IwAObject>   rCurveTree   = new  IwTree<IwAObject>(  sTotalBBox  );
        IwTree<IwAObject>   rSurfaceTree = new  IwTree<IwAObject>(  sTotalBBox  );


        //  Add the PolyEdge set to the rCurveTree (and all the associated start and end vertices of the PolyEdges, to the rVertexTree)
        for  (i = 0; i < rPolyEdges.Size; i++)
        {
            IwPolyEdge      rPolyEdge = rPolyEdges[i];
            if  (  rPolyEdge.IsSelectable == false  )
            continue;

            IwExtent3d      sPolyEdgeBBox = new  IwExtent3d();
            rPolyEdge.CalculateBoundingBox(    ref sPolyEdgeBBox );
            sPolyEdgeBBox.ExpandAbsolute(  rPolyEdge.Tolerance  );
            //  make sure the edge is added before the vertex in the tree. This will help with operations that needs
            //  the edges in a tree where the objects are added in a certain order.
            rCurveTree.AddToSpatialTree(  sPolyEdgeBBox, rPolyEdge  );


            IwPolyVertex    rPolyVertex = rPolyEdge.StartVertex;
            
            IwExtent3d      sVertexBBox = new  IwExtent3d( rPolyVertex.Point );
            sVertexBBox.ExpandAbsolute(  rPolyVertex.Tolerance  );

            rVertexTree.AddToSpatialTree(  sVertexBBox, rPolyVertex  );


            rPolyVertex = rPolyEdge.EndVertex;
            
            sVertexBBox = new  IwExtent3d( rPolyVertex.Point );
            sVertexBBox.ExpandAbsolute(  rPolyVertex.Tolerance  );
            
            rVertexTree.AddToSpatialTree(  sVertexBBox, rPolyVertex  );
        }
        

        //  Then add the PolyFace set to the Surface Tree
        if  (rPolyFaces != null)
        {
            for  (i = 0; i < rPolyFaces.Size; i++)
            {
                IwPolyFace      rPolyFace = rPolyFaces[i];
                if  (  rPolyFace.IsSelectable == false  )
                continue;

                IwExtent3d      sBBox = new  IwExtent3d();
                rPolyFace.CalculateBoundingBox(    ref sBBox );
                
                rSurfaceTree.AddToSpatialTree(  sBBox, rPolyFace  );
            }
        }
    

        //
        //  Plug in the new trees
        //
        m_rVertexTree    = rVertexTree;
        m_rCurveTree     = rCurveTree;
        m_rSurfaceTree   = rSurfaceTree;
    }
    




    //
    //  A special case of building the trees - only with edges
    //  This will build all the 3 trees with only polyEdges, and vertices but no polyFaces.
    //
    public void    BuildPolyTrees(
        IwTArray<IwPolyEdge>    rPolyEdges
        )
    {
        IwAssert.IsTrue(  m_rVertexTree == null  );
        IwAssert.IsTrue(  m_rCurveTree == null  );
        IwAssert.IsTrue(  m_rSurfaceTree == null  );
        

        int             i;
        IwExtent3d      sTotalBBox = new  IwExtent3d();

        for  (i = 0; i < rPolyEdges.Size; i++)
        {
            IwPolyEdge      rPolyEdge = rPolyEdges[i];
            if  (  rPolyEdge.IsSelectable == false  )
            continue;

            IwExtent3d      sCurveBBox = new  IwExtent3d();
            rPolyEdge.CalculateBoundingBox(    ref sCurveBBox );

            
            //  The first time we don't need to call AddExtent but simply assign the first extent.
            if  (i == 0) 
            sTotalBBox = sCurveBBox;
            else
            sTotalBBox.Union(  sCurveBBox, ref sTotalBBox  );
        }
        

        //  Expand the box by 10% size
        double      bboxLength = sTotalBBox.DiagonalVector.Length();
        sTotalBBox.ExpandAbsolute(  bboxLength * 0.1  );
        

        //  Create the spatial trees
        IwTree<IwAObject>   rVertexTree  = new  IwTree<IwAObject>(  sTotalBBox  );
        IwTree<IwAObject>   rCurveTree   = new  IwTree<IwAObject>(  sTotalBBox  );
        IwTree<IwAObject>   rSurfaceTree = new  IwTree<IwAObject>(  sTotalBBox  );

         
        //  Add the edge set of PolyEdge to the rCurveTree (and all the associated start and end vertices of the PolyEdges, to the rVertexTree)
        for  (i = 0; i < rPolyEdges.Size; i++)
        {
            IwPolyEdge      rPolyEdge = rPolyEdges[i];
            if  (  rPolyEdge.IsSelectable == false  )
            continue;

            IwExtent3d      sCurveBBox = new  IwExtent3d();
            rPolyEdge.CalculateBoundingBox(    ref sCurveBBox );
            sCurveBBox.ExpandAbsolute(  rPolyEdge.Tolerance  );
            //  make sure the edge is added before the vertex in the tree. This will help with operations that needs
            //  the edges in a tree where the objects are added in a certain order.
            rCurveTree.AddToSpatialTree(  sCurveBBox, rPolyEdge  );


            IwPolyVertex    rPolyVertex = rPolyEdge.StartVertex;
            
            IwExtent3d      sVertexBBox = new  IwExtent3d( rPolyVertex.Point );
            sVertexBBox.ExpandAbsolute(  rPolyVertex.Tolerance  );

            rVertexTree.AddToSpatialTree(  sVertexBBox, rPolyVertex  );


            rPolyVertex = rPolyEdge.EndVertex;
            
            sVertexBBox = new  IwExtent3d( rPolyVertex.Point );
            sVertexBBox.ExpandAbsolute(  rPolyVertex.Tolerance  );
            
            rVertexTree.AddToSpatialTree(  sVertexBBox, rPolyVertex  );
        }
        

    

        //
        //  Plug in the new trees
        //
        m_rVertexTree    = rVertexTree;
        m_rCurveTree     = rCurveTree;
        m_rSurfaceTree   = rSurfaceTree;
    }
    






    //
    //  A special case of building the trees - only with vertices
    //  This will build all the 3 trees with only vertices but no polyFaces and polyEdges.
    //
    public void    BuildPolyTrees(
        IwTArray<IwPolyVertex>  rPolyVerts
        )
    {
        IwAssert.IsTrue(  m_rVertexTree == null  );
        IwAssert.IsTrue(  m_rCurveTree == null  );
        IwAssert.IsTrue(  m_rSurfaceTree == null  );
        

        int             i;
        IwExtent3d      sTotalBBox = new  IwExtent3d();
        

        for  (i = 0; i < rPolyVerts.Size; i++)
        {
            IwPolyVertex    rPolyVertex = rPolyVerts[i];
            if  (  rPolyVertex.IsSelectable == false  )
            continue;

            IwExtent3d      sBBox = new  IwExtent3d( rPolyVertex.Point );
            
            
            //  The first time we don't need to call AddExtent but simply assign the first extent.
            if  (i == 0) 
            sTotalBBox = sBBox;
            else
            sTotalBBox.Union(  sBBox, ref sTotalBBox  );
        }
        

        //  Expand the total box by 10% size
        double      bboxLength = sTotalBBox.DiagonalVector.Length();
        sTotalBBox.ExpandAbsolute(  bboxLength * 0.1  );
        

        //  Initialize the 3 trees
        IwTree<IwAObject>   rVertexTree  = new  IwTree<IwAObject>(  sTotalBBox  );
        IwTree<IwAObject>   rCurveTree   = new  IwTree<IwAObject>(  sTotalBBox  );
        IwTree<IwAObject>   rSurfaceTree = new  IwTree<IwAObject>(  sTotalBBox  );

         
        //  Add the vertex set of PolyEdge to the rVertexTree
        for  (i = 0; i < rPolyVerts.Size; i++)
        {
            IwPolyVertex    rPolyVertex = rPolyVerts[i];
            if  (  rPolyVertex.IsSelectable == false  )
            continue;
            
            IwExtent3d      sVertexBBox = new  IwExtent3d( rPolyVertex.Point );
            sVertexBBox.ExpandAbsolute(  rPolyVertex.Tolerance  );

            rVertexTree.AddToSpatialTree(  sVertexBBox, rPolyVertex  );
        }
        

    

        //
        //  Plug in the new trees
        //
        m_rVertexTree    = rVertexTree;
        m_rCurveTree     = rCurveTree;
        m_rSurfaceTree   = rSurfaceTree;
    }
    






    //
    //  This Build assume a number of actions has been performed to evaluate boolean operations, resulting in an explicit
    //  set list of faces and edges and vertices. This can then be used for selection purpose in the StarDraw display list
    //  It is important that the only polygon entities are in these lists. No BSplines.
    //
    public void    BuildBrepTrees(
        IwTArray<IwFace>    optPolyFaces, 
        IwTArray<IwEdge>    optPolyEdges, 
        IwTArray<IwVertex>  optPolyVertices
        )
    {
        IwAssert.IsTrue(  m_rVertexTree == null  );
        IwAssert.IsTrue(  m_rCurveTree == null  );
        IwAssert.IsTrue(  m_rSurfaceTree == null  );
        

        int             i;
        IwExtent3d      sTotalBBox = new IwExtent3d(); sTotalBBox.Init();

        if  (optPolyFaces != null)
        {
            for  (i = 0; i < optPolyFaces.Size; i++)
            {
                IwFace  rPolyFace = optPolyFaces[i];
                if  (  rPolyFace.IsSelectable == false  )
                continue;

                IwExtent3d  sBBox = new IwExtent3d();
                rPolyFace.CalculateBoundingBox(    ref sBBox );

                sTotalBBox.Union(  sBBox, ref sTotalBBox  );
            }
        }
        

        if  (optPolyEdges != null)
        {
            for  (i = 0; i < optPolyEdges.Size; i++)
            {
                IwEdge  rPolyEdge = optPolyEdges[i];
                IwExtent3d      sBBox = new IwExtent3d();
                
                if  (  rPolyEdge.IsSelectable == false  )
                continue;

                // An edge is bounded by its curve over the edge interval only, not over the
                // curve's full range.
                rPolyEdge.Curve.CalculateBoundingBox( rPolyEdge.Interval, ref sBBox );
                
                sTotalBBox.Union(  sBBox, ref sTotalBBox  );
            }
        }
        
        
        
        if  (optPolyVertices != null)
        {
            for  (i = 0; i < optPolyVertices.Size; i++)
            {
                IwVertex  rPolyVertex = optPolyVertices[i];
                if  (  rPolyVertex.IsSelectable == false  )
                continue;

                sTotalBBox.AddPoint3d(  rPolyVertex.Point  );
            }
        }


        
        //  Expand the box by 10% size
        double      bboxLength = sTotalBBox.DiagonalVector.Length();
        sTotalBBox.ExpandAbsolute(  bboxLength * 0.1  );
        
        

        //  Create the spatial trees
        IwTree<IwAObject>   rVertexTree  = new  IwTree<IwAObject>(  sTotalBBox  );
        IwTree<IwAObject>   rCurveTree   = new  IwTree<IwAObject>(  sTotalBBox  );
        IwTree<IwAObject>   rSurfaceTree = new  IwTree<IwAObject>(  sTotalBBox  );


         
        //  Add the edge set of IwEdge to the rCurveTree
        if  (optPolyEdges != null)
        {
            for  (i = 0; i < optPolyEdges.Size; i++)
            {
                IwEdge      rPolyEdge = optPolyEdges[i];
                if  (  rPolyEdge.IsSelectable == false  )
                continue;

                IwExtent3d      sBBox = new IwExtent3d();
                rPolyEdge.Curve.CalculateBoundingBox( rPolyEdge.Interval, ref sBBox );
                sBBox.ExpandAbsolute(  rPolyEdge.Tolerance  );

                rCurveTree.AddToSpatialTree(  sBBox, rPolyEdge  );
            }
        }

    

        //  Add the vertex set of IwEdge to the rVertexTree
        if  (optPolyVertices != null)
        {
            for  (i = 0; i < optPolyVertices.Size; i++)
            {
                IwVertex    rPolyVertex = optPolyVertices[i];
                if  (  rPolyVertex.IsSelectable == false  )
                continue;
               
                IwExtent3d      sBBox = new  IwExtent3d( rPolyVertex.Point );
                sBBox.ExpandAbsolute(  rPolyVertex.Tolerance  );

                rVertexTree.AddToSpatialTree(  sBBox, rPolyVertex  );
            }
        }
        

        //  Then add the IwFace set to the Surface Tree
        if  (optPolyFaces != null)
        {
            for  (i = 0; i < optPolyFaces.Size; i++)
            {
                IwFace      rPolyFace = optPolyFaces[i];
                if  (  rPolyFace.IsSelectable == false  )
                continue;

                IwExtent3d      sBBox = new IwExtent3d();
                rPolyFace.CalculateBoundingBox(    ref sBBox );
                
                rSurfaceTree.AddToSpatialTree(  sBBox, rPolyFace  );
            }
        }
    

        //
        //  Plug in the new trees
        //
        m_rVertexTree    = rVertexTree;
        m_rCurveTree     = rCurveTree;
        m_rSurfaceTree   = rSurfaceTree;
    }
    

    
    /// <summary>
    /// Builds the trees from the whole model that was given to the constructor. It requires that
    /// model and that no trees exist yet.
    /// </summary>
    public void    BuildTrees()
    {
        IwAssert.IsTrue(  m_rBrep != null || m_rPolyBrep != null );

        IwAssert.IsTrue(  m_rVertexTree == null  );
        IwAssert.IsTrue(  m_rCurveTree == null  );
        IwAssert.IsTrue(  m_rSurfaceTree == null  );
        
        IwExtent3d  sBBox = new IwExtent3d();

        if  (m_rBrep != null)
        {
            //  BBox of model.
            m_rBrep.CalculateBoundingBox(    ref sBBox, false  );

            // A solid's box is padded by 100 times its tolerance, then grown by half of its
            // diagonal on each side. For example, a 10-unit diagonal grows to a 20-unit diagonal.
            sBBox.ExpandAbsolute(  m_rBrep.Tolerance * 100.0  );
            IwVector3d      m_rBBoxDiagnal = sBBox.DiagonalVector;
            sBBox.AddPoint3d(   sBBox.Max + 0.5 * m_rBBoxDiagnal  );
            sBBox.AddPoint3d(   sBBox.Min - 0.5 * m_rBBoxDiagnal  );
        }
        else
        {
            m_rPolyBrep.CalculateBoundingBox(    ref sBBox );
        }


        //  Create the spatial trees
        IwTree<IwAObject>   rVertexTree  = new  IwTree<IwAObject>(  sBBox  );
        rVertexTree.MaxElementsPerNode = 20;
        IwTree<IwAObject>   rCurveTree   = new  IwTree<IwAObject>(  sBBox  );
        rCurveTree.MaxElementsPerNode = 20;
        IwTree<IwAObject>   rSurfaceTree = new  IwTree<IwAObject>(  sBBox  );
        rSurfaceTree.MaxElementsPerNode = 10;

        // A polygon model fills the three trees in parallel, one task for each tree, with larger
        // nodes. The result of the loop is not inspected.
        if (m_rPolyBrep != null)
        {
            rVertexTree.MaxElementsPerNode = 200;
            rCurveTree.MaxElementsPerNode = 200;
            rSurfaceTree.MaxElementsPerNode = 200;
            System.Threading.Tasks.ParallelLoopResult rR = System.Threading.Tasks.Parallel.For(0, 3, iTree => FillPolyBrepTree(iTree, rVertexTree, rCurveTree, rSurfaceTree));


            m_rVertexTree = rVertexTree;
            m_rCurveTree = rCurveTree;
            m_rSurfaceTree = rSurfaceTree;
            return;
        }

        //  Add the vertices to the rVertexTree
        IwTArray<IwVertex>  rVertArray = new  IwTArray<IwVertex>();
        m_rBrep.GetVertices(    rVertArray  );
        
        for  (int  iVert = 0; iVert < rVertArray.Size; iVert++)
        {
            IwVertex   rVertex = rVertArray[iVert];
            
            //  Create an extent for the vertex
            IwExtent3d      sBBoxVertex = new IwExtent3d( rVertex.Point );
            sBBoxVertex.ExpandAbsolute(  rVertex.Tolerance  );
            

            rVertexTree.AddToSpatialTree(  sBBoxVertex, rVertex  );
        }
        

        IwTArray<IwEdge>     rEdgeArray = new  IwTArray<IwEdge>();
        //  This will also include the non manifold edges - which makes it easier for the Draw and picking of a whole brep.
        m_rBrep.GetEdges(    rEdgeArray  );
        
        for (  int  iEdge = 0; iEdge < rEdgeArray.Size; iEdge++ )
        {
            IwEdge   rEdge  = rEdgeArray[iEdge];
            IwExtent3d      sBBoxEdge = new IwExtent3d();
            
            IwCurve     rCurve = rEdge.Curve;
            // A curve shared by several edges is added only through the edge that owns it, so it
            // appears once in the tree.
            if  (rCurve.Owner != rEdge)
            continue;


            rCurve.CalculateBoundingBox(    rEdge.Interval,    ref sBBoxEdge  );

            sBBoxEdge.ExpandAbsolute(  rEdge.Tolerance  );
            
            
            //  is a 3d curve
            rCurveTree.AddToSpatialTree(  sBBoxEdge, rCurve  );
        }

        //  Add the trim curves to the tree as well.
        IwTArray<IwCEdge> rCEdgeArray = new IwTArray<IwCEdge>();
        m_rBrep.GetCEdges(rCEdgeArray);
        for (int iCEdge = 0; iCEdge < rCEdgeArray.Size; iCEdge++)
        {
            IwCEdge rCEdge = rCEdgeArray[iCEdge];
            IwExtent3d sBBoxEdge = new IwExtent3d();

            IwCurve rCurve = rCEdge.Curve;
            // Trim curves go into the same tree as the 3d edge curves, with no check on their
            // owner.
            rCurve.CalculateBoundingBox(rCEdge.Interval, ref sBBoxEdge);

            sBBoxEdge.ExpandAbsolute(rCEdge.Tolerance);


            //  is a 2d curve
            rCurveTree.AddToSpatialTree(sBBoxEdge, rCurve);
        }
        
        
        //  Handle the surfaces
        IwTArray<IwFace>        rFaceArray = new IwTArray<IwFace>();
        m_rBrep.GetFaces(   rFaceArray  );
        
        for (  int  iFace = 0; iFace < rFaceArray.Size; iFace++ )
        {
            IwFace  rFace = rFaceArray[iFace];
            IwExtent3d      sBBoxFace = new IwExtent3d();

            IwSurface   rSurface = rFace.Surface;
            // A surface shared by several faces is stored once, through the face that owns it.
            if  (rSurface.SurfaceOwner != rFace)
            continue;

            rFace.CalculateBoundingBox(    ref sBBoxFace  );
            
            sBBoxFace.ExpandAbsolute(  rFace.Tolerance  );

            rSurfaceTree.AddToSpatialTree(  sBBoxFace, rSurface  );
        }
        
        //  Add these now as well, as they are surfaces.
        //  They lacked the bbox as they are typically resulting from a trim with a profile tolerance, that will then widen
        //  a bbox when creating the trimmed surface.
        //  They need them bbox evaluated here.
        IwTArray<IwCFace>        rCFaceArray = new IwTArray<IwCFace>();
        m_rBrep.GetCFaces( rCFaceArray  );
        
        for  (  int  iCFace= 0; iCFace < rCFaceArray.Size; iCFace++ )
        {
            IwCFace  rCFace = rCFaceArray[iCFace];
            IwExtent3d      sBBoxFace = new IwExtent3d();

            IwSurface   rSurface = rCFace.Surface;

            // The surface is bounded over the face's UV domain rather than its full range, and the
            // tolerance is added afterwards.
            rSurface.CalculateBoundingBox( rCFace.UVDomain, ref sBBoxFace );

            sBBoxFace.ExpandAbsolute(  rCFace.Tolerance  );

            rSurfaceTree.AddToSpatialTree(  sBBoxFace, rSurface  );
        }
            
        


        //
        //  Plug in the new trees
        //
        m_rVertexTree    = rVertexTree;
        m_rCurveTree     = rCurveTree;
        m_rSurfaceTree   = rSurfaceTree;

    }

    
    /// <summary>
    /// Reports the union of every stored box across all three trees. It needs the trees to be built
    /// first, because the vertex tree is read without a null check.
    /// </summary>
    public void GetBBox(out IwExtent3d crBBox)
    {
        IwExtent3d totalBBox = new IwExtent3d(); totalBBox.Init();

        //  assumes a tree exists      
        ArrayList   rNList = m_rVertexTree.GetObjectList();

        //  If for some reason all the trees are empty
        //  to by pass the issue we assume a 0 -1 bbox to to let the process proceed.
        if  (rNList.Count == 0 && m_rCurveTree.GetObjectList().Count == 0 && m_rSurfaceTree.GetObjectList().Count == 0)
        {
            totalBBox.AddPoint3d(new IwVector3d(0.0, 0.0, 0.0));
            totalBBox.AddPoint3d(new IwVector3d(1.0, 1.0, 1.0));
            crBBox = totalBBox;
            return;
        }



        for  (int i = 0; i < rNList.Count; i++)
        {
            IwBoxedNode<IwAObject>     rBoxNode = (IwBoxedNode<IwAObject>)rNList[i];

            // The first box seeds the total, and the union that follows it repeats that same box,
            // which has no effect.
            if  (i == 0) 
            totalBBox = rBoxNode.m_sBBox;
            
            totalBBox.Union(    rBoxNode.m_sBBox, ref totalBBox  );
        }

        rNList = m_rCurveTree.GetObjectList();
        for  (int  i = 0; i < rNList.Count; i++)
        {
            IwBoxedNode<IwAObject>     rBoxNode = (IwBoxedNode<IwAObject>)rNList[i];

            totalBBox.Union(    rBoxNode.m_sBBox, ref totalBBox  );
        }

        rNList = m_rSurfaceTree.GetObjectList();
        for  (int  i = 0; i < rNList.Count; i++)
        {
            IwBoxedNode<IwAObject>     rBoxNode = (IwBoxedNode<IwAObject>)rNList[i];

            totalBBox.Union(    rBoxNode.m_sBBox, ref totalBBox  );
        }


        crBBox = totalBBox;
    }

    public void Draw()
    {
        

    }
}
}
