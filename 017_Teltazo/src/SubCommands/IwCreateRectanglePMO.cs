using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
   [Serializable]
   [PersistedContract("psiw.subcommands.iwcreaterectanglepmo", 1)]
   public class IwCreateRectanglePMO : IwPolyModelingOperation
   {
      /// <summary>
      /// This variable holds the number of segments the rectangle will have on the x axis.
      /// </summary>
      [PersistedField(1)]
      private int xSegments;

      /// <summary>
      /// This variable holds the number of segments the rectangle will have on the y axis.
      /// </summary>
      [PersistedField(2)]
      private int ySegments;

      /// <summary>
      /// This is the total size of the rectangle.
      /// </summary>
      [PersistedField(3)]
      private IwVector2d size;

      /// <summary>
      /// This is the position of the rectangle
      /// </summary>
      [PersistedField(4)]
      private IwAxis2Placement placement;

      /// <summary>
      /// The default constructor.
      /// </summary>
      public IwCreateRectanglePMO()
      { }

      /// <summary>
      /// This constructor will create a rectangle with the given size, number of segments and position.
      /// </summary>
      /// <param name="xLength">length of the rectangle on the x plane.</param>
      /// <param name="yWidth">width of the rectangle on the y plane.</param>
      /// <param name="xSegmentsOfBox">number of segments on the x plane.</param>
      /// <param name="ySegmentsOfBox">number of segments on the y plane.</param>
      /// <param name="boxPlacement">position (<see cref="IwAxis2Placement" />) of the rectangle.</param>
      public IwCreateRectanglePMO(double xLength, double yWidth, int xSegmentsOfBox, int ySegmentsOfBox, IwAxis2Placement boxPlacement)
      {
         size = new IwVector2d(xLength, yWidth);
         xSegments = xSegmentsOfBox;
         ySegments = ySegmentsOfBox;
         placement = new IwAxis2Placement(boxPlacement);
      }

      protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
      {
         // This class will use the given primitives file using the SolidsSharp library. 
         // It will then create a rectangle with the same size, location and number of segments that
         // the user provides.
         IwPolyModelerPrimitives newPolyModelerPrim = new IwPolyModelerPrimitives(polyBrep);

         // Get all the existing polyFaces from the polybrep before adding the new 
         // rectangle.
         IwTArray<IwPolyFace> oldFaces = polyBrep.GetPolyFaces();
         // Faces present before creation, used to pick out the new ones afterwards.
         HashSet<IwPolyFace> facesForHashSet = new HashSet<IwPolyFace>();

         foreach (IwPolyFace face in oldFaces)
         {
            facesForHashSet.Add(face);
         }

         // Call the CreateRectangle function from the primitives file.
         newPolyModelerPrim.CreateRectangle(size.x, size.y, xSegments, ySegments, placement);

         // Faces are compared by reference, so this only works if existing faces keep their
         // identity through creation.
         IwTArray<IwPolyFace> newFaces = polyBrep.GetPolyFaces();

         // Take new faces out of it so we can just get the ids.
         IwTArray<int> newFacesId = MakeFacesUndoGet();
         foreach (IwPolyFace face in newFaces)
         {
            if (!facesForHashSet.Contains(face))
               newFacesId.Add(face.UniqueId);
         }
         return IwModelerErrorCodes.Success;
      }

      /// <summary>
      /// Nothing needs to be updated for the create rectangle operation.
      /// </summary>
      /// <param name="polyBrep"> <see cref="IwPolyBrep" /> to be updated.</param>
      /// <returns>Error code reflecting if any errors occurred during this operation.</returns>
      public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
      {
         return IwModelerErrorCodes.Success;
      }
   }
}
