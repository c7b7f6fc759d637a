using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using System.Runtime.Serialization;

namespace Teltazo.SolidsSharp.Brep
{
    public class IwLoop : IwTopology
    {
      [ThreadStatic]
      static IwTArrayRecycleBin<IwLoop> bin;
      /// <summary>
      /// A loop keeps one loopuse; the loopuse on the other faceuse is reached through
      /// OtherLoopuse.
      /// </summary>
      internal IwLoopuse loopuse; // one loopuse, the other is obtained from its OtherLoopuse.

      internal IwLoop() { }


    	public static IwTArrayRecycleBin<IwLoop> Bin
    	{
    		get
    		{
    			if(bin is null)
					{
						bin = new IwTArrayRecycleBin<IwLoop>();
					}
    			return bin;
    		}
    	}


    	/// <summary>
    	/// Cached on first use; later shape changes don't refresh it.
    	/// </summary>
    	private bool? isPeriodic;

    	public bool IsPeriodic
    	{
    		get
    		{
    			if(!isPeriodic.HasValue)
    			{
    				isPeriodic = Face.IsLoopPeriodic(this);
    			}
    			return isPeriodic.Value;
    		}
    	}

      [OnSerializing]
      public void OnSerializing(StreamingContext sc)
      {

      }

      public void Draw()
      {
        GetLoopuses(out IwLoopuse loopuse1, out IwLoopuse loopuse2);
        // When the second loopuse's shell bounds a void region, its edgeuses are drawn instead.
        if(loopuse2.Shell.Region.IsVoidRegion)
          loopuse1 = loopuse2;

        Gfx.ChangeCurrentColor();

        IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
        loopuse1.GetEdgeuses(edgeuses);
        foreach (var item in edgeuses)
        {
          item.Draw();
        }
      }


      /// <summary>
      /// Swaps the chains of the two loopuses, so each side takes the other's direction.
      /// </summary>
      public void FlipLoopOrientation()
      {
        GetLoopuses(out IwLoopuse loopuse, out IwLoopuse otherLoopuse);
        IwAssert.NotNull(loopuse);
        IwAssert.NotNull(otherLoopuse);

          // If each loopuse is a vertex loopuse just flip the loopuse vertices.
          if (loopuse.IsVertexLoopuse())
          {
            IwVertexuse loopVertex = (IwVertexuse)loopuse.m_pChild;
            IwAssert.NotNull(loopVertex);

            IwVertexuse otherLoopVertex = (IwVertexuse)otherLoopuse.m_pChild;
            IwAssert.NotNull(otherLoopVertex);

          // 1. Exchange the usepointer of loopuse and otherloopuse.
          loopuse.m_pChild = otherLoopVertex;
            // A vertex loop has no edgeuses, so only the vertexuses and their back links are
            // swapped.
            otherLoopuse.m_pChild = loopVertex;

            // 2. update usepointer
            otherLoopVertex.m_pOwner = loopuse;
            loopVertex.m_pOwner = otherLoopuse;
          return;
          }

          // 1. exchange usepointers of this and other loopuse
          IwEdgeuse firstEdgeuse = (IwEdgeuse)loopuse.m_pChild;
          IwAssert.NotNull(firstEdgeuse);

        IwEdgeuse firstOtherEdgeuse = (IwEdgeuse)otherLoopuse.m_pChild;
          IwAssert.NotNull(firstOtherEdgeuse);

        // 2. Update loopuse reference.
        otherLoopuse.CollectEdgeuses(firstEdgeuse);
        loopuse.CollectEdgeuses(firstOtherEdgeuse);         
      }


    	public void GetEdges(IwTArray<IwEdge> rEdges)
    	{
    		loopuse.GetEdges(rEdges);
    	}


      /// <summary>
      /// This method returns the ptr to owning face.
      /// </summary>
      public IwFace Face
      {
        get
        {
          IwAssert.IsTrue(loopuse != null);
          IwAssert.IsTrue(loopuse.Faceuse != null);
          IwAssert.IsTrue(loopuse.Faceuse.Face != null);

          return loopuse.Faceuse.Face;
        }
      }


      public void GetLoopuses(out IwLoopuse rpLoopuseOfLoop1, out IwLoopuse rpLoopuseOfLoop2)
      {
        // Arbitrary order with only single valid loopuse.

        IwAssert.IsTrue(loopuse != null);
        rpLoopuseOfLoop1 = loopuse;
        rpLoopuseOfLoop2 = loopuse.OtherLoopuse;
        IwAssert.IsTrue(rpLoopuseOfLoop2 != null);
      }


    	public void GetVertices(IwTArray<IwVertex> rVertices)
    	{
    		loopuse.GetVertices(rVertices);
    	}


      /// <summary>
      /// Method to get the loop orientation.
      /// </summary>
      public IwOrientationType LoopOrientation
      {
        get
        {
          return loopuse.Orientation;
        }
      }


      /// <summary>
      /// Both loopuses get the same value, so the two sides of the loop never disagree.
      /// </summary>
      public void SetLoopOrientation(IwOrientationType loopOrientation)
      {
        loopuse.SetOrientation(loopOrientation);
        loopuse.OtherLoopuse.SetOrientation(loopOrientation);
      }


      public bool IsOuterLoop()
      {
        IwLoopuse thisLoopuse = loopuse;
        IwAssert.IsTrue(thisLoopuse != null);

        IwFaceuse faceuse = thisLoopuse.Faceuse;
        IwTArray<IwLoopuse> loopuses = new IwTArray<IwLoopuse>(16);
        faceuse.GetLoopuses(loopuses);

        // The first loopuse of the faceuse counts as the outer loop, so this depends on the outer
        // loopuse always being stored first.
        if(loopuses[0] == thisLoopuse)
          return true;
        else
          return false;
      }

      /// <summary>
      /// Re-checks each edge of the loop against its curve pair (3D curve and trim curves) with
      /// <see cref="IwEdge.ValidateGeometry"/>: trim curves are put on the edge interval and
      /// vertex tolerances are widened over small end gaps.
      /// </summary>
      public void UpdateEdgePairStatus()
      {
        IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
        GetEdges(edges);
        for (int i = 0; i < edges.Size; i++)
        {
          edges[i].ValidateGeometry(true);
        }
      }
    }
}
