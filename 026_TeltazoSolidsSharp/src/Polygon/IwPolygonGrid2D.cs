using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

// A pure 2D grid that fits tightly around each object in this grid.

// Each object has 2 points for a line, or 1 point for a point.
// Rays are shot along the 2D grid in order to locate clear paths from 1 point to another with an expectation
// of reliability.
namespace Teltazo.SolidsSharp.Polygon
{
  /// <summary>
  /// The cell value is -1 when the cell is empty, 0 or more when it holds one object index, and
  /// below -1 when it points to a linked list, whose head is found with -value - 2.
  /// </summary>
  public class IwPolygonGrid2D : Grid2D<int>
  {
    internal IwTArray<VoxelContents> m_grid = new IwTArray<VoxelContents>();
    internal IwTArray<IwSimple2DLineOrPoint> m_allMyStuff = new IwTArray<IwSimple2DLineOrPoint>();

    public IwPolygonGrid2D(IwExtent2d crGridBBox, int numberXElements, int numberYElements)
        : base(crGridBBox, numberXElements, numberYElements)
    {
      // Assume that you can set the voxels to be -1 because the int -1 means no object exists.
      for (int i = 0; i < numberXElements; i++)
      {
        for (int j = 0; j < numberYElements; j++)
        {
          // Every cell starts at -1, the empty marker, because 0 is a real object index.
          m_voxels[i, j] = -1;
        }
      }
    }

    //////// Special Operations for Rapid Polygon Insertion and Access

    public void AddEdgeAsStartVertex(IwPolyEdge polyEdge, IwExtent2d startVertexBBox)
    {
      // Ray start is the start vertex.
      IwSimple2DLineOrPoint ray = new IwSimple2DLineOrPoint(polyEdge.StartPoint, polyEdge, polyEdge.StartVertex.Tolerance);
      AddObject(ray, startVertexBBox);
    }

    // The Fast way to add edges
    public void AddEdgesAndVerticesToGrid(IwTArray<IwPolyEdge> edges)
    {
      // Add all of the edges as lines.
      foreach (IwPolyEdge edge in edges)
      {
        //  Four Main Ways to Select Lines
        //  1) Pick any point around polyline, closest point finds line.
        //  2) By picking a order point, you get the connection lines.
        //  3) Shooting a ray from the vertex reveals what lines are connected.
        //  4) Shooting a ray from a line has a chance to fail, like the line intersecting the ray.  Picking
        //     a point is always a way back to the line even though interpreting the pick location as on a line becomes more
        //     appropriate.
        IwSimple2DLineOrPoint line = new IwSimple2DLineOrPoint(edge.StartPoint, edge.EndPoint, edge, edge.Tolerance);
        // Inserts the object into each voxel it passes through if it passes through one.
        IwExtent2d bboxEdge = new IwExtent2d(new IwVector2d(edge.StartPoint));
        bboxEdge.AddPoint2d(new IwVector2d(edge.EndPoint));

        // Make this obvious so that the test case will always work with a ray that exactly matches up with the points.
        // Keep everything someway from the "grid" itself.
        bboxEdge.ExpandAbsolute(edge.Tolerance, edge.Tolerance);

        AddObject(line, bboxEdge);

        // Setup so that the vertices can also be inserted into the system.
        edge.StartVertex.UserIndex1 = 0;
        edge.EndVertex.UserIndex1 = 0;
      }

      // Add all of the unvisited vertices
      foreach (IwPolyEdge polyEdge in edges)
      {
        // Only start vertices are inserted, so an end vertex that never starts any edge in the
        // list never gets a point object.
        IwPolyVertex polyVertex = polyEdge.StartVertex;
        if (polyVertex.UserIndex1 == 0)
        {
          // add the point.
          polyVertex.UserIndex1 = 1;
          IwSimple2DLineOrPoint point = new IwSimple2DLineOrPoint(polyVertex.Point, polyVertex.Point, polyVertex, polyVertex.Tolerance);
          IwExtent2d bboxVertex = new IwExtent2d(new IwVector2d(polyVertex.Point));
          bboxVertex.ExpandAbsolute(polyVertex.Tolerance, polyVertex.Tolerance);
          AddObject(point, bboxVertex);
        }
      }
    }

    public IwSolution RayFire2D(IwVector3d rayStart, IwVector3d rayVector, out bool hitSomething)
    {
      // In a polygonal grid, the solution is the first object that you hit.  This could be a vertex or a line.
      HashSet<int> checkObjectsIGChecked = new HashSet<int>();
      IwTArray<int> objectIndices = new IwTArray<int>(); // Held here so it is always valid.

      IwSolution solution = new IwSolution();
      // This starts as a very large value, so the first hit always becomes the nearest one found.
      double lowestParamValue = 1.7976931348623158e+307;
      IwSimple2DLineOrPoint objectFound = null;

      // Do a 2D DDA in the direction of the vector
      Setup2DDDA(new IwVector2d(rayStart), new IwVector2d(rayVector), out var noInfiniteLoop);

      // Loop Around Until the ray has travelled too far or hit what it wants to hit.
      IwIntVector2d currentVoxelAddress;
      bool squelchInfiniteLoop;
      do
      {
        // Check if I should break.
        if (m_rayParameterDDA > (lowestParamValue * m_voxelTolerance))
        {
          break;
        }

        currentVoxelAddress = m_currentVoxelAddressDDA;

        GetObjectIndicesInVoxel(currentVoxelAddress, objectIndices);

        for (int i = 0; i < objectIndices.Size; ++i)
        {
          int objectIndex = objectIndices[i];
          // An object that spans many cells is tested only once per ray.
          if (!checkObjectsIGChecked.Contains(objectIndex))
          {
            checkObjectsIGChecked.Add(objectIndex);

            IwSimple2DLineOrPoint objectToTest = m_allMyStuff[objectIndex];
            if (objectToTest.DoesIntersectRay(rayStart, rayVector, out var foundSolution))
            {
              // You might actually not hit this solution!! It could be that a better solution is eventually found (from a bigger box).
              if (foundSolution < lowestParamValue - (objectToTest.m_tolerance))
              {
                lowestParamValue = foundSolution;
                objectFound = objectToTest;
              }
              // This case must take care of equality within a tolerance.
              else if (foundSolution <= lowestParamValue + objectToTest.m_tolerance)
              {
                // If the object intersected could be a point or a line, first lose the line if you intersect both.
                if (objectFound.m_singlePoint)
                {
                  if (objectToTest.m_singlePoint)
                  {
                    if (foundSolution < lowestParamValue)
                    {
                      lowestParamValue = foundSolution;
                      objectFound = objectToTest;
                    }
                  }
                }
                else
                {
                  if (objectToTest.m_singlePoint)
                  {
                    // If there is a tie, points take priority.
                    lowestParamValue = foundSolution;
                    objectFound = objectToTest;
                  }
                  else
                  {
                    // this is the case where you're at a vertex coming in along the line, in this case take the vertex.
                    if (foundSolution < lowestParamValue)
                    {
                      lowestParamValue = foundSolution;
                      objectFound = objectToTest;
                    }
                  }
                }
              }
            }
          }
        }

        Step2DDDA(out squelchInfiniteLoop);
      } while (!squelchInfiniteLoop);

      // No solution was found.
      if (objectFound == null)
      {
        hitSomething = false;
        return solution;
      }

      // Set the result that you found.
      solution.m_vStart[0] = lowestParamValue;
      solution.m_apObjects[0] = objectFound;

      hitSomething = true;
      return solution;
    }

    public void AddObject(IwSimple2DLineOrPoint objectToAdd, IwExtent2d domainOfObject)
    {
      // The object's index is its position in the array, and the cells store that index, so
      // objects must never be removed or reordered.
      int newObjectIndex = m_allMyStuff.Size;
      m_allMyStuff.Add(objectToAdd);
      InsertNode(newObjectIndex, domainOfObject);
    }

    public void GetObjectsInBox(IwExtent2d domainToTest, IwTArray<IwSimple2DLineOrPoint> foundObjects)
    {
      HashSet<IwSimple2DLineOrPoint> objectsIGGot = new HashSet<IwSimple2DLineOrPoint>();
      foundObjects.ReSet();

      IwExtent2d bboxTest = domainToTest;
      IwIntVector2d startVoxelAddress = GetVoxelAddress(bboxTest.Min);
      IwIntVector2d endVoxelAddress = GetVoxelAddress(bboxTest.Max);

      // The backing arrays are read directly to avoid per-element accessor calls in the inner
      // loop.
      VoxelContents[] gridContents = m_grid.DataArray;
      IwSimple2DLineOrPoint[] allMyStuff = m_allMyStuff.DataArray;

      // This block is duplicated in the test for speed.
      int foundObjectsDataSize = foundObjects.DataSize;
      IwSimple2DLineOrPoint[] foundObjectsDataArray = foundObjects.DataArray;
      int foundObjectsSize = 0;

      for (int i = startVoxelAddress.x; i <= endVoxelAddress.x; i++)
      {
        for (int j = startVoxelAddress.y; j <= endVoxelAddress.y; j++)
        {
          // The object value will have to be resolved.
          // -1 is a vacant cell, > -1 is a cell with an object, < -1 is a cell with a linked list.
          // Equals -1 is an empty cell
          int x = m_voxels[i, j];
          if (x == -1)
            continue;

          // Is less than -1, grab stuff from link list which is slower
          if (x < -1)
          {
            // For example, a cell value of -5 means the list head is at grid entry 3.
            int linkListHead = -x - 2;
            while (linkListHead != -1)
            {
              VoxelContents content = gridContents[linkListHead];
              int whichIndex = content.m_objectIndex;
              IwSimple2DLineOrPoint objectInCell = allMyStuff[whichIndex];
              if (!objectsIGGot.Contains(objectInCell))
              {
                objectsIGGot.Add(objectInCell);

                // When the output array is full, the method falls back to Add, which may grow it.
                // It then reloads both the capacity and the array, because growing can replace the
                // array.
                if (foundObjectsSize >= foundObjectsDataSize)
                {
                  foundObjects.SetSize(foundObjectsSize);
                  foundObjects.Add(objectInCell);
                  foundObjectsSize++;
                  foundObjectsDataSize = foundObjects.DataSize;
                  foundObjectsDataArray = foundObjects.DataArray;
                }
                else
                {
                  foundObjectsDataArray[foundObjectsSize++] = objectInCell;
                }
              }

              linkListHead = content.m_nextContent;
            }
          }
          else
          {
            // Must be equal (and > -1) at this point.
            // convert to int and grab it
            int whichIndex = x;
            IwSimple2DLineOrPoint objectInCell = allMyStuff[whichIndex];
            if (!objectsIGGot.Contains(objectInCell))
            {
              objectsIGGot.Add(objectInCell);

              if (foundObjectsSize >= foundObjectsDataSize)
              {
                foundObjects.SetSize(foundObjectsSize);
                foundObjects.Add(objectInCell);
                foundObjectsSize++;
                foundObjectsDataSize = foundObjects.DataSize;
                foundObjectsDataArray = foundObjects.DataArray;
              }
              else
              {
                foundObjectsDataArray[foundObjectsSize++] = objectInCell;
              }
            }
          }
        }
      }

      foundObjects.SetSize(foundObjectsSize);
    }

    public void GetObjectIndicesInVoxel(IwIntVector2d voxelAddress, IwTArray<int> indicesInVoxel)
    {
      indicesInVoxel.ReSet();

      VoxelContents[] gridContents = m_grid.DataArray;
      int whichVoxel = m_voxels[voxelAddress.x, voxelAddress.y];
      if (whichVoxel == -1)
        return;

      // Is less than -1, grab stuff from link list which is slower
      if (whichVoxel < -1)
      {
        int linkListHead = -whichVoxel - 2;
        while (linkListHead != -1)
        {
          VoxelContents content = gridContents[linkListHead];
          int whichIndex = content.m_objectIndex;
          indicesInVoxel.Add(whichIndex);

          linkListHead = content.m_nextContent;
        }
      }
      else
      {
        // Must be equal (and > -1) at this point.
        // convert to int and grab it
        int whichIndex = whichVoxel;
        indicesInVoxel.Add(whichIndex);
      }
    }


    public void InsertNode(int nodeIndex, IwExtent2d domainOfNode)
    {
      IwIntVector2d startVoxelAddress = GetVoxelAddress(domainOfNode.Min);
      IwIntVector2d endVoxelAddress = GetVoxelAddress(domainOfNode.Max);

      for (int i = startVoxelAddress.x; i <= endVoxelAddress.x; i++)
      {
        for (int j = startVoxelAddress.y; j <= endVoxelAddress.y; j++)
        {
          // The object value will have to be resolved.
          // -1 is a vacant cell, > -1 is a cell with an object, < -1 is a cell with a linked list.
          int x = m_voxels[i, j];
          if (x == -1)
          {
            // EMpty spot
            m_voxels[i, j] = nodeIndex;
          }
          else if (x < -1)
          {
            // This is a linkedlist that needs an update
            // Convert from negative to positive to get to the index
            int linkListHead = -x - 2;

            VoxelContents content;
            content.m_nextContent = linkListHead;
            content.m_objectIndex = nodeIndex;

            // The new node is added at the front of the list: its next link is the old head, and
            // the cell is re-encoded to point at it. For example, if the grid has 3 entries, the
            // new entry goes at index 3 and the cell is set to -5.
            m_voxels[i, j] = -m_grid.Size - 2;
            m_grid.Add(content);
          }
          else
          {
            // x is positive, create a link list
            // Convert to int
            VoxelContents content1;
            content1.m_nextContent = -1;
            content1.m_objectIndex = x;
            VoxelContents content2;
            // The new entry links to content1, which is added at the current size. content2 is
            // then added just after it and becomes the head the cell points to.
            content2.m_nextContent = m_grid.Size;
            content2.m_objectIndex = nodeIndex;

            m_grid.Add(content1);
            // The cell is set using the size after content1 was added, which is exactly the index
            // content2 is about to take.
            m_voxels[i, j] = -m_grid.Size - 2;

            m_grid.Add(content2);
          }
        }
      }
    }
  }
}
