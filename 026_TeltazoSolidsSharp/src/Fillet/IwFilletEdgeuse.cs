using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Fillet
{
   //##################################################################################################################
   public class IwFilletEdgeuse : IwEdgeuse
   //
   //-------------------------------------------------------------------------
   {
      //*******************************************
      //*              Variables                  *
      //*******************************************
      #region Vars

      // Fillet geometry data.
      IwFilletGeom mpFilletGeom = null;
      #endregion

      //*******************************************
      //*              Functions                  *
      //*******************************************
      #region Funcs

      // -----------------------------------------------
      //  Name:    IwFilletEdgeuse()
      //  Summary: Make a pseudoStatic brep edgeuse.
      // -----------------------------------------------
      public IwFilletEdgeuse(IwFilletBrep pPseudoBrep)
      {
         // this is used as a dummy owning editeuse.
         IwRegion infiniteRegion = pPseudoBrep.InfiniteRegion;
         IwTArray<IwShell> tShells = new IwTArray<IwShell>();
         infiniteRegion.GetShells(tShells);

         // Sorlu used to compare other sorlu in the Edgeuse constructor.
         // Since this edgeuse is just a dummy, just set it to the first shell of its parents.
         if (tShells.Size == 0)
         {
            IwVertex pUnimportantVertex = null;
            IwShell pDummyShell;
            // Only the new shell matters, and it is read back through GetShells below. The vertex
            // made with it is not kept.
            pPseudoBrep.MakeShellVertexTopology(infiniteRegion, out pDummyShell, out pUnimportantVertex);
            infiniteRegion.GetShells(tShells);
         }

         // Index 0 is always valid here, because when the region had no shells one was just
         // created and the list refilled. The first shell is enough, since the base edgeuse only
         // compares this owner against other owners.
         m_pSorLU = tShells[0];

         // The type has to agree with m_pSorLU, which holds a shell and not a loop.
         m_tEdgeuseType = IwTopologyType.IwShell;

         // no need to add myself to the edge. there is nothing for it.
      }

      // -----------------------------------------------
      //  Name:    ~IwFilletEdgeuse()
      //  Summary: Destructs the pseudoStatic brep edgeuse.
      // -----------------------------------------------
      protected override void Dispose(bool disposing)
      {
         if (!this.IsDisposed)
         {
            if (disposing)
            {
               // remvove myself from the fillet geometry data.
               if (mpFilletGeom != null)
               {
                  // Other objects are touched only on the explicit dispose path. During
                  // finalization the geometry object may already have been collected.
                  mpFilletGeom.RemoveReferencedFilletEdgeuse(this);
               }
            }
         }
         // This is set on every call, so a second Dispose skips the unregistration.
         IsDisposed = true;
      }
      #endregion

      //*******************************************
      //*              Querries                   *
      //*******************************************
      #region Querries

      // -----------------------------------------------
      //  Name:     FilletGeom()
      //  Summary:  Returns FilletGeom.
      // -----------------------------------------------
      public IwFilletGeom FilletGeom
      {
         get { return mpFilletGeom; }
         set
         {
            if (value != null)
            {
               // Registration runs before the field is stored. Assigning null only clears the
               // field and unregisters nothing.
               value.AddReferencedFilletEdgeuse(this);
            }
            mpFilletGeom = value;
         }
      }

      // -----------------------------------------------
      //  Name:     FilletVertexuse()
      //  Summary:  Sets the [0] vertex by reference.
      // -----------------------------------------------
      public IwFilletVertexuse FilletVertexuse
      {
         set { m_pVU = value; }
      }

      // -----------------------------------------------
      //  Name:     CurveUV()
      //  Summary:  Sets the UV trim curve by reference.
      // -----------------------------------------------
      public IwCurve CurveUV
      {
         // The curve is stored by reference, so later edits to it show through this edgeuse.
         set { m_pUVTrimCurve = value; }
      }
      #endregion

   }
}
