/*
 * Keeps a persisted dictionary of subdivision tweak vectors, keyed by strings of the form
 * "uniqueId history" such as "382 80504". The last two decimal digits of the history give the
 * parent element kind (1 vertex, 2 edge, larger values face), and its digit count gives the
 * subdivision level. Vectors are stored either in a local frame built from the parent's current
 * normals (AddTweakInLocalCoordinates, read back by HasTweakInLocalCoordinates) or unchanged
 * (AddTweak, AddTweakInGlobalCoordinates). Any add to an existing key sums the vectors. Mirror,
 * extrude and face-copy operations move tweaks onto new elements, either by subdividing the
 * control mesh and matching subdivided vertices by position, or by rewriting history codes. Every
 * method that removes keys collects them first and deletes them after enumeration ends.
 */
#region Using directives

using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Text;

#endregion

namespace Teltazo.SolidsSharp.Polygon
{
   /// <summary>
   /// A mapping cache for Subdivision tweaks.
   /// 
   /// This is used to decouple the permanent Polybrep from history data used for tweaking subdivisions.
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.solidsharp.polygon.iwsubdivisiontweaker", 1)]
   public class IwSubdivisionTweaker : IwAObject
   {
      /// <summary>
      /// A local-coordinate based tweak table that maps
      /// the unique ID (local parent ID) and history to local-coordinate tweak vectors.
      /// </summary>
      [PersistedField(1)]
      public Dictionary<string, IwVector3d> m_tweakTable = new Dictionary<string, IwVector3d>();

      /// <summary>
      /// Constructor
      /// </summary>
      protected IwSubdivisionTweaker()
      {
      }

      /// <summary>
      /// Disposes of memory
      /// </summary>
      /// <param name="disposing"></param>
      protected override void Dispose(bool disposing)
      {
         // Runs only while IsDisposed is false. Afterwards m_tweakTable is null, so members that
         // test for null first, such as Count, ClearTweaks, AddTweak and the removal methods,
         // return 0 or do nothing.
         if (!IsDisposed)
         {
            if (disposing)
            {
               if (this.m_tweakTable != null)
               {
                  // Clearing before dropping the reference also empties the dictionary for any
                  // other holder of the same object.
                  this.m_tweakTable.Clear();
                  this.m_tweakTable = null;
               }
            }

            // The base class is disposed inside the guard, together with this class's own cleanup.
            base.Dispose(disposing);
         }
      }

      /// <summary>
      /// The number of tweaks in the tweak table.
      /// </summary>
      public int Count
      {
         get
         {
            // A disposed table reports zero tweaks rather than throwing.
            if (this.m_tweakTable == null) return 0;

            return this.m_tweakTable.Count;
         }
      }

      /// <summary>
      /// Clears the tweak table.
      /// </summary>
      public void ClearTweaks()
      {
         if (this.m_tweakTable != null)
         {
            this.m_tweakTable.Clear();
         }
      }





      /// <summary>
      /// helper function for old Subpixar, to re-set the material  polyfaces which contain a
      /// tweaker history from the previous subdivision.
      /// </summary>
      /// <param name="controlMesh"></param>
      public void RemoveTweaksUsingMaterialID(IwPolyBrep controlMesh)
      {
         if (this.m_tweakTable == null) return;


         // The keys are copied into an index-addressable array sized to the table count, so the
         // parallel body below reads them by position without touching the dictionary.
         IwTArray<string> removeTweakKeys = new IwTArray<string>();
         IwTArray<string> tweakKeys = new IwTArray<string>();
         tweakKeys.SetSize(this.m_tweakTable.Count);

         int ind = 0;

         foreach (KeyValuePair<string, IwVector3d> kvp in this.m_tweakTable)
         {
            tweakKeys[ind++] = kvp.Key;
         }




         int tot = tweakKeys.Size;
         if (tot == 0) return;
         // Range size is the key count divided by the processor count, with a minimum of 1. For
         // example, 10 keys on 4 processors give ranges of 2, so there are 5 ranges.
         int numPartitions = Environment.ProcessorCount;

         Parallel.ForEach(Partitioner.Create(0, tot, System.Math.Max(1, System.Math.Max(1, tot / numPartitions))), (range) =>
         {
            for (int ii = range.Item1; ii < range.Item2; ii++)
            {
               string kvp = tweakKeys[ii];

               //uniqueID and history are not needed for this function.
               int uniqueID;
               long history;
               // Parsing asserts that each key has the "id history" form, even though the parsed
               // values are not used further here.
               IwSubdivisionTweaker.ExtractInfoFromString(kvp, out uniqueID, out history);



               uint parentPolyFaceID = 0;

               IwPolyFace parent = null;

               if (parent != null)
               {
                  IwTArray<uint> hashMapFaceMatIDsFor_Parent = new IwTArray<uint>();


                  if (!hashMapFaceMatIDsFor_Parent.IsEmpty())
                  {
                     // Ranges run on several worker threads at once, so appends to the shared
                     // removal list are serialized.
                     lock (removeTweakKeys)
                     {
                        removeTweakKeys.Add(kvp);
                     }
                  }
               }

            }
         });


         // Deletion happens on the calling thread after Parallel.ForEach has returned, so the
         // dictionary never changes while keys are still being processed.
         foreach (string kvp in removeTweakKeys)
         {
            this.m_tweakTable.Remove(kvp);
         }

      }




      /// <summary>
      /// removes tweaks from table that are not larger than given tolerance
      /// </summary>
      /// <param name="tolerance"></param>
      /// <param name="startLevel"></param>
      public void RemoveTweaksSmallerThan(double tolerance, int startLevel)
      {
         if (this.m_tweakTable == null) return;


         IwTArray<string> removeTweakKeys = new IwTArray<string>();

         foreach (KeyValuePair<string, IwVector3d> kvp in this.m_tweakTable)
         {
            // The negated comparison removes vectors whose length equals the tolerance as well as
            // shorter ones. For example, with tolerance 0.001, a vector of length 0.001 is
            // removed.
            if (!(kvp.Value.Length() > tolerance))
            {
               //uniqueID is not needed for this function.
               int uniqueID;
               long history;
               IwSubdivisionTweaker.ExtractInfoFromString(kvp.Key, out uniqueID, out history);

               // With startLevel 1, small tweaks on control-mesh keys (history below 100, such as
               // 1, 2 or 4) survive. For example, a tiny tweak at "5 1" is kept, while one at "5
               // 102" is removed.
               if (startLevel == 1)
               {
                  if (history < 100)
                  {
                     continue;
                  }
               }

               removeTweakKeys.Add(kvp.Key);
            }
         }

         // Deletion is deferred until enumeration has finished, so the dictionary is not modified
         // while it is being enumerated.
         foreach (string kvp in removeTweakKeys)
         {
            this.m_tweakTable.Remove(kvp);
         }

      }





      /// <summary>
      /// Need to do this. Because the topPoly we subdivide might have removed edges
      /// for saving memory that are in the local coordinate system of tweaks.
      /// 
      /// Local coordinate system is defined by Normals, so we need to know the normals of a vertex.
      /// </summary>
      /// <param name="polyBrep"></param>
      public IwSubdivisionTweaker CreateTweakTableInAbsoluteSpace(IwPolyBrep polyBrep)
      {
         // A disposed table yields null instead of an empty result.
         if (this.m_tweakTable == null) return null;


         // The result is a separate table. This table is read but not changed.
         IwSubdivisionTweaker absoluteSpace = new IwSubdivisionTweakerVersion2();



         foreach (KeyValuePair<string, IwVector3d> kvp in this.m_tweakTable)
         {
            int uniqueID;
            long history;
            IwSubdivisionTweaker.ExtractInfoFromString(kvp.Key, out uniqueID, out history);

            //we have to find out what type the parent has and find its normal.
            //last history part: 1 = vertex, 2 = edge, 4 = face
            long lastHistoryPart = history % 100;
            IIdentifiable parent = null;

            // The parent is looked up by id in polyBrep's ID mappers according to the last two
            // history digits. Keys ending in anything other than 1, 2 or 4, or whose id is absent
            // from polyBrep, produce no entry, so the result can hold fewer keys.
            if (lastHistoryPart == 1)
            {
               parent = polyBrep.IDMappersGetPolyVertex(uniqueID);
            }
            else if (lastHistoryPart == 2)
            {
               parent = polyBrep.IDMappersGetPolyEdge(uniqueID);
            }
            else if (lastHistoryPart == 4)
            {
               parent = polyBrep.IDMappersGetPolyFace(uniqueID);
            }

            if (parent != null)
            {
               IwVector3d absoluteTweakInLocalCoordinates;
               // HasTweakInLocalCoordinates rotates the stored local vector into world space using
               // the parent's current frame. AddTweak then stores that world vector unchanged
               // under the same id and history.
               bool pass = HasTweakInLocalCoordinates(parent, history, out absoluteTweakInLocalCoordinates);
               absoluteSpace.AddTweak(uniqueID, history, absoluteTweakInLocalCoordinates);
            }

         }
         return absoluteSpace;
      }



      /// <summary>
      /// This explodes a Brep by a mirror/symmetry operation 
      /// and at the same time copies the local tweaks to the mirror side.
      /// </summary>
      /// <param name="controlPoly"></param>
      /// <param name="sym"></param>
      /// <param name="faceIds"></param>
      /// <param name="tweaker"></param>
      /// <param name="setMirroredFlags">False leaves the mirrored flags as they are (ExplodeSymmetryNoSettingMirrorFlag).</param>
      public static void ExplodeSymmetry(IwPolyBrep controlPoly, SymmetryDescription sym, HashSet<int> faceIds, IwSubdivisionTweaker tweaker, bool setMirroredFlags = true)
      {
         // Mirror flags are set on all elements only when requested. Everything else is shared
         // with ExplodeSymmetryNoSettingMirrorFlag.
         if (setMirroredFlags)
            controlPoly.SetIsMirroredFlagsForAllElements(sym.SymmetryForAllBodies);

         ExplodeSymmetryNoSettingMirrorFlag(controlPoly, sym, faceIds, tweaker);
      }


      /// <summary>
      /// Mirrors controlPoly. If a tweaker is given, it also copies every original tweak onto its
      /// mirrored counterpart, one mirror step and subdivision level at a time. Finally it sews the
      /// exploded mesh.
      /// </summary>
      public static void ExplodeSymmetryNoSettingMirrorFlag(IwPolyBrep controlPoly, SymmetryDescription sym, HashSet<int> faceIds, IwSubdivisionTweaker tweaker)
      {
         if (tweaker != null)
         {
            // Pruning runs before the explode, so only tweaks on elements currently in controlPoly
            // are scanned and mirrored.
            tweaker.KeepTweaksOfPolyBrep(controlPoly);


         }



         IwAxis2Placement symmetryPlane = sym.SymmetryPlane;

         IwTArray<Dictionary<object, object>> forwardUnifyPointers;
         // forwardUnifyPointers receives one map per mirror step, each mapping an original element
         // object to its newly created copy.
         controlPoly.ExplodeSymmetry(sym, out forwardUnifyPointers, faceIds, true);

         // This list is declared outside the step loop, so originals collected for earlier maps
         // remain in it for later steps.
         IwTArray<IwPolyFace> allOriginalFraction = new IwTArray<IwPolyFace>();


         if (tweaker != null)
         {
            SymmetryDescription symDescNone = new SymmetryDescription(IwSymmetryType.NoSymmetry);
            for (int jj = 0; jj < forwardUnifyPointers.Size; jj++)
            {
               Dictionary<object, object> old2NewMap = forwardUnifyPointers[jj];

               //careful here:
               IwTArray<IwPolyFace> faces = controlPoly.GetPolyFaces();
               IwTArray<IwPolyFace> faceIds_single = new IwTArray<IwPolyFace>();
               IwTArray<IwPolyFace> reg_or_ext = new IwTArray<IwPolyFace>();
               // Faces that appear as keys in this step's map are originals. Their mapped values
               // are this step's mirrored copies.
               foreach (IwPolyFace face in faces)
               {
                  if (old2NewMap.ContainsKey(face))
                  {
                     allOriginalFraction.Add(face);
                     faceIds_single.Add(old2NewMap[face] as IwPolyFace);
                  }
               }


               // The mirror scale depends on the map index: 0 negates Z, 1 negates X and 2 negates
               // Y. MirrorPoint and MirrorVector below use this scale. A map index above 2 keeps
               // the previous step's scale.
               if (jj == 0)
               {
                  symmetryPlane.Scale = new IwVector3d(1, 1, -1);
               }

               if (jj == 1)
               {
                  symmetryPlane.Scale = new IwVector3d(-1, 1, 1);
               }

               if (jj == 2)
               {
                  symmetryPlane.Scale = new IwVector3d(1, -1, 1);
               }



               IwTArray<IwSSVertex> foundTweakedVertices = new IwTArray<IwSSVertex>();


               // Levels 0 through 7 are tried. HasSubdivisionLevel skips levels with no key, and
               // each such check scans the whole table.
               for (int ii = 0; ii <= 7; ii++)
               {
                  int level = ii;
                  if (!tweaker.HasSubdivisionLevel(level)) continue;

                  // The originals and the copies are each subdivided at the same level with type
                  // None. Subdivided vertices carry ControlMeshParent and m_history, which
                  // together form the tweak key.
                  using (IwSSBrep ssSubdivisionALLTweakedRegular = IwSSExec.SubdivideControlMesh(level, IwSubdivisionSurfaceType.None,
                   controlPoly, symDescNone, false, allOriginalFraction, reg_or_ext, null))
                  {
                     using (IwSSBrep ssSubdivisionSingleTweakedRegular = IwSSExec.SubdivideControlMesh(level, IwSubdivisionSurfaceType.None,
                   controlPoly, symDescNone, false, faceIds_single, reg_or_ext, null))
                     {


                        IwTArray<IwSSVertex> ssvert_ALLTweaks = ssSubdivisionALLTweakedRegular.GetSSVertexArray();
                        IwTArray<IwSSVertex> ssvert_singleTweaks = ssSubdivisionSingleTweakedRegular.GetSSVertexArray();
                        IwTArray<IwSSVertex> ssvert_struct = ssSubdivisionSingleTweakedRegular.GetSSVertexArray();

                        // A box around the copy vertices, enlarged by 1% relative, bounds the
                        // spatial tree. Each copy vertex is inserted as a zero-size box at its
                        // point.
                        IwExtent3d SCALE_BB = new IwExtent3d();
                        SCALE_BB.Init();
                        foreach (IwSSVertex v in ssvert_struct)
                        {
                           SCALE_BB.AddPoint3d(v.m_point);
                        }

                        SCALE_BB.ExpandRelative(0.01);

                        IwTree<IwSSVertex> m_vertSpatialTree = new IwTree<IwSSVertex>(SCALE_BB);

                        foreach (IwSSVertex v in ssvert_struct)
                        {
                           IwExtent3d vbox = new IwExtent3d(v.m_point, v.m_point);
                           m_vertSpatialTree.AddToSpatialTree(vbox, v);
                        }

                        // The search half-width is 1e-6 of the box diagonal. For example, a
                        // diagonal of 10 gives 1e-5, and only copy vertices that close to the
                        // mirrored point can match.
                        double max = 1e-6 * (SCALE_BB.DiagonalVector.Length());

                        foreach (IwSSVertex v_tweak in ssSubdivisionALLTweakedRegular.GetSSVertexArray())
                        {
                           // A zero history is rewritten to 1 on the vertex itself, so the lookup
                           // uses the level-0 vertex key form.
                           if (v_tweak.m_history == 0)
                           {
                              v_tweak.m_history = 1;
                           }



                           IwVector3d tw;
                           // The tweak is read in world space through the original parent's
                           // current local frame.
                           if (tweaker.HasTweakInLocalCoordinates(v_tweak.ControlMeshParent, v_tweak.m_history, out tw))
                           {
                              // The mirrored position of the original subdivided vertex is where
                              // its copy counterpart is expected to lie.
                              IwVector3d tweak_mirr_orig = symmetryPlane.MirrorPoint(v_tweak.m_point);


                              // The minimum starts at a huge value, so the first finite candidate
                              // distance replaces it.
                              double min = 1.7976931348623158e+307;
                              IwSSVertex foundv = null;
                              IwExtent3d ext2 = new IwExtent3d(tweak_mirr_orig, tweak_mirr_orig);
                              ext2.ExpandAbsolute(max);



                              // GetObjectsInBox overwrites the list, so only this vertex's own
                              // candidates are compared.
                              m_vertSpatialTree.GetObjectsInBox(ext2, foundTweakedVertices);

                              foreach (IwSSVertex v_val in foundTweakedVertices)
                              {
                                 double dist = v_val.m_point.DistanceBetween(tweak_mirr_orig);

                                 if (dist < min)
                                 {
                                    min = dist;
                                    foundv = v_val;
                                 }
                              }

                              // If no copy vertex lies within the search box, this tweak is not
                              // mirrored.
                              if (foundv != null)
                              {
                                 // The world tweak is mirrored with the same scale as the
                                 // position. It is then stored on the counterpart's parent,
                                 // converted into that parent's local frame and summed with any
                                 // existing vector under that key.
                                 IwVector3d newTweak = symmetryPlane.MirrorVector(tw);

                                 if (foundv.m_history == 0)
                                 {
                                    foundv.m_history = 1;
                                 }


                                 tweaker.AddTweakInLocalCoordinates(foundv.ControlMeshParent, foundv.m_history, newTweak);
                              }


                           }

                        }
                     }
                  }
               }

            }


         }




         // The sewing tolerance is 1e-8 of the bounding-box diagonal, raised to
         // controlPoly.Tolerance if that is larger. For example, a diagonal of 200 gives 2e-6, so
         // a Tolerance of 1e-5 wins.
         IwExtent3d polyVertexBoundingBox = new IwExtent3d(true);
         controlPoly.CalculateBoundingBox(ref polyVertexBoundingBox);


         double tol = polyVertexBoundingBox.DiagonalVector.Length() * 1e-8;
         tol = Math.Max(tol, controlPoly.Tolerance);


         controlPoly.Sew(tol, true, false, false,
             out int n_id_1, out int n_id_2, true, false, null, true);
         controlPoly.SetTolerance(controlPoly.Tolerance, true);

      }







      /// <summary>
      /// copys old brep scheme over from old brep faces onto the new ones.
      /// </summary>
      /// <param name="controlPoly"></param>
      /// <param name="forwardUnifyPointers"></param>
      public void CopyTweaks(IwPolyBrep controlPoly, Dictionary<object, object> forwardUnifyPointers)
      {
         // Keys and values are snapshotted because AddTweakInGlobalCoordinates below writes into
         // m_tweakTable, which cannot change while it is being enumerated. Existing entries stay,
         // and the mapped copies are added beside them.
         IwTArray<string> tweakKeys = new IwTArray<string>();
         IwTArray<IwVector3d> tweakValues = new IwTArray<IwVector3d>();

         foreach (KeyValuePair<string, IwVector3d> kvp in this.m_tweakTable)
         {
            tweakKeys.Add(kvp.Key);
            tweakValues.Add(kvp.Value);
         }


         for (int ii = 0; ii < tweakKeys.Size; ii++)
         {
            string kvp = tweakKeys[ii];
            int uniqueID;
            long history;
            IwSubdivisionTweaker.ExtractInfoFromString(kvp, out uniqueID, out history);

            // The last two history digits choose the element kind to resolve in controlPoly: 1
            // vertex, 2 edge, 4 face. Any other ending is skipped.
            long lastHistoryPart = history % 100;
            IIdentifiable parent = null;

            if (lastHistoryPart == 1)
            {
               parent = controlPoly.IDMappersGetPolyVertex(uniqueID);
            }
            else if (lastHistoryPart == 2)
            {
               parent = controlPoly.IDMappersGetPolyEdge(uniqueID);
            }
            else if (lastHistoryPart == 4)
            {
               parent = controlPoly.IDMappersGetPolyFace(uniqueID);
            }

            if (parent != null)
            {
               // The map is keyed by the element object resolved from controlPoly. Values that are
               // not IIdentifiable are skipped.
               if (forwardUnifyPointers.ContainsKey(parent))
               {
                  IIdentifiable correspondingOld = forwardUnifyPointers[parent] as IIdentifiable;
                  if (correspondingOld != null)
                  {
                     // The stored vector is added unchanged (no frame conversion) under the mapped
                     // element's id with the same history. It is summed if that key already
                     // exists.
                     this.AddTweakInGlobalCoordinates(correspondingOld, history, tweakValues[ii]);
                  }
               }
            }


         }

      }



      /// <summary>
      /// This function finds out what the global index was from the old polybrep
      /// and searches for this index in the old tweak map, 
      /// then for each value that was found (maybe more than one if extruding more than one face) 
      /// it creates new history tweaks for the new polybrep data.
      /// </summary>
      /// <param name="polyBrep"></param>
      /// <param name="absoluteTweakTable"></param>
      /// <param name="splitVertices"></param>
      /// <param name="splitEdges"></param>
      public void UpdateForExtrude(IwPolyBrep polyBrep,
         IwSubdivisionTweaker absoluteTweakTable,
         IwTArray<Tuple<IwPolyVertex, IwPolyVertex>> splitVertices,
         IwTArray<Tuple<IwPolyEdge, IwPolyEdge>> splitEdges)
      {
         // Derived keys are gathered in a separate table because absoluteTweakTable is being
         // enumerated in the loops below. They are merged into it only after the scans finish.
         IwSubdivisionTweaker extraNewTweakTable = new IwSubdivisionTweakerVersion2();




         HashSet<IwPolyEdge> addedEdges = new HashSet<IwPolyEdge>();
         if (splitEdges != null)
         {
            foreach (Tuple<IwPolyEdge, IwPolyEdge> tup in splitEdges)
            {
               IwPolyEdge oldEdge = tup.Item1;
               IwPolyEdge newEdge = tup.Item2;

               bool newAdded0 = addedEdges.Add(oldEdge);
               bool newAdded1 = addedEdges.Add(newEdge);



               // Every split-edge pair scans the whole absolute table, so the cost grows with
               // pairs times keys.
               foreach (KeyValuePair<string, IwVector3d> kvp in absoluteTweakTable.m_tweakTable)
               {
                  IwVector3d vecValue = kvp.Value;

                  int uniqueID;
                  long history;
                  IwSubdivisionTweaker.ExtractInfoFromString(kvp.Key, out uniqueID, out history);



                  if ((history % 100) == 2)
                  {
                     if (uniqueID == oldEdge.UniqueId)
                     {
                        // The destination is the smaller UniqueId of the new edge and its radial,
                        // so both half-edges map to one key. For example, new edge 57 with radial
                        // 41 gives 41.
                        int uniqueDest = newEdge.UniqueId;
                        IwPolyEdge newEdgeRadial = newEdge.Radial;
                        if (newEdge.UniqueId > newEdgeRadial.UniqueId)
                        {
                           uniqueDest = newEdgeRadial.UniqueId;
                        }

                        // Histories below 1000 (such as 2 or 102) all become 102. Each listed
                        // higher history maps by swapping the digits 2 and 3 above the last two
                        // digits, for example 10202 to 10302 and 130202 to 120302, while 10102 and
                        // 110102 stay the same. Any other history of 1000 or more adds no edge
                        // tweak.
                        if (history < 1000)
                        {
                           extraNewTweakTable.AddTweak(uniqueDest, 102, vecValue);
                        }
                        else if (history == 10102)
                        {
                           extraNewTweakTable.AddTweak(uniqueDest, 10102, vecValue);
                        }
                        else if (history == 10202)
                        {
                           extraNewTweakTable.AddTweak(uniqueDest, 10302, vecValue);
                        }
                        else if (history == 10302)
                        {
                           extraNewTweakTable.AddTweak(uniqueDest, 10202, vecValue);
                        }
                        else if (history == 120202)
                        {
                           extraNewTweakTable.AddTweak(uniqueDest, 130302, vecValue);
                        }
                        else if (history == 110202)
                        {
                           extraNewTweakTable.AddTweak(uniqueDest, 110302, vecValue);
                        }
                        else if (history == 130202)
                        {
                           extraNewTweakTable.AddTweak(uniqueDest, 120302, vecValue);
                        }
                        else if (history == 110102)
                        {
                           extraNewTweakTable.AddTweak(uniqueDest, 110102, vecValue);
                        }
                        else if (history == 120302)
                        {
                           extraNewTweakTable.AddTweak(uniqueDest, 130202, vecValue);
                        }
                        else if (history == 110302)
                        {
                           extraNewTweakTable.AddTweak(uniqueDest, 110202, vecValue);
                        }
                        else if (history == 130302)
                        {
                           extraNewTweakTable.AddTweak(uniqueDest, 120202, vecValue);
                        }

                        // The face across the old edge, reached through its radial half-edge, also
                        // receives face keys ending in 04 with the same vector. There is one key
                        // (104) for low histories, and a fixed list of three or seven keys
                        // otherwise. For example, 10102 gives 10104, 10404 and 10204.
                        IwPolyEdge oldEdgeRadial = oldEdge.Radial;
                        if (oldEdgeRadial != null)
                        {
                           IwPolyFace adjacentFace = oldEdgeRadial.PolyFace;
                           if (history < 1000)
                           {
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 104, kvp.Value); //dest face id, history new
                           }
                           else if (history == 10102)
                           {
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 10104, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 10404, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 10204, vecValue);
                           }
                           else if (history == 10202)
                           {
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 10504, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 10904, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 10604, vecValue);
                           }
                           else if (history == 10302)
                           {
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 10304, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 10804, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 10704, vecValue);
                           }
                           else if (history == 120202)
                           {
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 150904, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 190904, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 130504, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 150604, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 190604, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 160904, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 160604, vecValue);
                           }
                           else if (history == 110202)
                           {
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 110504, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 110904, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 110604, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 140604, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 140904, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 120904, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 120604, vecValue);
                           }
                           else if (history == 130202)
                           {
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 130904, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 180904, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 120504, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 170904, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 130604, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 180604, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 170604, vecValue);
                           }
                           else if (history == 110102)
                           {
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 110104, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 110404, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 110204, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 120404, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 120204, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 130404, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 130204, vecValue);
                           }
                           else if (history == 120302)
                           {
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 150804, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 190804, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 130304, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 150704, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 190704, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 160804, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 160704, vecValue);
                           }
                           else if (history == 110302)
                           {
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 110304, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 110804, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 110704, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 140804, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 140704, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 120804, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 120704, vecValue);
                           }
                           else if (history == 130302)
                           {
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 130804, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 180804, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 120304, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 170804, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 130704, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 180704, vecValue);
                              extraNewTweakTable.AddTweak(adjacentFace.UniqueId, 170704, vecValue);
                           }
                        }
                     }
                  }
               }
            }
         }

         // Split vertices are handled after the edges, and their results are added to the same
         // extra table.
         HashSet<IwPolyVertex> addedVerts = new HashSet<IwPolyVertex>();
         if (splitVertices != null)
         {
            foreach (Tuple<IwPolyVertex, IwPolyVertex> tup in splitVertices)
            {
               IwPolyVertex oldVertex = tup.Item1;
               IwPolyVertex newVertex = tup.Item2;

               foreach (KeyValuePair<string, IwVector3d> kvp in absoluteTweakTable.m_tweakTable)
               {
                  IwVector3d vecValue = kvp.Value;

                  int uniqueID;
                  long history;
                  IwSubdivisionTweaker.ExtractInfoFromString(kvp.Key, out uniqueID, out history);

                  bool hit = false;
                  if ((history % 100) == 1)
                  {
                     // A vertex key is copied across the pair with the same history: keys on the
                     // old vertex go to the new one, and keys on the new vertex go to the old one.
                     // addedVerts records the source vertex, so only the first matching key per
                     // vertex in enumeration order is copied, and only that key triggers the edge
                     // tweaks below.
                     if (uniqueID == oldVertex.UniqueId)
                     {
                        if (!addedVerts.Contains(oldVertex))
                        {
                           bool newAdded1 = addedVerts.Add(oldVertex);//one of them

                           extraNewTweakTable.AddTweak(newVertex.UniqueId, history, vecValue);
                           hit = true;
                        }
                     }
                     else if (uniqueID == newVertex.UniqueId)
                     {


                        if (!addedVerts.Contains(newVertex))
                        {
                           bool newAdded1 = addedVerts.Add(newVertex);
                           extraNewTweakTable.AddTweak(oldVertex.UniqueId, history, vecValue);
                           hit = true;
                        }
                     }


                     if (hit)
                     {
                        // The edges joining the split pair are found, and the one with the
                        // smallest UniqueId is chosen, so repeated runs pick the same edge key.
                        IwTArray<IwPolyEdge> interSectingEdges = new IwTArray<IwPolyEdge>();
                        oldVertex.FindPolyEdgesBetween(newVertex, interSectingEdges);

                        if (interSectingEdges.Size > 0)
                        {
                           //this is the edge we have to tweak to get the tweak on the NEW vertices

                           //find the edge with the smalles uniqueid
                           IwPolyEdge tweakedEdge = interSectingEdges[0];
                           for (int jj = 0; jj < interSectingEdges.Size; jj++)
                           {
                              IwPolyEdge e2 = interSectingEdges[jj];
                              if (e2.UniqueId < tweakedEdge.UniqueId)
                              {
                                 tweakedEdge = e2;
                              }
                           }

                           // The history range picks the set of edge keys, all given the vertex's
                           // vector. Below 1000 gives one key (102), below 100000 gives three,
                           // below 1000000 gives seven, and below 10000000 gives fifteen. Higher
                           // histories add no edge tweak.
                           if (history < 1000)
                           {
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 102, vecValue); //dest face id, history new
                           }
                           else if (history < 100000)  //10^2
                           {
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 10102, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 10202, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 10302, vecValue);
                           }
                           else if (history < 1000000)  //10^3
                           {
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 110102, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 110202, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 110302, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 130302, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 130202, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 120302, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 120202, vecValue);
                           }
                           else if (history < 10000000) //10^4
                           {
                              //the order in which they appear in the array is important.
                              //in the face histories only certain ordered pairs are valid
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1110102, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1110202, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1110302, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1130302, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1130202, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1120302, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1120202, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1330302, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1330202, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1320302, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1320202, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1230302, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1230202, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1220302, vecValue);
                              extraNewTweakTable.AddTweak(tweakedEdge.UniqueId, 1220202, vecValue);
                           }
                        }

                     }
                  }
               }
            }
         }





         // Dictionary.Add requires that no extra key already exists in absoluteTweakTable,
         // otherwise it throws ArgumentException. The caller's absoluteTweakTable is left holding
         // the merged keys.
         foreach (KeyValuePair<string, IwVector3d> kvp in extraNewTweakTable.m_tweakTable)
         {
            absoluteTweakTable.m_tweakTable.Add(kvp.Key, kvp.Value);
         }

         // The table is rebuilt from global vectors against the new mesh. A key whose parent is
         // missing is dropped.
         m_tweakTable.Clear();
         // Each merged world vector is converted into the local frame of its parent in the new
         // polyBrep through AddTweakInLocalCoordinates.
         foreach (KeyValuePair<string, IwVector3d> kvp in absoluteTweakTable.m_tweakTable)
         {
            int uniqueID;
            long history;
            IwSubdivisionTweaker.ExtractInfoFromString(kvp.Key, out uniqueID, out history);

            //we have to find out what type the parent has and find its normal.
            long lastHistoryPart = history % 100;
            IIdentifiable parent = null;

            // Only endings 1, 2 and 4 select a lookup. A key with any other ending, such as 03, is
            // dropped as well.
            if (lastHistoryPart == 1)
            {
               parent = polyBrep.IDMappersGetPolyVertex(uniqueID);
            }
            else if (lastHistoryPart == 2)
            {
               parent = polyBrep.IDMappersGetPolyEdge(uniqueID);
            }
            else if (lastHistoryPart == 4)
            {
               parent = polyBrep.IDMappersGetPolyFace(uniqueID);
            }

            if (parent != null)
            {
               this.AddTweakInLocalCoordinates(parent, history, kvp.Value);
            }

         }
      }


      /// <summary>
      /// Copies the tweaks of the original faces onto the copied faces
      /// by matching the subdivided vertices of both by position.
      /// </summary>
      /// <param name="controlPoly"></param>
      /// <param name="copiedFaces"></param>
      /// <param name="reverseOrigFaceOrientation"></param>
      public void UpdateForOperation(IwPolyBrep controlPoly, IwTArray<Tuple<IwPolyFace, IwPolyFace>> copiedFaces, bool reverseOrigFaceOrientation)
      {
         IwTArray<IwPolyFace> faces = controlPoly.GetPolyFaces();
         IwTArray<IwPolyFace> faceOrigIds = new IwTArray<IwPolyFace>();
         IwTArray<IwPolyFace> faceIds = new IwTArray<IwPolyFace>();
         IwTArray<IwPolyFace> reg_or_ext = new IwTArray<IwPolyFace>();

         // The pairs are split into two arrays in the same order: the originals and their copies.
         foreach (Tuple<IwPolyFace, IwPolyFace> tup in copiedFaces)
         {
            faceOrigIds.Add(tup.Item1);
            faceIds.Add(tup.Item2);
         }


         // When requested, the originals' orientation is flipped for the first pass and restored
         // after it.
         if (reverseOrigFaceOrientation)
         {
            foreach (IwPolyFace origFace in faceOrigIds)
            {
               origFace.ReverseOrientation();
            }
         }

         IwAxis2Placement sSymmetryPlane = new IwAxis2Placement(false);

         SymmetryDescription symDescNo = new SymmetryDescription(IwSymmetryType.NoSymmetry);


         // Only levels 0 through 4 are processed, with Catmull-Clark subdivision, skipping levels
         // that hold no key.
         for (int i = 0; i <= 4; i++)
         {
            int currentSubdLvl = i;
            if (!HasSubdivisionLevel(currentSubdLvl)) continue;

            using (IwSSBrep ssSubdivisionOrigFaces = IwSSExec.SubdivideControlMesh(currentSubdLvl, IwSubdivisionSurfaceType.PixarCatmulClark,
                controlPoly, symDescNo, false, faceOrigIds, reg_or_ext, null))
            {
               using (IwSSBrep ssSubdivisionFaceIds = IwSSExec.SubdivideControlMesh(currentSubdLvl, IwSubdivisionSurfaceType.PixarCatmulClark,
                controlPoly, symDescNo, false, faceIds, reg_or_ext, null))
               {

                  IwTArray<IwSSVertex> ssvert_edit = ssSubdivisionFaceIds.GetSSVertexArray();

                  IwTArray<IwSSVertex> ssvert_struct = ssSubdivisionOrigFaces.GetSSVertexArray();

                  foreach (IwSSVertex v in ssvert_struct)
                  {
                     IwVector3d tweakVector;
                     // Each subdivided original vertex with a tweak hands its world-space vector
                     // to the nearest subdivided copy vertex.
                     if (this.HasTweakInLocalCoordinates(v.ControlMeshParent, v.m_history, out tweakVector))
                     {
                        if (reverseOrigFaceOrientation)
                        {
                           // In the reversed pass, the original's key is removed once it has been
                           // read, so the tweak moves to the copy instead of being duplicated.
                           this.RemoveTweak(v.ControlMeshParent.UniqueId, v.m_history);
                        }
                        //found corresponding vertex
                        IwVector3d point = v.m_point;
                        // The nearest vertex is found by brute force over all copy vertices, with
                        // no distance limit. The cost is originals times copies per level, and any
                        // nonempty copy set yields a match.
                        double min = 1.7976931348623158e+307;
                        IwSSVertex foundVert = null;
                        foreach (IwSSVertex v_edit in ssvert_edit)
                        {
                           double dist = v_edit.m_point.DistanceBetween(point);
                           if (dist < min)
                           {
                              min = dist;
                              foundVert = v_edit;
                           }
                        }

                        if (foundVert != null)
                        {
                           // The vector is stored in the matched parent's local frame and summed
                           // with any existing value there.
                           this.AddTweakInLocalCoordinates(foundVert.ControlMeshParent, foundVert.m_history, tweakVector);
                        }
                     }
                  }
               }
            }
         }



         // After restoring the originals' orientation, a second pass with the pairs swapped and
         // reversal off copies tweaks from the copies back onto the originals. These are matched
         // in the restored orientation, and the copies keep theirs.
         if (reverseOrigFaceOrientation)
         {
            foreach (IwPolyFace origFace in faceOrigIds)
            {
               origFace.ReverseOrientation();
            }

            IwTArray<Tuple<IwPolyFace, IwPolyFace>> reversedCopied = new IwTArray<Tuple<IwPolyFace, IwPolyFace>>();
            foreach (Tuple<IwPolyFace, IwPolyFace> tup in copiedFaces)
            {
               //swap
               reversedCopied.Add(new Tuple<IwPolyFace, IwPolyFace>(tup.Item2, tup.Item1));
            }

            this.UpdateForOperation(controlPoly, reversedCopied, false);
         }

      }


      /// <summary>
      /// This puts together a bunch of tweak tables, while the first one is resetted (first tweak table id a clear append)
      /// </summary>
      /// <param name="tweakTables"></param>
      /// <returns></returns>
      public static IwSubdivisionTweaker CombineTweakTables(IwTArray<IwSubdivisionTweaker> tweakTables)
      {
         IwSubdivisionTweaker ret = new IwSubdivisionTweakerVersion2();

         for (int ii = 0; ii < tweakTables.Size; ii++)
         {
            IwSubdivisionTweaker table = tweakTables[ii];
            // Null entries and disposed tables are skipped.
            if (table != null)
            {
               if (table.m_tweakTable != null)
               {
                  foreach (KeyValuePair<string, IwVector3d> kvp in table.m_tweakTable)
                  {
                     // The first table is copied with Add into the empty result, so its keys
                     // cannot collide. Later tables go through AddTweak, which sums on collision.
                     // For example, "7 102" = (1,0,0) and then (0,0,1) gives (1,0,1).
                     if (ii == 0)
                     {
                        ret.m_tweakTable.Add(kvp.Key, kvp.Value);
                     }
                     else
                     {
                        int uniqueID;
                        long history;
                        IwSubdivisionTweaker.ExtractInfoFromString(kvp.Key, out uniqueID, out history);

                        ret.AddTweak(uniqueID, history, kvp.Value);
                     }
                  }
               }
            }
         }

         return ret;
      }


      /// <summary>
      /// just combines two tables together
      /// </summary>
      /// <param name="tableToAdd"></param>
      public void AddTweakTableToThis(IwSubdivisionTweaker tableToAdd)
      {
         // Each key is parsed and regenerated, and the vector is summed into this table. If this
         // table is disposed, AddTweak adds nothing.
         foreach (KeyValuePair<string, IwVector3d> kvp in tableToAdd.m_tweakTable)
         {
            int uniqueID;
            long history;
            IwSubdivisionTweaker.ExtractInfoFromString(kvp.Key, out uniqueID, out history);

            this.AddTweak(uniqueID, history, kvp.Value);
         }
      }




      /// <summary>
      /// Goes through this tweak table and removes the face tweaks of the given face ids.
      /// Tweaks regarding edges or vertices are kept.
      /// </summary>
      public void ClearFaceIDTweaks(IwTArray<int> faceIds)
      {
         IwTArray<string> tweakKeys = new IwTArray<string>();
         HashSet<int> faceIdsSet = new HashSet<int>();

         // The ids go into a set for constant-time lookups, and duplicate ids collapse.
         foreach (int f in faceIds)
         {
            bool sucess = faceIdsSet.Add(f);
         }

         if (this.m_tweakTable != null)
         {
            foreach (KeyValuePair<string, IwVector3d> kvp in this.m_tweakTable)
            {
               int uniqueID;
               long history;
               IwSubdivisionTweaker.ExtractInfoFromString(kvp.Key, out uniqueID, out history);


               // Any ending above 2 counts as a face key. For example, with 12 in the set, "12
               // 10204" is removed but "12 10202" and "12 1" stay.
               if ((history % 100) > 2u)
               {
                  if (faceIdsSet.Contains(uniqueID))
                  {
                     tweakKeys.Add(kvp.Key);
                  }
               }



            }

            foreach (string kvp in tweakKeys)
            {
               this.m_tweakTable.Remove(kvp);
            }
         }
      }








      /// <summary>
      /// Goes through this tweak table and removes tweaks regarding faces, edges or vertices that are not part of the polyBrep.
      /// 
      /// PURPOSE: This way we limit the size of the table when we are exploding it for symmetry or copying stuff.
      /// </summary>
      public void KeepTweaksOfPolyBrep(IwPolyBrep polyBrep)
      {
         IwTArray<string> tweakKeys = new IwTArray<string>();
         HashSet<int> uniqueFaceIDs = new HashSet<int>();
         HashSet<int> uniqueEdgeIDs = new HashSet<int>();
         HashSet<int> uniqueVertexIDs = new HashSet<int>();

         IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
         // The ids of every face, its edges, their radial half-edges and its edges' start vertices
         // are gathered as the set of elements to keep.
         foreach (IwPolyFace f in polyBrep.GetPolyFaces())
         {
            bool sucess0 = uniqueFaceIDs.Add(f.UniqueId);

            f.GetPolyEdges(polyEdges);
            foreach (IwPolyEdge e in polyEdges)
            {
               bool sucess1 = uniqueEdgeIDs.Add(e.UniqueId);
               // Radial half-edge ids are included so an edge key stored under either half-edge's
               // id survives.
               if (e.Radial != null)
               {
                  bool sucess2 = uniqueEdgeIDs.Add(e.Radial.UniqueId);
               }

               bool sucess3 = uniqueVertexIDs.Add(e.StartVertex.UniqueId);
            }
         }



         // Wire edges contribute their own ids, their radial ids and both end vertices.
         IwTArray<IwPolyEdge> is_w_edges = new IwTArray<IwPolyEdge>();
         polyBrep.GetWirePolyEdges(is_w_edges);

         foreach (IwPolyEdge e in is_w_edges)
         {
            bool sucess1 = uniqueEdgeIDs.Add(e.UniqueId);
            if (e.Radial != null)
            {
               bool sucess2 = uniqueEdgeIDs.Add(e.Radial.UniqueId);
            }

            bool sucess3 = uniqueVertexIDs.Add(e.StartVertex.UniqueId);
            bool sucess4 = uniqueVertexIDs.Add(e.EndVertex.UniqueId);
         }




         if (this.m_tweakTable != null)
         {
            foreach (KeyValuePair<string, IwVector3d> kvp in this.m_tweakTable)
            {
               int uniqueID;
               long history;
               IwSubdivisionTweaker.ExtractInfoFromString(kvp.Key, out uniqueID, out history);

               long lastHistory = history % 100;

               // A key is removed when its element kind's id is absent. A key whose ending is 0
               // matches none of the three tests and is kept.
               if (lastHistory == 1)
               {
                  if (!uniqueVertexIDs.Contains(uniqueID))
                  {
                     tweakKeys.Add(kvp.Key);
                  }
               }

               if (lastHistory == 2)
               {
                  if (!uniqueEdgeIDs.Contains(uniqueID))
                  {
                     tweakKeys.Add(kvp.Key);
                  }
               }


               // Endings above 2 are checked against face ids, as in ClearFaceIDTweaks.
               if (lastHistory > 2u)
               {
                  if (!uniqueFaceIDs.Contains(uniqueID))
                  {
                     tweakKeys.Add(kvp.Key);
                  }
               }



            }

            foreach (string kvp in tweakKeys)
            {
               this.m_tweakTable.Remove(kvp);
            }
         }
      }





      /// <summary>
      /// Completely clears a tweak table of tweaks regarding given objects.
      /// 
      /// For block tweak table, this is useful if you select an object and deselect it and all tweaks exist permanently.
      /// </summary>
      public void ClearTweaksOfObjects(IwTArray<IIdentifiable> objects)
      {
         IwTArray<string> tweakKeys = new IwTArray<string>();
         IwHashArray<int> uniqueFaceIDs = new IwHashArray<int>(new IwTArray<int>(), 20);
         IwHashArray<int> uniqueEdgeIDs = new IwHashArray<int>(new IwTArray<int>(), 20);
         IwHashArray<int> uniqueVertexIDs = new IwHashArray<int>(new IwTArray<int>(), 20);

         IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

         // Each object is tested as a face, a vertex and an edge. A face also adds its edges,
         // radials and start vertices, so clearing a face clears boundary tweaks it shares with
         // neighbours. An edge adds its radial and both endpoints, and a vertex adds only itself.
         foreach (IIdentifiable ido in objects)
         {

            IwPolyFace f = ido as IwPolyFace;

            if (f != null)
            {
               bool sucess0 = uniqueFaceIDs.AddUnique(f.UniqueId);

               f.GetPolyEdges(polyEdges);
               foreach (IwPolyEdge e in polyEdges)
               {
                  bool sucess1 = uniqueEdgeIDs.AddUnique(e.UniqueId);
                  if (e.Radial != null)
                  {
                     bool sucess2 = uniqueEdgeIDs.AddUnique(e.Radial.UniqueId);
                  }

                  bool sucess3 = uniqueVertexIDs.AddUnique(e.StartVertex.UniqueId);
               }
            }

            IwPolyVertex v = ido as IwPolyVertex;
            if (v != null)
            {
               bool sucess3 = uniqueVertexIDs.AddUnique(v.UniqueId);
            }

            IwPolyEdge e2 = ido as IwPolyEdge;
            if (e2 != null)
            {
               bool sucess1 = uniqueEdgeIDs.AddUnique(e2.UniqueId);
               if (e2.Radial != null)
               {
                  bool sucess2 = uniqueEdgeIDs.AddUnique(e2.Radial.UniqueId);
               }

               bool sucess3 = uniqueVertexIDs.AddUnique(e2.StartVertex.UniqueId);
               bool sucess4 = uniqueVertexIDs.AddUnique(e2.EndVertex.UniqueId);
            }
         }




         if (this.m_tweakTable != null)
         {
            foreach (KeyValuePair<string, IwVector3d> kvp in this.m_tweakTable)
            {
               int uniqueID;
               long history;
               IwSubdivisionTweaker.ExtractInfoFromString(kvp.Key, out uniqueID, out history);

               long lastHistory = history % 100;

               // These are the same tests as in KeepTweaksOfPolyBrep but inverted: keys on listed
               // ids are removed.
               if (lastHistory == 1)
               {
                  if (uniqueVertexIDs.Contains(uniqueID))
                  {
                     tweakKeys.Add(kvp.Key);
                  }
               }

               if (lastHistory == 2)
               {
                  if (uniqueEdgeIDs.Contains(uniqueID))
                  {
                     tweakKeys.Add(kvp.Key);
                  }
               }


               if (lastHistory > 2u)
               {
                  if (uniqueFaceIDs.Contains(uniqueID))
                  {
                     tweakKeys.Add(kvp.Key);
                  }
               }



            }

            foreach (string kvp in tweakKeys)
            {
               this.m_tweakTable.Remove(kvp);
            }
         }
      }




      /// <summary>
      /// Goes through this tweak table and removes tweaks from a given level. Used by Subpixar.
      /// </summary>
      public void ClearTweaksOnGivenLevel(int levelToRemove)
      {
         if (this.m_tweakTable == null) return;

         IwTArray<string> tweakKeys = new IwTArray<string>();
         foreach (KeyValuePair<string, IwVector3d> kvp in this.m_tweakTable)
         {
            // The level comes from the history's digit count. For example, with levelToRemove 2,
            // "382 80504" is removed and "382 102" is kept.
            int levelFound = FindSubdivisionLevelOfKey(kvp.Key);
            if (levelToRemove == levelFound)
            {
               tweakKeys.Add(kvp.Key);
            }
         }



         foreach (string kvp in tweakKeys)
         {
            this.m_tweakTable.Remove(kvp);
         }

      }

      /// <summary>
      /// Gets the maximum sundivision level of the tweak table.
      /// </summary>
      public int GetMaximumSubdivisionLevel()
      {
         // An empty or disposed table gives 0.
         int maxSubLevel = 0;
         if (this.m_tweakTable != null)
         {
            foreach (KeyValuePair<string, IwVector3d> kvp in this.m_tweakTable)
            {
               int tempLevel = IwSubdivisionTweaker.FindSubdivisionLevelOfKey(kvp.Key);
               if (tempLevel > maxSubLevel) maxSubLevel = tempLevel;
            }
         }
         return maxSubLevel;

      }




      /// <summary>
      /// Given a tweak key, finds the subdivision level so that tweaks could be selective to certain levels.
      /// </summary>
      public static int FindSubdivisionLevelOfKey(string key)
      {
         int id;
         long history;
         IwSubdivisionTweaker.ExtractInfoFromString(key, out id, out history);

         // Each level adds two history digits. Histories 1 to 98 are level 0, 99 to 9998 level 1,
         // and 9999 to 99998 level 2. For example, 80504 is level 2 and 102 is level 1. Level 9 is
         // the cap.
         if (history >= 99999999999)
            return 9;
         else if (history >= 9999999999)
            return 8;
         else if (history >= 999999999)
            return 7;
         else if (history >= 99999999)
            return 6;
         else if (history >= 9999999)
            return 5;
         else if (history >= 999999)
            return 4;
         else if (history >= 99999)
            return 3;
         else if (history >= 9999)
            return 2;
         else if (history >= 99)
            return 1;

         return 0;
      }




      /// <summary>
      /// Returns the same value as GetMaximumSubdivisionLevel: the highest key level, or 0 when the
      /// table is empty or null.
      /// </summary>
      public int FindMaximumSubdivisionLevel()
      {
         int maxlevel = 0;
         if (this.m_tweakTable != null)
         {
            foreach (KeyValuePair<string, IwVector3d> kvp in this.m_tweakTable)
            {
               maxlevel = Math.Max(FindSubdivisionLevelOfKey(kvp.Key), maxlevel);
            }
         }

         return maxlevel;
      }


      /// <summary>
      /// Determines whether the tweak table holds a tweak on the given subdivision level.
      /// </summary>
      public bool HasSubdivisionLevel(int testLevel)
      {
         // Returns true at the first key on the tested level, and false when the table is null.
         if (this.m_tweakTable != null)
         {
            foreach (KeyValuePair<string, IwVector3d> kvp in this.m_tweakTable)
            {
               int level = FindSubdivisionLevelOfKey(kvp.Key);

               if (testLevel == level)
               {
                  return true;
               }
            }
         }

         return false;
      }






      public override string ToString()
      {
         StringBuilder output = new StringBuilder();

         int cnt = 0;
         // Each line lists a 1-based counter, the key's level, the key and its vector.
         foreach (KeyValuePair<string, IwVector3d> kvp in this.m_tweakTable)
         {
            cnt++;
            int lev = FindSubdivisionLevelOfKey(kvp.Key);
            output.AppendFormat("Tweaker with index {0}, level {1} inside and key {2}, vector {3} inside.", cnt, lev, kvp.Key, kvp.Value);
            output.AppendLine();
         }

         return output.ToString();
      }

      /// <summary>
      /// this function is static since widely used by Tweaker / External Applications / This Program.
      /// 
      /// this function extracts the history int and the unique id from a string of form:
      /// 
      /// "382 80504"
      /// 
      /// "unique_id history"
      /// 
      /// Nobody should be creating strings per hand, use GetTweakTableString for key creation.
      /// </summary>
      /// <param name="histString"></param>
      /// <param name="uniqueID"></param>
      /// <param name="history"></param>
      public static void ExtractInfoFromString(string histString, out int uniqueID, out long history)
      {
         char[] delimiters = new char[] { ' ' };
         // The key is split at single spaces. For example, "382 80504" yields uniqueID 382 and
         // history 80504. A string with no space gives a one-element array, so reading result[1]
         // throws IndexOutOfRangeException.
         string[] result = histString.Split(delimiters);


         // When parsing fails, TryParse leaves the out value at 0 and IwAssert.Fails is called.
         bool sucess0 = int.TryParse(result[0], out uniqueID);
         if (!sucess0) IwAssert.Fails();

         bool sucess1 = long.TryParse(result[1], out history);
         if (!sucess1) IwAssert.Fails();
      }




      /// <summary>
      /// removes entry for unique polyFace/polyVertex/polyEdge for a specific history
      /// </summary>
      /// <param name="uniqueID"></param>
      /// <param name="history"></param>
      public void RemoveTweak(int uniqueID, long history)
      {
         // The key is built with the same "{0} {1}" format as GetTweakTableString, so it matches
         // keys created there.
         StringBuilder sbLocal = new StringBuilder();
         sbLocal.AppendFormat("{0} {1}", uniqueID, history);
         string key = sbLocal.ToString();

         if (this.m_tweakTable != null)
         {
            if (this.m_tweakTable.ContainsKey(key))
            {
               bool sucess = this.m_tweakTable.Remove(key);
            }
         }
      }


      /// <summary>
      /// Adds a tweak to the table (IF the GENERATED key from uniqueID and History IS NOT in here already)
      /// 
      /// Otherwise, if there is a vector for that parameter combo, they will be added.
      /// 
      /// This is dirty, because the tweak is in local space and might not be the same space since the polyface that has a tweak will be usually flipped.
      /// </summary>
      /// <param name="uniqueID"></param>
      /// <param name="history"></param>
      /// <param name="tweakVector"></param>
      public void AddTweak(int uniqueID, long history, IwVector3d tweakVector)
      {
         // A disposed table silently ignores the add.
         if (this.m_tweakTable == null) return;

         StringBuilder sbLocal = new StringBuilder();
         sbLocal.AppendFormat("{0} {1}", uniqueID, history);
         string key = sbLocal.ToString();

         // An existing vector is summed rather than replaced. For example, (1,0,0) plus (0,2,0)
         // stores (1,2,0). No frame conversion is applied, and unlike the Local and Global
         // variants this method takes no lock.
         if (this.m_tweakTable.ContainsKey(key))
         {
            IwVector3d bef = m_tweakTable[key];
            bool sucess = m_tweakTable.Remove(key);

            m_tweakTable.Add(key, bef + tweakVector);
         }
         else
         {

            m_tweakTable.Add(key, tweakVector);
         }
      }

      /// <summary>
      /// Creates a proper string for tweak table looups or insertions.
      /// </summary>
      /// <param name="uniqueID"></param>
      /// <param name="history"></param>
      /// <returns></returns>
      public static string GetTweakTableString(int uniqueID, long history)
      {
         // For example, (382, 80504) gives "382 80504". The reverse parse is
         // ExtractInfoFromString.
         StringBuilder sbLocal = new StringBuilder();
         sbLocal.AppendFormat("{0} {1}", uniqueID, history);
         string key = sbLocal.ToString();
         return key;
      }


      /// <summary>
      /// Adds a tweak to the table (IF the GENERATED key from uniqueID and History IS NOT in here already)
      /// 
      /// Otherwise, if there is a vector for that parameter combo, they will be added.
      /// 
      /// The tweak vector is converted into the local coordinate system of the sub object before it is stored.
      /// </summary>
      /// <param name="subObject"></param>
      /// <param name="history"></param>
      /// <param name="tweakVector"></param>
      public void AddTweakInLocalCoordinates(IIdentifiable subObject, long history, IwVector3d tweakVector)
      {
         // The frame comes from the element's current normals, so the stored vector follows the
         // element when the surrounding geometry rotates.
         IwAxis2Placement localCoordinateSystem = GetSubObjectLocalCoordinateSystem(subObject);

         // World is converted to local with the inverse frame. HasTweakInLocalCoordinates applies
         // the forward frame, so the vector comes back unchanged while the geometry is unchanged.
         tweakVector = localCoordinateSystem.Invert().TransformVector(tweakVector);

         string key = GetTweakTableString(subObject.UniqueId, history);

         // Adds are serialized on the dictionary, so parallel callers such as AddSSVertexTweaks
         // sum correctly.
         lock (m_tweakTable)
         {
            if (this.m_tweakTable.ContainsKey(key))
            {
               IwVector3d before = m_tweakTable[key];
               bool sucess = m_tweakTable.Remove(key);

               m_tweakTable.Add(key, before + tweakVector);
            }
            else
            {

               m_tweakTable.Add(key, tweakVector);
            }
         }
      }



      /// <summary>
      /// Adds tweaks[ii] for vertices[ii] in parallel, so tweaks must be at least as long as
      /// vertices. The range size is count divided by processors, clamped to 1 through 1000. For
      /// example, 10000 vertices on 8 processors gives 1250, which is clamped to 1000.
      /// </summary>
      public void AddSSVertexTweaks(IwTArray<IwSSVertex> vertices, IwTArray<IwVector3d> tweaks)
      {
         int tot = vertices.Size;
         if (tot == 0) return;
         int numPartitions = Environment.ProcessorCount;

         Parallel.ForEach(Partitioner.Create(0, tot, System.Math.Max(1, System.Math.Min(1000, tot / numPartitions))), (range) =>
         {
            for (int ii = range.Item1; ii < range.Item2; ii++)
            {
               // Vectors are stored without frame conversion. Vertices sharing a parent and
               // history are summed under the lock in AddTweakInGlobalCoordinates.
               this.AddTweakInGlobalCoordinates(vertices[ii].ControlMeshParent, vertices[ii].m_history, tweaks[ii]);
            }
         });
      }

      /// <summary>
      /// For certain batches of tweaks, there would be overhead to do it via local coordinate matrix multiplication back and forth.
      /// </summary>
      /// <param name="subObject"></param>
      /// <param name="history"></param>
      /// <param name="tweakVector"></param>
      public void AddTweakInGlobalCoordinates(IIdentifiable subObject, long history, IwVector3d tweakVector)
      {
         // The vector is stored as given, without frame conversion, and summed with any existing
         // value.
         string key = GetTweakTableString(subObject.UniqueId, history);

         lock (m_tweakTable)
         {
            if (this.m_tweakTable.ContainsKey(key))
            {
               IwVector3d before = m_tweakTable[key];
               bool sucess = m_tweakTable.Remove(key);

               m_tweakTable.Add(key, before + tweakVector);
            }
            else
            {

               m_tweakTable.Add(key, tweakVector);
            }
         }
      }










      /// <summary>
      /// Gets the tweak vector IF the GENERATED key from uniqueID and History IS in here already
      /// </summary>
      /// <param name="subObject"></param>
      /// <param name="history"></param>
      /// <param name="tweakVector"></param>
      /// <returns></returns>
      public bool HasTweakInLocalCoordinates(IIdentifiable subObject, long history, out IwVector3d tweakVector)
      {

         // The out vector is zero on every false path.
         tweakVector = IwVector3d.Zero;

         if (subObject == null) return false;

         string key = GetTweakTableString(subObject.UniqueId, history);

         if (this.m_tweakTable.ContainsKey(key))
         {
            tweakVector = m_tweakTable[key];


            IwAxis2Placement localCoordinateSystem = GetSubObjectLocalCoordinateSystem(subObject);

            // The stored local vector is converted to world space with the parent's current frame.
            tweakVector = localCoordinateSystem.TransformVector(tweakVector);


            return true;
         }

         return false;
      }



      /// <summary>
      /// Gets the tweak vector IF the GENERATED key from uniqueID and History IS in here already
      /// </summary>
      /// <param name="uniqueID"></param>
      /// <param name="history"></param>
      /// <param name="tweakVector"></param>
      /// <returns></returns>
      public bool HasTweak(int uniqueID, long history, out IwVector3d tweakVector)
      {

         // Returns the raw stored vector, with no frame conversion.
         string key = GetTweakTableString(uniqueID, history);

         tweakVector = IwVector3d.Zero;

         if (this.m_tweakTable.ContainsKey(key))
         {
            tweakVector = m_tweakTable[key];



            return true;
         }

         return false;
      }


      /// <summary>
      /// self-explaining
      /// </summary>
      /// <param name="scale"></param>
      public void Scale(double scale)
      {
         if (this.m_tweakTable == null) return;

         // Enumerates a copy so the writes into m_tweakTable do not disturb the enumeration. For
         // example, scale 2 turns (1,0,3) into (2,0,6), and keys are unchanged.
         Dictionary<string, IwVector3d> copy = new Dictionary<string, IwVector3d>(this.m_tweakTable);
         foreach (KeyValuePair<string, IwVector3d> kvp in copy)
         {
            this.m_tweakTable[kvp.Key] = scale * kvp.Value;
         }
      }



      /// <summary>
      /// 
      /// Requirements:
      /// Brep and faces points must have normals assigned.
      /// Create normals (for brep object) is all we need to do here!!
      /// </summary>
      /// <param name="polygonSubObject"></param>
      public IwAxis2Placement GetSubObjectLocalCoordinateSystem(IIdentifiable polygonSubObject)
      {
         IwVector3d f = IwVector3d.Zero;
         IwVector3d up = IwVector3d.Zero;
         IwVector3d u = IwVector3d.Zero;
         IwVector3d v = IwVector3d.Zero;



         // Only one cast succeeds for a given object. The vertex branch is checked first, then
         // edge, then face.
         IwPolyVertex aVertex = polygonSubObject as IwPolyVertex;
         IwPolyEdge aEdge = polygonSubObject as IwPolyEdge;
         IwPolyFace aPolyFace = polygonSubObject as IwPolyFace;

         if (aVertex != null)
         {
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            aVertex.GetPolyFaces(faces);
            IwVector3d additive = IwVector3d.Zero;
            foreach (IwPolyFace aFace in faces)
            {
               // The vertex's up direction is the mean of its adjacent faces' normals.
               additive += aFace.GetNormal(false);
            }
            // When a vertex has no faces, the sum stays zero and the IsZeroVector fallback on
            // the next line applies.
            if (faces.Size > 0) additive /= faces.Size;

            up = additive;
            if (up.IsZeroVector()) up.Set(0, 0, 1);
            // No reference direction is given for a vertex, so the u and v axes come from
            // MakeUnitOrthoVectors alone. The frame is placed at the vertex point.
            up.MakeUnitOrthoVectors(null, out up, out u, out v);


            return new IwAxis2Placement(aVertex.Point, u, v);
         }
         else if (aEdge != null)
         {
            IwVector3d dirToThirdPoint = IwVector3d.Zero;
            IwPolyFace nPoly = aEdge.PolyFace;
            if (nPoly == null)
            {
               // An edge without a face uses its CCWVector as up, and dirToThirdPoint stays zero.
               IwVector3d toAnotherVertexInTri = aEdge.CCWVector;
               up += toAnotherVertexInTri;
            }
            else
            {
               // Up is the sum of the normals of the edge's face and of its radial's face.
               // Opposite normals cancel to zero, which then falls back to (0,0,1).
               IwVector3d normForFace = nPoly.GetNormal(false);
               up += normForFace;



               IwPolyEdge otherEdgeOfTriangle = aEdge.Radial;
               if (otherEdgeOfTriangle != null)
               {
                  IwPolyFace otherFace = otherEdgeOfTriangle.PolyFace;
                  if (otherFace != null)
                  {
                     normForFace = otherFace.GetNormal(false);
                     up += normForFace;
                  }
               }

               dirToThirdPoint += aEdge.CCWVector;
            }


            if (up.IsZeroVector()) up.Set(0, 0, 1);
            up.MakeUnitOrthoVectors(dirToThirdPoint, out up, out u, out v);



            // The edge frame's origin is aEdge.Evaluate(0.5), oriented by up and the CCWVector
            // direction.
            return new IwAxis2Placement(aEdge.Evaluate(0.5), u, v);
         }
         else if (aPolyFace != null)
         {
            IwPolyEdge anEdge = aPolyFace.GetFirstPolyEdge();


            // The face normal from GetNormal(false) is used first, then GetNormal(true), then
            // (0,0,1), so up is never zero afterwards.
            up = aPolyFace.GetNormal(false);
            if (up.IsZeroVector())
            {
               up = aPolyFace.GetNormal(true);
            }
            if (up.IsZeroVector()) up.Set(0, 0, 1);
            // The first edge's CCWVector fixes the in-plane direction of the face frame.
            IwVector3d dirToThirdPoint = anEdge.CCWVector;

            if (up.LengthSquared() < (1e-12 * 1e-12))
            {
               IwAssert.Fails();
            }

            up.MakeUnitOrthoVectors(dirToThirdPoint, out up, out u, out v);//with zero normal you get unlltimit loop


            return new IwAxis2Placement(aPolyFace.GetPoint(), u, v);
         }

         // Any other element type gets a frame at the origin spanned by UnitX and UnitY.
         return new IwAxis2Placement(IwVector3d.Zero, IwVector3d.UnitX, IwVector3d.UnitY);

      }









      /// <summary>
      /// Looks for the nearest vertex ancestor in a history code and returns its history suffix and
      /// depth. For example, 1 gives parent 1 and level 0, and 10102 gives parent 102 and level 1.
      /// The code 1110204 reaches the loop and gives parent 10204 and level 2.
      /// </summary>
      public static bool CanGetTopVertexParentHistory(long history, out long parentVertexHistory, out int subDLevel)
      {
         subDLevel = 0;
         parentVertexHistory = 0;
         long lastHistoryPart = history % 100;
         if (lastHistoryPart == 1)
         {
            parentVertexHistory = lastHistoryPart;
            subDLevel = 0;
            return true;
         }

         // The next two digits above the last pair are tested for a vertex marker of 1.
         lastHistoryPart = history / 100;
         if (lastHistoryPart % 100 == 1)
         {
            subDLevel = 1;
            parentVertexHistory = history % 10000;
            return true;
         }



         // Beyond the first two pairs, single digits are scanned upward. Each step raises the
         // level and the suffix length (divisor starts at 5), and the suffix is the remainder of
         // history by IwMath.IntPow(10, divisor).
         lastHistoryPart = lastHistoryPart / 100;
         subDLevel = 1;
         int divisor = 4;


         while (lastHistoryPart > 0)
         {
            subDLevel++;
            divisor++;
            long temp = lastHistoryPart % 10;
            if (temp == 1)
            {
               //found one level before the current depth parent
               parentVertexHistory = history % IwMath.IntPow(10, divisor);
               return true;
            }

            lastHistoryPart /= 10;
         }


         // No digit equal to 1 was found above the last pair, so there is no vertex ancestor and
         // both outputs stay at their zero defaults except subDLevel.
         return false;
      }
   }
}
