using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
  public partial class IwPolyBrep
  {
    /// <summary>
    /// Records the ids of the faces added, modified and deleted since the log was last restarted,
    /// in the order the changes happened, so that a view can update only those faces.
    /// </summary>
    public class IwPolyBrepChangeLogger
    {
      /// <summary>
      /// Ids of the faces constructed since the last restart.
      /// </summary>
      public IwTArray<int> AddedFaces { get; } = new IwTArray<int>();

      /// <summary>
      /// Ids of the faces edited since the last restart (each id once).
      /// </summary>
      public IwTArray<int> ModifiedFaces { get; } = new IwTArray<int>();

      /// <summary>
      /// Ids of the faces destroyed since the last restart.
      /// </summary>
      public IwTArray<int> DeletedFaces { get; } = new IwTArray<int>();

      /// <summary>
      /// Empties the three lists.
      /// </summary>
      public void ReStartLog()
      {
        AddedFaces.ReSet();
        ModifiedFaces.ReSet();
        DeletedFaces.ReSet();
      }

      public void LogAddedFace(IwPolyFace polyFace)
      {
        AddedFaces.Add(polyFace.UniqueId);
      }

      public void LogModifiedFace(IwPolyFace polyFace)
      {
        ModifiedFaces.AddUnique(polyFace.UniqueId);
      }

      public void LogDeletedFace(IwPolyFace polyFace)
      {
        DeletedFaces.Add(polyFace.UniqueId);
      }
    }
  }
}
