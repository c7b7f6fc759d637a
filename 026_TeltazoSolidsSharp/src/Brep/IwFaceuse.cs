/*
 * Represents one side of a face inside a shell and gathers the topology around it. A faceuse is
 * held in a shell's list, and its loopuses are held in its own list. Edgeuses are reached through
 * those loopuses, and neighbouring faceuses through each edgeuse's radial partner. Scratch arrays
 * for edgeuse and loopuse queries are borrowed from per-thread recycle bins and handed back when
 * done. Disposing detaches the faceuse from its shell before it drops its face and partner
 * references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
    public class IwFaceuse : IwTopology
    {
        /// <summary>
        /// ThreadStatic gives each thread its own bin, which starts null on every thread and is
        /// created lazily by Bin.
        /// </summary>
        [ThreadStatic]
        static IwTArrayRecycleBin<IwFaceuse> bin;
        internal IwFace face;
        internal IwFaceuse otherFaceuse;
        internal IwOrientationType orientation = IwOrientationType.UnknownOrientation;


      public IwFaceuse()
		  {
		  }


    	public static IwTArrayRecycleBin<IwFaceuse> Bin 
      {
        get
        {
          if (bin is null)
          {
            bin = new IwTArrayRecycleBin<IwFaceuse>();
          }
			    return bin;
		    }
      }


		/// <summary>
		/// The IsDisposed guard makes repeated calls harmless, and removal from the shell happens
		/// while the references are still intact.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(!IsDisposed)
			{
				if(disposing)
				{
					if(Shell != null)
					{
						Shell.Remove(this);
					}
					face = null;
					otherFaceuse = null;
				}
				base.Dispose(disposing);
				IsDisposed = true;
			}
		}


		/// <summary>
		/// Depth-first flood fill across edges shared with other faces. remainingFaceuses is a
		/// stack, and rFaceuses doubles as the visited set, so it is not cleared. Faceuses already
		/// in rFaceuses are neither added again nor expanded, and the start faceuse itself is never
		/// added to the result.
		/// </summary>
		public void CollectAdjacentFaceuses(IwTArray<IwFaceuse> rFaceuses)
		{
      IwTArray<IwFaceuse> remainingFaceuses = new IwTArray<IwFaceuse>(64);
      IwTArray<IwEdgeuse> resEdgeuses = new IwTArray<IwEdgeuse>(64);

      remainingFaceuses.Add(this);

      while(remainingFaceuses.Size > 0)
      {
        IwFaceuse loopFaceuse = remainingFaceuses.LastElement;
        remainingFaceuses.RemoveLast();

        loopFaceuse.GetEdgeuses(resEdgeuses);
        for(int i = 0; i < resEdgeuses.Size; i++)
        {
          IwEdgeuse loopEdgeuse = resEdgeuses[i];
          // Lamina edges have no partner face to cross to, so they stop the spread.
          if(!loopEdgeuse.Edge.IsLamina())
          {
            IwFaceuse nextFaceuse = loopEdgeuse.Radial.Faceuse;
            if(nextFaceuse != this)
            {
              if(!rFaceuses.FindElement(nextFaceuse, out _))
              {
                remainingFaceuses.Add(nextFaceuse);
                rFaceuses.Add(nextFaceuse);
              }
            }
          }
        }
      }
		}


    /// <summary>
    /// Gets the Brep object of this faceuse.
    /// </summary>
    public override IwBrep Brep
    {
      get
      {
        return Shell.Brep;
      }
    }

    /// <summary>
    /// This is null when the list owner is not a shell, and in that case Brep throws on the
    /// dereference.
    /// </summary>
    public override IwShell Shell
        {
            get {  return this.ListOwner as IwShell; }
        }

		public void GetLoopuses(IwTArray<IwLoopuse> rLoopuses)
		{
			this.GetListObjects(rLoopuses);
		}


    /// <summary>
    /// Gets the face of this faceuse.
    /// </summary>
    public IwFace Face
    {
      get
      {
        IwAssert.IsTrue(face != null);
        return face;
      }
    }


    /// <summary>
    /// Gets the other faceuse.
    /// </summary>
    public IwFaceuse OtherFaceuse
    {
      get
      {
        IwAssert.IsTrue(otherFaceuse != null);
        return otherFaceuse;
      }
    }


    /// <summary>
    /// Gets all edgeuses of this faceuse.
    /// </summary>
    /// <param name="rEdgeuses">Returns the edgeuses.</param>
    public void GetEdgeuses(IwTArray<IwEdgeuse> rEdgeuses)
    {
      // The output is cleared first, so callers get only this faceuse's edgeuses, appended in
      // loopuse order.
      rEdgeuses.ReSet();
      IwTArray<IwLoopuse> loopuses = IwLoopuse.Bin.RecycleArray();
      IwTArray<IwEdgeuse> loopEdgeuses = IwEdgeuse.Bin.RecycleArray();

      try
      {
        GetLoopuses(loopuses);
        for(int i = 0; i < loopuses.Size; i++)
        {
          loopuses[i].GetEdgeuses(loopEdgeuses);

          for(int iEdgeuse = 0; iEdgeuse < loopEdgeuses.Size; iEdgeuse++)
          {
            IwEdgeuse loopEdgeuse = loopEdgeuses[iEdgeuse];
            rEdgeuses.Add(loopEdgeuse);
          };
        };
      }
      finally
      {
        // Returning the borrowed arrays in finally keeps the per-thread bins stocked even if a
        // loopuse query throws.
        IwLoopuse.Bin.RecycleArray(loopuses);
        IwEdgeuse.Bin.RecycleArray(loopEdgeuses);
      }
    }


    /// <summary>
    /// Gets orientation of faceuse w.r.t.depending surface.
    /// </summary>
    public IwOrientationType Orientation
    {
      get
      {
        return this.orientation;
      }
      set { this.orientation = value; }
    }

  public void DrawAndShow()
  {
    Gfx.Cyan();
    Draw(2);
    Gfx.Show(false);
  }

    /// <summary>
    /// Mode 1 draws only the normal marker and mode 2 adds the edgeuses. Any other value draws
    /// nothing.
    /// </summary>
    public void Draw(
     int lMode)
    {
     // Mode 1 = normal direction, 2 = normal direction and edgeuses.

     if(lMode == 1 || lMode == 2)
     {
       IwFace face = Face;

       IwSurface surface = face.Surface;
       IwExtent2d uvDomain = face.UVDomain;
       IwVector2d uv = uvDomain.Evaluate(0.5, 0.5);

       IwVector3d p0 = new IwVector3d();
       IwVector3d p1 = new IwVector3d();
       IwVector3d p;

       surface.EvaluatePoint(uvDomain.Min, out p0);
       surface.EvaluatePoint(uvDomain.Max, out p1);
       surface.EvaluatePoint(uv, out p);

       IwVector3d n;

       surface.EvaluateNormal(uv, true, true, out n);
       // The marker length scales with the face size. If the surface points at the domain corners
       // are 10 apart, l is 2 and the line runs from p to p + 1·n.
       double l = p0.DistanceBetween(p1) / 5.0;

       // An opposite-oriented faceuse points away from the surface, so the marker is drawn along
       // the reversed normal.
       if(Orientation == IwOrientationType.OppositeOrientation)
       {
         n = -n;
         IwVector3d f = p + l / 2.0 * n;

         Gfx.Green();
         Gfx.DrawPoint(p);
         Gfx.DrawLine(p, f);
       }
       else
       {
         IwVector3d f = p + l / 2.0 * n;

         Gfx.Green();
         Gfx.DrawPoint(p);
         Gfx.DrawLine(p, f);
       };
     };

     // Draws edgeuses.

     if(lMode == 2)
     {
       IwTArray<IwLoopuse> loopuses = new IwTArray<IwLoopuse>();
           IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();

       GetLoopuses(loopuses);


       // Edgeuses are drawn loop by loop, with the same scratch array passed to every loopuse.
       foreach (var item in loopuses)
       {
         item.GetEdgeuses(edgeuses);
                 foreach (var edgeuse in edgeuses)
                 {
           edgeuse.Draw();
                 }
       }
     }
    }
    }
}
