/*
 * Fills open holes in a polygon boundary representation, where the holes are bounded by edges that
 * report IsLamina. The two FillLaminaHoles drivers gather lamina edges and group them into loops
 * with FindLaminaLoop, one loop per edge not yet seen. Each loop within the size limit goes to
 * FillLaminaHole or FillLaminaHoleWithCornerCutting, which build a face whose edges are glued to
 * the loop and then triangulate it. The loop walkers first step forward from the start edge's end
 * vertex. If that walk does not close, they step backward from its start vertex and put the
 * reversed backward edges in front. FindAllLaminaLoops collects closed traced loops for the whole
 * brep, and FillPlanarHole builds one face through CreatePoly.
 */
#region File: Source/Polygon/IwPolyBrep.h

using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Polygon { 
public partial class IwPolyBrep : IwListOwner
{

// Fills lamina holes up to the given size, triangulating them by corner cutting.
public void FillLaminaHolesWithCornerCutting(
            int maxLaminaHoleSize,  
            IwTArray<IwPolyFace> optNewFaces=null,
            IwTArray<IwPolyEdge> optEdgesToFill=null,
            bool traceLoopWhereNeeded=true)
{
  int numHolesFilled=0;
  IwTArray<IwPolyEdge> allLaminaEdges=new IwTArray<IwPolyEdge> ();
  IwTArray<IwPolyEdge> laminaLoopEdges=new IwTArray<IwPolyEdge> ();
  IwTArray<IwPolyEdge> addLaminaEdges=new IwTArray<IwPolyEdge>();
  IwTArray<IwPolyFace> addFaces=new IwTArray<IwPolyFace>();

  // Caller-supplied edges restrict the search to those edges; otherwise every lamina edge of the
  // brep from GetLaminaEdges is a candidate.
  if (optEdgesToFill!=null)
     allLaminaEdges.Append(optEdgesToFill);
  else
    GetLaminaEdges(allLaminaEdges);

  // Holds the edges of every loop found so far, whether filled or skipped, so each loop is
  // attempted once even though all its edges appear in allLaminaEdges.
  HashSet<IwPolyEdge> filledLoopHash=new HashSet<IwPolyEdge>();

  for(int i=0;i<allLaminaEdges.Size;i++)
   { 
    laminaLoopEdges.ReSet();

    IwPolyEdge pCurEdge=allLaminaEdges[i];
    if (filledLoopHash.Contains(pCurEdge)) continue;
    if (pCurEdge==null) continue;

    // With traceLoopWhereNeeded defaulting to true here, the loop is followed through vertex
    // topology rather than by scanning the edge list.
    bool status=FindLaminaLoop(allLaminaEdges,pCurEdge,laminaLoopEdges,traceLoopWhereNeeded);
    if (!status) continue;

    // Any loop edge that is no longer lamina makes the whole loop skipped, but all its edges are
    // still entered in the hash first, so none of them starts another loop.
    bool foundInHash=false;
    foreach(IwPolyEdge pLamEdge in laminaLoopEdges)
     {
      if (!pLamEdge.IsLamina ())
      {
         foundInHash=true;
         IwAssert.Message("(! pLamEdge.IsLamina()) != true");
      }

      bool ok=filledLoopHash.Add(pLamEdge);
     }
    if (foundInHash) continue;
    // The limit counts edges: with maxLaminaHoleSize 8 a 9-edge loop is skipped, and because its
    // edges are already hashed it is not retried.
    if (laminaLoopEdges.Size>maxLaminaHoleSize) continue; 

    // A two-edge loop encloses no area, so its edges are glued straight to each other; the filler
    // below then returns false for fewer than three edges.
    if (laminaLoopEdges.Size==2) 
      GlueSimple(laminaLoopEdges[0],laminaLoopEdges[1]);

    // The material comes from the face of the last loop edge that is still lamina, or stays 0 when
    // none is.
    int materialID=0;
    if (laminaLoopEdges.Size>0)
     for (int m=0;m<laminaLoopEdges.Size;m++)
       {
        if (laminaLoopEdges[m].IsLamina ())
         {      materialID=laminaLoopEdges[m].PolyFace.MaterialID;     }
       }
   
    IwTArray<IwPolyFace> newFaces=new IwTArray<IwPolyFace>();
    // No vertex normals are supplied, so corner cutting runs with a null normal table.
    if ( FillLaminaHoleWithCornerCutting(laminaLoopEdges,null,newFaces))
       {
         // Every returned face, the outline face and its corner-cut pieces alike, receives the
         // hole's material.
         foreach(IwPolyFace polyFace in newFaces)
            {     polyFace.MaterialID=materialID;   
                  if (optNewFaces!=null) optNewFaces.Add(polyFace);
           }
        numHolesFilled++;
       }
   }

}


/// <summary>
/// Same driver as the corner-cutting variant, except that it scans the edge list by default, still
/// fills loops holding non-lamina edges, does not glue two-edge loops, and fills through
/// FillLaminaHole, which can triangulate non-planar faces.
/// </summary>
public void FillLaminaHoles(
            int                maxLaminaHoleSize, 
            IwTArray<IwPolyFace>    optNewFaces=null,
            IwTArray<IwPolyEdge>    optEdgesToFill=null,
            bool             triangulateNonPlanar=true,
            bool             traceLoopWhereNeeded=false)
{
  int numHolesFilled=0;
  IwTArray<IwPolyEdge>   allLaminaEdges     = new IwTArray<IwPolyEdge>   ();
  IwTArray<IwPolyEdge>   laminaLoopEdges    = new IwTArray<IwPolyEdge>   ();
  IwTArray<IwPolyEdge>   addLaminaEdges     = new IwTArray<IwPolyEdge>   ();
  IwTArray<IwPolyFace>   addFaces           = new IwTArray<IwPolyFace>   ();

  if (optEdgesToFill!=null)
     allLaminaEdges.Append(optEdgesToFill);
  else
    GetLaminaEdges(allLaminaEdges);

  HashSet<IwPolyEdge> filledLoopHash=new HashSet<IwPolyEdge>();

  for(int i=0;i<allLaminaEdges.Size;i++)
   { 
    laminaLoopEdges.ReSet();

    IwPolyEdge pCurEdge=allLaminaEdges[i];
    if (filledLoopHash.Contains(pCurEdge)) continue;
    if (pCurEdge==null) continue;

    bool status=FindLaminaLoop(allLaminaEdges,pCurEdge,laminaLoopEdges,traceLoopWhereNeeded);
    if (! status) continue;

    // A non-lamina edge only raises an assertion message here; the loop is still hashed and
    // filled.
    foreach(IwPolyEdge pLamEdge in laminaLoopEdges)
     {if (!pLamEdge.IsLamina ()) { IwAssert.Message("(! pLamEdge.IsLamina()) != true"); }

      bool ok=filledLoopHash.Add(pLamEdge);
     }

    if (laminaLoopEdges.Size>maxLaminaHoleSize) continue; 

    int materialID=0;
    if (laminaLoopEdges.Size>0)
     for (int m=0;m<laminaLoopEdges.Size;m++)
       {
        if (laminaLoopEdges[m].IsLamina ())
         {      materialID=laminaLoopEdges[m].PolyFace.MaterialID;     }
       }
   
    IwTArray<IwPolyFace> newFaces=new IwTArray<IwPolyFace>();
    if ( FillLaminaHole(laminaLoopEdges,newFaces,triangulateNonPlanar))
      {
         foreach(IwPolyFace polyFace in newFaces)
            {     polyFace.MaterialID=materialID;   
                  if (optNewFaces!=null) optNewFaces.Add(polyFace);
            }
       numHolesFilled++;
      }
   }

}

 
// Creates a face from the end points of the given edges, taken in reverse
// order, and glues its edges to them with opposite orientation.

public void FillPlanarHole(
                  IwPolyShell pShell,
                  IwTArray<IwPolyEdge> rEdges,
                  out IwPolyFace         rpNewFace)
{
  // Both arrays come from recycle bins and go back in the finally block, even when CreatePoly or
  // gluing throws.
  IwTArray<IwVector3d> vertexPointList= IwVector3d.Bin.RecycleArray();
  IwTArray<IwPolyEdge> polyEdges=IwPolyEdge.Bin.RecycleArray();

  try
  {
  int numEdges=rEdges.Size;

  // End points are collected from the last edge to the first: edges e0, e1, e2 give e2.End,
  // e1.End, e0.End, which reverses the direction of the hole.
  for ( int curEdgeCnt = 0; (curEdgeCnt<numEdges); curEdgeCnt++) 
  {
     IwPolyEdge curPolyEdge=rEdges[numEdges - curEdgeCnt -1];
     vertexPointList.Add(curPolyEdge.EndPoint);
  }

  switch(0)
  {
   case 0:
   default:
    IwPolyFace newFace=null;
    CreatePoly(pShell,vertexPointList,null,out newFace);
    newFace.GetPolyEdges(polyEdges);

    // For consecutive input edges, point k is the end of rEdges[n-1-k] and point k+1 is its start,
    // so a new edge from point k to k+1 runs over that old edge reversed; hence the
    // opposite-orientation glue.
    for (int curEdgecount=0;curEdgecount<numEdges; curEdgecount++)
     {
      IwPolyEdge oldPolyEdge=rEdges[numEdges - curEdgecount -1];
      IwPolyEdge newPolyEdge=polyEdges[curEdgecount];
      GlueEdges(oldPolyEdge,newPolyEdge,IwOrientationType.OppositeOrientation,null,null);
     }
     rpNewFace=newFace;
     break;
   }
  }
  finally 
  {
   IwPolyEdge.Bin.RecycleArray(polyEdges);
   IwVector3d.Bin.RecycleArray(vertexPointList);
  }
}

////////////////////////////////////////////////////////////////////////
  
 // This trace will trace a network START with a lamina edge and end with a lamina edge.
 public static bool TraceLaminaLoop(IwPolyEdge pStartLaminaEdge,IwTArray<IwPolyEdge> rLaminaLoopEdges)
 { 
   // The output is cleared and always begins with the start edge, followed by the forward walk.
   rLaminaLoopEdges.ReSet();
   IwTArray<IwPolyEdge> vertexEdges=new IwTArray<IwPolyEdge>();

   IwPolyVertex  pStartVertex=pStartLaminaEdge.StartVertex;
   IwPolyEdge   pCurEdge=pStartLaminaEdge;

   for (;;) 
   {
     rLaminaLoopEdges.Add(pCurEdge);
     IwPolyVertex  curVertex=pCurEdge.EndVertex;
     // A forward walk that returns to the start vertex is a closed loop and skips the backward
     // walk.
     if (curVertex==pStartVertex) 
         return(true);

     bool found=false;
     curVertex.GetStartingPolyEdges(vertexEdges);
     IwPolyEdge nextEdge=null;

     // The walk continues only when exactly one lamina edge leaves the vertex; none or several
     // leave the path ambiguous and end it.
     foreach(IwPolyEdge pTestEdge in vertexEdges)
        { if (pTestEdge.IsLamina ())
           {  
             if (nextEdge==null) nextEdge= pTestEdge;
             else { nextEdge=null; break;   // More than 2, we are done. 
                  }
           }
        }
     if (nextEdge==null) break;

     // Do NOT re-select edge we started with.
     if (nextEdge==pStartLaminaEdge) {found=false; break;}

     // Continue searching.
     pCurEdge=nextEdge; 
     found=true;
     if (!found) break;  
   }

  // The backward walk starts from the start edge's start vertex and aims to reach the vertex where
  // the forward walk stopped.
  IwPolyVertex endLamVertex=rLaminaLoopEdges.LastElement.EndVertex;
  IwTArray<IwPolyEdge> oppLamEdges=new IwTArray<IwPolyEdge> (); 
  HashSet<IwPolyEdge> loopHash=new HashSet<IwPolyEdge>();

  pCurEdge=pStartLaminaEdge;
  for (;;) 
  {
     IwPolyVertex  curVertex=pCurEdge.StartVertex;
     if (curVertex==endLamVertex) break;

     bool found=false;
     curVertex.GetStartingPolyEdges(vertexEdges);
     IwPolyEdge nextEdge=null;

     foreach(IwPolyEdge pTestEdge in vertexEdges)
       { 
         // Stepping backward uses the radials of the edges leaving the vertex and requires exactly
         // one of those radials to be lamina.
         IwPolyEdge pRadEdge=pTestEdge.Radial;
         if (pRadEdge == null) continue;

         if (pRadEdge.IsLamina ())
         {  
             if (nextEdge==null) nextEdge= pRadEdge;
             else { nextEdge=null; break;} // More than 2, we are done. 
         }
       }
         // Once every vertex edge has been scanned, no lamina radial or more than one stops the walk.
         if (nextEdge==null) break;

         // Do NOT re-select edge we started with.
         if (nextEdge==pStartLaminaEdge) {found=false; break;}

         // Continue searching.
         pCurEdge=nextEdge; 
         found=true;
     if  (! found)   break;
     // Meeting an edge twice means the walk is circling without reaching endLamVertex, so the
     // backward edges are dropped and only the forward edges remain.
     if  (loopHash.Contains(pCurEdge))
      { oppLamEdges.ReSet();	break;  }
     loopHash.Add(pCurEdge);
     oppLamEdges.Add(pCurEdge);
  }
    
   // True only if the last backward edge starts at endLamVertex; reversing puts the backward edges
   // first, so forward f0,f1 and backward b0,b1 become b1,b0,f0,f1 in loop order.
   bool status=false;
   if (oppLamEdges.Size>0)
   { if (oppLamEdges.LastElement.StartVertex==endLamVertex) status=true;
     oppLamEdges.ReverseArray(0,oppLamEdges.Size); 
     oppLamEdges.Append(rLaminaLoopEdges);
     rLaminaLoopEdges.ReSet();
     rLaminaLoopEdges.Append(oppLamEdges);
   }
   return(status);
 }

 /////////////////////////////// Find All Lamina ///////////////////////////////

 public IwTArray<IwTArray<IwPolyEdge>>  FindAllLaminaLoops() 
 { 
   IwTArray<IwPolyEdge> allEdges=GetPolyEdges();
   IwTArray<IwPolyEdge> allLaminaEdges=new IwTArray<IwPolyEdge> ();
   IwTArray<IwPolyEdge> curLoopEdges=new IwTArray<IwPolyEdge> ();
   GetLaminaEdges(allLaminaEdges);
   HashSet<IwPolyEdge> loopHash=new HashSet<IwPolyEdge>();
   IwTArray<IwTArray<IwPolyEdge>> loops=new IwTArray<IwTArray<IwPolyEdge>>();

   foreach(IwPolyEdge pEdge in allEdges)
   {
      // Every edge of the brep is tried, but edges already placed in a closed loop are skipped.
      if ((pEdge.IsLamina())&(!loopHash.Contains(pEdge)))
      {
       
        switch(0)
        {
         case 0:
         default:
          {  bool foundLoop=TraceLaminaLoop(pEdge,curLoopEdges);
             // Only closed loops mark their edges as used, so an edge on an open trace can still
             // start a later trace.
             if (foundLoop)
             {
               foreach(IwPolyEdge curLoopEdge in curLoopEdges)
               {
                bool ok=loopHash.Add(curLoopEdge);
               }
             }
             if  (foundLoop)
                 {  IwTArray<IwPolyEdge> loop=new IwTArray<IwPolyEdge>(curLoopEdges); 
                    loops.Add(loop);
                 }
          }
          break;
        }
      }
   }
   return loops;
 }

 public static  bool FindLaminaLoop(
              IwTArray<IwPolyEdge> rAllLaminaEdges,
              IwPolyEdge    pStartLaminaEdge,
              IwTArray<IwPolyEdge> rLaminaLoopEdges,
              bool   traceLoopWhereNeeded=false)
 {
   rLaminaLoopEdges.ReSet();

   if (pStartLaminaEdge != null) 
     { if (! pStartLaminaEdge.IsLamina () ) return false;}

   // With no start edge given, the first non-null entry of the list is used.
   if (pStartLaminaEdge == null)
    for (int i=0;i<rAllLaminaEdges.Size;i++)
        { pStartLaminaEdge=rAllLaminaEdges[i];
          if (pStartLaminaEdge != null) break;
        }
  if (pStartLaminaEdge == null) return false;
   
   // Entries are nulled as they are consumed, so a local copy keeps the caller's array unchanged.
   var allLaminaEdges=new IwTArray<IwPolyEdge>(128);
   allLaminaEdges.Append(rAllLaminaEdges);
   
   int foundIndex=0;
   if (!allLaminaEdges.FindElement(pStartLaminaEdge,out foundIndex)) 
     {  return false;    }
   // The start edge must be in the list, otherwise false; nulling it keeps the scan from choosing
   // it again.
   allLaminaEdges[foundIndex]= null;

   IwTArray<IwPolyEdge> vertexEdges=new IwTArray<IwPolyEdge>();
   
   IwPolyVertex  pStartVertex=pStartLaminaEdge.StartVertex;
   IwPolyEdge   pCurEdge=pStartLaminaEdge;

   for (;;) 
   {
     rLaminaLoopEdges.Add(pCurEdge);
     IwPolyVertex  curVertex=pCurEdge.EndVertex;
     if (curVertex==pStartVertex) 
         return(true);

     bool found=false;

     // Scan mode takes the first unconsumed lamina edge in list order that starts at the current
     // vertex, so unlike tracing an ambiguous vertex does not stop the walk.
     if  (traceLoopWhereNeeded==false)
     for (int test=0;test<allLaminaEdges.Size;test++)
     {
      IwPolyEdge testLamEdge=allLaminaEdges[test];
      if (testLamEdge==null) continue;
      
      if (testLamEdge==pCurEdge) continue;
      if (testLamEdge.StartVertex!=curVertex) continue;
      if (! testLamEdge.IsLamina()) 	continue;

       pCurEdge=testLamEdge;
      found=true;			
      allLaminaEdges[test]=null;
     break;
     }
  
     // Trace mode ignores the list and follows vertex topology as TraceLaminaLoop does; list
     // entries are not consumed.
     if (traceLoopWhereNeeded==true)
     {
     curVertex.GetStartingPolyEdges(vertexEdges);
     IwPolyEdge nextEdge=null;

     foreach(IwPolyEdge pTestEdge in vertexEdges)
        { if (pTestEdge.IsLamina ())
           {  
             if (nextEdge==null) nextEdge= pTestEdge;
             else { nextEdge=null; break;   // More than 2, we are done. 
                  }
           }
        }
     if (nextEdge==null) break;

     // Do NOT re-select edge we started with.
     if (nextEdge==pStartLaminaEdge) {found=false; break;}

     // Continue searching.
     pCurEdge=nextEdge; 
     found=true;
     }

     if (!found) break;  
   }

  // If the forward walk did not close, a backward walk follows to complete the loop as in
  // TraceLaminaLoop, with the same cycle check.
  IwPolyVertex endLamVertex=rLaminaLoopEdges.LastElement.EndVertex;
  HashSet<IwPolyEdge> loopHash=new HashSet<IwPolyEdge>();
  IwTArray<IwPolyEdge> oppLamEdges=new IwTArray<IwPolyEdge> (); 

  pCurEdge=pStartLaminaEdge;
  for (;;) 
  {
     IwPolyVertex  curVertex=pCurEdge.StartVertex;
     if (curVertex==endLamVertex) break;

     bool found=false;

     // The backward scan takes an unconsumed lamina edge ending at the current vertex and records
     // it immediately.
     if  (traceLoopWhereNeeded==false)
     for (int test=0;test<allLaminaEdges.Size;test++)
     {    
      IwPolyEdge testLamEdge=allLaminaEdges[test];
      if (testLamEdge==null) continue;
        
      if (testLamEdge==pCurEdge)                continue;
      if (testLamEdge.EndVertex!=curVertex) continue;
      if (!testLamEdge.IsLamina()) 	   continue;
       
      found=true; 
      pCurEdge=testLamEdge;
      oppLamEdges.Add(pCurEdge);
      allLaminaEdges[test]=null;
     break;
     }

     if (traceLoopWhereNeeded==true)
     {
     curVertex.GetStartingPolyEdges(vertexEdges);
     IwPolyEdge nextEdge=null;

     foreach(IwPolyEdge pTestEdge in vertexEdges)
       { 
         IwPolyEdge pRadEdge=pTestEdge.Radial;
         if (pRadEdge == null) continue;

         if (pRadEdge.IsLamina ())
         { 
             if (nextEdge==null) nextEdge= pRadEdge;
             else { nextEdge=null; break;} // More than 2, we are done. 
         }
       }
         if (nextEdge==null) break;

         // Do NOT re-select edge we started with.
         if (nextEdge==pStartLaminaEdge) {found=false; break;}

         // Continue searching.
         pCurEdge=nextEdge; 
         found=true;
     }
     // In the scan branch the edge was already added above, so it is added here only when tracing.
     if (!found) break;
     if  (loopHash.Contains(pCurEdge))
      { oppLamEdges.ReSet();	break;  }
     loopHash.Add(pCurEdge);
     if (traceLoopWhereNeeded==true) oppLamEdges.Add(pCurEdge);
  }
   bool status=false;
   if (oppLamEdges.Size>0)
   { if (oppLamEdges.LastElement.StartVertex==endLamVertex) status=true;
     oppLamEdges.ReverseArray(0,oppLamEdges.Size); 
     oppLamEdges.Append(rLaminaLoopEdges);
     rLaminaLoopEdges.ReSet();
     rLaminaLoopEdges.Append(oppLamEdges);
   }
   return(status);
 }

//  //////////////////////////////////////////////////////////////////////////
public bool FillLaminaHoleWithCornerCutting(
                                   IwTArray<IwPolyEdge> rLaminaLoopEdges,
                                   Dictionary<IwPolyVertex,IwVector3d> vertexNormals,
                                   IwTArray<IwPolyFace> newFaces
                                  )
{
  // newFaces is cleared at once, so the caller must pass a non-null array.
  newFaces.ReSet();
  int numLaminas=rLaminaLoopEdges.Size;
  // Fewer than three edges cannot bound a face.
  if  (numLaminas<3) return(false);

  // Every loop edge is checked before anything is built: a wire radial is removed, and a second
  // edge between the same two vertices makes the method refuse the hole.
  for (int countLaminaEdges=numLaminas;countLaminaEdges>0;countLaminaEdges--)
  {
   var   curLoopEdge=rLaminaLoopEdges[countLaminaEdges-1]; 
   if (curLoopEdge.Radial!=null) 
   {   if (curLoopEdge.Radial.IsWire ())
       RemoveAnyWireFromLamina( curLoopEdge);
   }

    IwPolyVertex startLoopVertex=curLoopEdge.StartVertex;
    IwPolyVertex endLoopVertex=curLoopEdge.EndVertex;

    IwTArray<IwPolyEdge> testEdges=new IwTArray<IwPolyEdge>(16);
    startLoopVertex.FindPolyEdgesBetween(endLoopVertex, testEdges);
    if (testEdges.Size>1)   return(false);
  }

  // The new face takes its tolerance, shell and region from the face of the first loop edge.
  IwPolyEdge firstLoopEdge=rLaminaLoopEdges[0];
  IwPolyFace firstLoopPolyFace=firstLoopEdge.PolyFace;
  IwPolyShell pShell=firstLoopPolyFace.PolyShell;
  IwAssert.NotNull(pShell);
  IwPolyRegion pRegion=null;
  if (pShell!=null) pRegion=pShell.PolyRegion;

  double tol=firstLoopPolyFace.Tolerance;
  var newFace=new IwPolyFace(tol,this,pRegion,pShell);
  newFace.StartEdgeLoop(out var pNewPolyLoop);
  var startNewLoopVertex=firstLoopEdge.StartVertex;
  var newPolyLoopNormal=default(IwVector3d);
  IwPolyVertex lastNewLoopVertex=null;

  // Loop edges are taken last to first, each new edge ending at the current edge's start vertex:
  // for e0 A→B, e1 B→C, e2 C→A the new edges are A→C, C→B, B→A, each the reverse of the edge it is
  // glued to.
  for (int countLaminaEdges=numLaminas;countLaminaEdges>0;countLaminaEdges--)
  {
   var curLoopEdge=rLaminaLoopEdges[countLaminaEdges-1]; 
   var endNewLoopVertex=curLoopEdge.StartVertex;
   IwPolyEdge newPolyEdge=null;

   pNewPolyLoop.AddEdge(  tol, 
                          startNewLoopVertex.Point, 
                          endNewLoopVertex.Point,
                          startNewLoopVertex, 
                          endNewLoopVertex,
                          this,
                          out newPolyEdge,
                         // in/out 
                         ref newPolyLoopNormal,
                         lastNewLoopVertex,
                         out lastNewLoopVertex          );
  
   if (newPolyEdge!=null) 
       GlueSimple(newPolyEdge,curLoopEdge);
   startNewLoopVertex=endNewLoopVertex;
  }
  pNewPolyLoop.FinishEdgeLoop(this,newPolyLoopNormal);
  newFace.Notify(IwNotifyOperation.ConstructionNotification,null,null);

  // The outline face comes first in newFaces, followed by the corner-cut faces.
  if (newFaces!=null) newFaces.Add(newFace);
  
    // If corner cutting throws, every face gathered in newFaces, the outline face included, is
    // deleted and the method returns false.
    try  
      { IwTArray<IwPolyFace> testFaces=new IwTArray<IwPolyFace>();
        var status=newFace.FillFaceWithCornerCutting(vertexNormals,testFaces);
        int appendIndex=newFaces.Append(testFaces);
      }
      catch 
      { IwAssert.Message("(could not fill face with corner cutting) != true");
        DeletePolyFaces(newFaces,false,true,true);
        return(false);
      }
  return(true);
}

  ///////////////////////////////////////////////////////////////////////////
public bool FillLaminaHole(
                                  IwTArray<IwPolyEdge> rLaminaLoopEdges,
                                  IwTArray<IwPolyFace> optNewFaces=null,
                                  bool   triangulateNonPlanar=true,
                                  double? optDeviationTol=null )
{
  // Faces are reported only when a collection is supplied; it is cleared first.
  if (optNewFaces!=null) 
      optNewFaces.ReSet();

  int numLaminas=rLaminaLoopEdges.Size;
  // Like the corner-cutting filler, this refuses loops of fewer than three edges or loops with
  // doubled vertex pairs before building the face.
  if  (numLaminas<3) return(false);

  for (int countLaminaEdges=numLaminas;countLaminaEdges>0;countLaminaEdges--)
  {
   IwPolyEdge curLoopEdge=rLaminaLoopEdges[countLaminaEdges-1]; 
   if (curLoopEdge.Radial!=null) 
   {   if (curLoopEdge.Radial.IsWire ())
       RemoveAnyWireFromLamina( curLoopEdge);
   }

    IwPolyVertex startLoopVertex=curLoopEdge.StartVertex;
    IwPolyVertex endLoopVertex=curLoopEdge.EndVertex;

    IwTArray<IwPolyEdge> testEdges=new IwTArray<IwPolyEdge>(16);
    startLoopVertex.FindPolyEdgesBetween(endLoopVertex, testEdges);
    if (testEdges.Size>1)   return(false);
  }

  IwPolyEdge firstLoopEdge=rLaminaLoopEdges[0];
  IwPolyFace firstLoopPolyFace=firstLoopEdge.PolyFace;
  IwPolyShell pShell=firstLoopPolyFace.PolyShell;
  IwAssert.NotNull(pShell);
  IwPolyRegion pRegion=null;
  if (pShell!=null) pRegion=pShell.PolyRegion;

  double tol=firstLoopPolyFace.Tolerance;
  var newFace=new IwPolyFace(tol,this,pRegion,pShell);
  newFace.StartEdgeLoop(out var pNewPolyLoop);
  var startNewLoopVertex=firstLoopEdge.StartVertex;
  var newPolyLoopNormal=default(IwVector3d);
  IwPolyVertex lastNewLoopVertex=null;

  for (int countLaminaEdges=numLaminas;countLaminaEdges>0;countLaminaEdges--)
  {
   var curLoopEdge=rLaminaLoopEdges[countLaminaEdges-1];  // Get next loop edge.
   var endNewLoopVertex=curLoopEdge.StartVertex;
   IwPolyEdge newPolyEdge=null;

   pNewPolyLoop.AddEdge(  tol, 
                          startNewLoopVertex.Point, 
                          endNewLoopVertex.Point,
                          startNewLoopVertex, 
                          endNewLoopVertex,
                          this,
                          out newPolyEdge,
                         // in/out 
                         ref newPolyLoopNormal,
                         lastNewLoopVertex,
                         out lastNewLoopVertex          );
  
   if (newPolyEdge!=null) 
       GlueSimple(newPolyEdge,curLoopEdge);
   startNewLoopVertex=endNewLoopVertex;
  }
  pNewPolyLoop.FinishEdgeLoop(this,newPolyLoopNormal);
  newFace.Notify(IwNotifyOperation.ConstructionNotification,null,null);

  if (optNewFaces!=null) 
      optNewFaces.Add(newFace);

  // Deflection is the largest distance of a loop start point from the face plane: with normal
  // (0,0,1) through z=0, a point at z=0.3 gives 0.3.
  if (triangulateNonPlanar)
   {
    IwVector3d planeNormal=newFace.GetNormal();
     IwVector3d planePoint=newFace.GetPoint();

    double maxDeflection=0;
    for (int curLamCount =0;curLamCount<numLaminas;curLamCount++)
      {
       IwPolyEdge lamEdge=rLaminaLoopEdges[curLamCount];
       IwPolyVertex lamVertex=lamEdge.StartVertex;
       IwVector3d deltaVector=lamEdge.StartPoint-planePoint;
       double arclength=Math.Abs(deltaVector.Dot(planeNormal));
       if (arclength>maxDeflection) maxDeflection=arclength;
      }

    bool trianglated=false;
    IwTArray<IwPolyFace> trianglationFaces=new IwTArray<IwPolyFace>(512);
    // The default cutoff is 100000 times the brep tolerance, so a tolerance of 1e-6 gives 0.1;
    // optDeviationTol replaces it.
    double cutOff=this.m_dTolerance*100000.0;
    if (optDeviationTol!=null) cutOff=optDeviationTol.Value;

       // Non-planar triangulation is tried only below the cutoff; a failure there is reported but
       // not thrown.
       if (maxDeflection<cutOff)
        try {     
              var status=newFace.TriangulateNonPlanar(trianglationFaces);
              if (optNewFaces!=null) optNewFaces.Append(trianglationFaces);

              trianglated=true;
            }
          catch {IwAssert.Message("(could not non-planar triangulate face) != true");}
          // Simple triangulation runs when the deflection reached the cutoff or the non-planar
          // attempt threw.
          if (trianglated==false)
           try {     
                  var status=newFace.TriangulateSimple(trianglationFaces);
                  if (optNewFaces!=null) optNewFaces.Append(trianglationFaces);
                }
              catch {IwAssert.Message("(could not simple triangulate face) != true");}
   }
    // Once the face has been built the result is true, whether or not triangulation succeeded.
    return(true);
 }

 }/// IwPolyBrep;
}/// Namespace(s) 
#endregion
