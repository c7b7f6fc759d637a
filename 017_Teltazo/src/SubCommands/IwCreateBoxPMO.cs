using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
   /// <summary>
   /// This class is used to create a polybrep of a box
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.subcommands.iwcreateboxpmo", 1)]
   public class IwCreateBoxPMO : IwPolyModelingOperation
   {

      /// <summary>
      /// This variable holds the number of segments the box will have on the x axis.
      /// </summary>
      [PersistedField(1)]
      private int xSegments;

      /// <summary>
      /// This variable holds the number of segments the box will have on the y axis.
      /// </summary>
      [PersistedField(2)]
      private int ySegments;

      /// <summary>
      /// This variable holds the number of segments the box will have on the z axis.
      /// </summary>
      [PersistedField(3)]
      private int zSegments;

      /// <summary>
      /// This is the total size of the box.
      /// </summary>
      [PersistedField(4)]
      private IwVector3d size;

      /// <summary>
      /// This is the position of the box
      /// </summary>
      [PersistedField(5)]
      private IwAxis2Placement placement;

      /// <summary>
      /// This method is used to create a polybrep of the given size and axis at the given location.
      /// </summary>
      /// <param name="xLength">length of the box on the x plane.</param>
      /// <param name="yWidth">width of the box on the y plane.</param>
      /// <param name="zHeight">height of the box on the z plane.</param>
      /// <param name="xSegmentsOfBox">number of segments on the x plane.</param>
      /// <param name="ySegmentsOfBox">number of segments on the y plane.</param>
      /// <param name="zSegmentsOfBox">number of segments on the z plane.</param>
      /// <param name="boxPlacement">position (<see cref="IwAxis2Placement" />) of the box.</param>
      public  IwCreateBoxPMO(double xLength, double yWidth, double zHeight, int xSegmentsOfBox, int ySegmentsOfBox, int zSegmentsOfBox, IwAxis2Placement boxPlacement)
      {
         size = new IwVector3d(xLength, yWidth, zHeight);
         xSegments = xSegmentsOfBox;
         ySegments = ySegmentsOfBox;
         zSegments = zSegmentsOfBox;
         placement = new IwAxis2Placement(boxPlacement);
      }

      /// <summary>
      /// The default constructor.
      /// </summary>
      public IwCreateBoxPMO()
      { }

      protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
      {
         // This class will use the given primitives file using the SolidsSharp library. 
         // It will then create a box with the same size, location and number of segments that
         // the user provides.
         IwPolyModelerPrimitives newPolyModelerPrim = new IwPolyModelerPrimitives(polyBrep);

         // Get all the existing polyFaces from the polybrep before adding the new 
         // box.
         IwTArray<IwPolyFace> oldFaces = polyBrep.GetPolyFaces();
         // Collected before creation so the box's faces can be told apart by reference.
         HashSet<IwPolyFace> facesForHashSet = new HashSet<IwPolyFace>();

         foreach (IwPolyFace face in oldFaces)
         {
            facesForHashSet.Add(face);
         }

         // Call the CreateBox function from the primitives file.
         newPolyModelerPrim.CreateBox(size.x, size.y, size.z, xSegments, ySegments, zSegments, placement);

         IwTArray<IwPolyFace> newFaces = polyBrep.GetPolyFaces();

         // Take new faces out of it so we can just get the ids.
         IwTArray<int> newFacesId = MakeFacesUndoGet();
         foreach (IwPolyFace face in newFaces)
         {
            // Every face not in the earlier set counts as created by this box, including any made
            // by other work in between.
            if (!facesForHashSet.Contains(face))
               newFacesId.Add(face.UniqueId);
         }
         return IwModelerErrorCodes.Success;
      }

      /// <summary>
      /// Nothing needs to be updated for the create box operation.
      /// </summary>
      /// <param name="polyBrep"> <see cref="IwPolyBrep" /> to be updated.</param>
      /// <returns>Error code reflecting if any errors occurred during this operation.</returns>
      public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
      {
         return IwModelerErrorCodes.Success;
      }
   }
}
