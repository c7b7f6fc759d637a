/*
 * Builds and repairs IwPolyBrep polygon models. The STL reader makes two passes over the file. The
 * first pass works out whether the file is ASCII or binary and gathers a bounding box, which sizes
 * the merge tolerance and the spatial tree. The second pass builds one triangle face per facet,
 * reusing vertices held in the tree so that neighbouring facets share topology, and can finish
 * with RemoveDegenerateFaces and Sew. Other readers load point clouds, database streams and files
 * through IwPolyBrepData and MakeTopologyFromData. The removal methods delete lamina-only,
 * degenerate and sliver faces, and vertices that IsTopologicalVertex reports, re-sewing after
 * deletions, while the projection method moves every vertex onto a target mesh in parallel.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace Teltazo.SolidsSharp.Polygon
{
	public partial class IwPolyBrep : IwListOwner, ISerializable
	{
		#region Static private Methods to read polygons from files
		/// <summary>
		/// Read from STL file.
		/// More info on STL file format can be found at
		///		http://en.wikipedia.org/wiki/STL_(file_format)
		///		http://www.fabbers.com/tech/STL_Format
		///		www.telesis-group.com/papers/fileform.htm 
		/// </summary>
		static public void ReadFromSTLFile(
			string cInputFileName, 
			out IwPolyBrep rpNewPolyBrep, 
			bool bReverseOrientation,
			int lOptConnectivityType, 
			IwProgressTracker tracker)
		{
			// The thread culture is forced to en-US for the whole read, so any culture-sensitive
			// parsing on this thread uses en-US rules; the finally block restores the saved
			// culture even when reading fails.
			CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentCulture;
			System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
			try
			{
				// Assigned first so the out parameter is set on every path; the outer catch leaves
				// it null when any step throws.
				rpNewPolyBrep = null;
				try
				{
			
					IwExtent3d Box = new IwExtent3d();
					// This is a relative tolerance that is multiplied by the model size after the
					// first pass. lTolSquared is taken here, before that scaling, so vertex
					// matching below compares squared distances against 1e-16.
					double lTolerance = 0.00000001;
					double lTolSquared = lTolerance * lTolerance;
					int lNumFacesFound = 0;
					int lNumLinesRead = 0;
					IwVector3d vN= new IwVector3d();
					IwVector3d P0= new IwVector3d();
					IwVector3d P1= new IwVector3d();
					IwVector3d P2= new IwVector3d();

					// Holds one binary facet record: three normal floats followed by three
					// vertices of three floats each.
					float[] Scratch = new float[12];
					string pLine = null;
					BinaryReader sInput = new BinaryReader(File.OpenRead(cInputFileName));
					// Layout detection: a file whose first five characters are 'solid' is tried as
					// ASCII, and anything else as binary. Binary files can also begin with
					// 'solid', so the ASCII pass below can still switch to binary.
					char[] testText = sInput.ReadChars(5);
					sInput.Close();
					IwFileType eType = IwFileType.ASCIIFileType;
					if((testText[0] == 's') &&
						(testText[1] == 'o') &&
						(testText[2] == 'l') &&
						(testText[3] == 'i') &&
						(testText[4] == 'd'))
					{
						eType = IwFileType.ASCIIFileType;
					}
					else
					{
						eType = IwFileType.BinaryFileType;
					}
					StreamReader ReadAsciiFileStream;
					BinaryReader ReadBinaryFileStream;
					if(eType == IwFileType.ASCIIFileType)
					{
						ReadAsciiFileStream = new StreamReader(File.OpenRead(cInputFileName));
						try
						{
							pLine = ReadAsciiFileStream.ReadLine(); 
							// A first line longer than 80 characters is taken as a binary file
							// whose 80-byte header happens to start with 'solid'.
							if(pLine.Length > 80)
							{
								eType = IwFileType.BinaryFileType;
								ReadAsciiFileStream.Close();
							}
							else
							{
								//Skip the "solid blah" first line
								lNumLinesRead++;
								// In the first ASCII pass each facet is seven lines: facet normal,
								// outer loop, three vertex lines, endloop and endfacet. Only the
								// vertices are kept, to grow Box, and lNumFacesFound counts facets
								// with a non-zero normal for progress reporting.
								while(true)
								{
									pLine = ReadAsciiFileStream.ReadLine(); 
									// Blank lines are skipped. At end of file ReadLine returns
									// null, so pLine.Length throws and the catch below
									// reclassifies the file as binary.
									while(pLine.Length == 0)
									{
										pLine = ReadAsciiFileStream.ReadLine(); 
									}
									lNumLinesRead++;
									//Check if "end solid" was found in the line
									if(pLine.Contains("endsolid") || pLine.Contains("end solid"))
									{
										//Yes! We're done  
										ReadAsciiFileStream.Close();
										break;
									}

									bool bStale = false;

									//Read facet normal 
									vN.FromString(pLine);
									if(vN.Length() < 1e-12)
									{
										IwAssert.Fails();
									}
									else
									{
										vN.Unitize();
										lNumFacesFound ++;
									}
									//Read Outer loop 
									pLine = ReadAsciiFileStream.ReadLine();
									lNumLinesRead++;

									//Read first vertex
									pLine = ReadAsciiFileStream.ReadLine();
									lNumLinesRead++;
									IwAssert.NotNull(pLine);
									IwAssert.IsTrue(P0.FromString(pLine));
									//Read second vertex
									pLine = ReadAsciiFileStream.ReadLine();
									lNumLinesRead++;
									IwAssert.NotNull(pLine);
									IwAssert.IsTrue(P1.FromString(pLine));
									//Read third vertex
									pLine = ReadAsciiFileStream.ReadLine();
									lNumLinesRead++;
									IwAssert.NotNull(pLine);
									IwAssert.IsTrue(P2.FromString(pLine));
									//Read end loop 
									pLine = ReadAsciiFileStream.ReadLine();
									lNumLinesRead++;
									IwAssert.NotNull(pLine);
									//Read end facet  
									pLine = ReadAsciiFileStream.ReadLine();
									lNumLinesRead++;
									while(pLine.Length == 0)
									{
										pLine = ReadAsciiFileStream.ReadLine(); 
									}
									IwAssert.NotNull(pLine);
									if(bStale == false)
									{
										Box.AddPoint3d(P0);
										Box.AddPoint3d(P1);
										Box.AddPoint3d(P2);
									}
								}
				
							}
						}
						catch
						{
							// Any exception in the ASCII pass, including running out of lines
							// before 'endsolid', falls back to reading the same file as binary.
							ReadAsciiFileStream.Close();
							eType = IwFileType.BinaryFileType;
						}
					}
		
					if (IwFileType.BinaryFileType == eType)
					{
						ReadBinaryFileStream = new BinaryReader(File.OpenRead(cInputFileName));
						try
						{
							// Binary layout: 40 UInt16 reads skip the 80-byte header, followed by
							// a UInt32 facet count. Each facet is then twelve floats plus a
							// two-byte attribute word, 50 bytes in all.
							for(int i = 0; i < 40; i++) 
							{
								ushort cAttr;
								cAttr = ReadBinaryFileStream.ReadUInt16();
							}
							// For binary files lNumFacesFound becomes the header's facet count,
							// replacing any count from the ASCII attempt.
							lNumFacesFound = (int)ReadBinaryFileStream.ReadUInt32();
				
							for(int f = 0; f < lNumFacesFound; f++)
							{
								for(int i = 0; i < 12; i++) 
								{
									Scratch[i] = ReadBinaryFileStream.ReadSingle();
								}
								ushort sAttr;
								sAttr = ReadBinaryFileStream.ReadUInt16();
								IwVector3d Pt = new IwVector3d();
								// Scratch[3..11] are the three vertices. Index kk*3+3 gives 3, 6
								// and 9 for kk = 0, 1 and 2, which skips the normal in
								// Scratch[0..2].
								for (int kk = 0; kk < 3; kk++)
								{
									Pt.x = Scratch[kk*3+3];
									Pt.y = Scratch[kk*3+4];
									Pt.z = Scratch[kk*3+5];
									Box.AddPoint3d(Pt);
								}
					
							}
							ReadBinaryFileStream.Close();
						}
						catch
						{
							// A short or truncated binary file ends the bounding-box pass quietly,
							// and Box then holds only the vertices read so far.
							ReadBinaryFileStream.Close();
						}

					}

					// Second pass: the stream is reopened and placed just past the first line for
					// ASCII, or past the header and facet count for binary, so facets are read in
					// the same order as in the first pass.
					ReadAsciiFileStream = null;
					ReadBinaryFileStream = null;
					if(eType == IwFileType.ASCIIFileType)
					{
						ReadAsciiFileStream = new StreamReader(File.OpenRead(cInputFileName));
						pLine = ReadAsciiFileStream.ReadLine(); 
					}
					else
					{
						ReadBinaryFileStream = new BinaryReader(File.OpenRead(cInputFileName));
						for(int i = 0; i < 40; i++) 
						{
							ushort cAttr;
							cAttr = ReadBinaryFileStream.ReadUInt16();
						}
						lNumFacesFound = (int)ReadBinaryFileStream.ReadUInt32();
					}
					// The spatial tree is sized from Box, which was gathered in the first pass.
					IwTree<IwPolyVertex> Tree = new IwTree<IwPolyVertex>(Box);
			
					IwVector3d vDiag = Box.DiagonalVector ;
					double lDX = vDiag.Length();
					double lMax = Math.Max(Box.Min.MaxDimension, Box.Max.MaxDimension);
					// Scales the relative tolerance by the model size. Example: a box diagonal of
					// 200 with MaxDimension values of at most 120 gives 1e-8 * 200 = 2e-6.
					lTolerance *= Math.Max(lDX, lMax);
			
					IwPolyBrep pNewPolyBrep = new IwPolyBrep(lTolerance);
					IwTArray<IwPolyFace> dummyFaces = new IwTArray<IwPolyFace>();
					IwTArray<IwPolyEdge> dummyEdges = new IwTArray<IwPolyEdge>();
			
					IwTArray<IwPolyVertex> FndVertices = new IwTArray<IwPolyVertex>();
					IwPolyShell pShell = null;
					int lNumFaces = 0;
					int lNumLinesRead2 = 0;
					bool bOrientationIsConsistent = false;
			
					bool bDone = false;
					IwExtent3d Extent = new IwExtent3d();
					// Main pass, with one iteration per facet. Degenerate facets are dropped with
					// continue only after their data has been consumed, so the stream stays
					// aligned on the next facet.
					while(true)
					{
						if (eType == IwFileType.ASCIIFileType)
						{
							// A line containing 'endsolid' or 'end solid' anywhere ends the read;
							// blank lines before it are skipped.
							pLine = ReadAsciiFileStream.ReadLine(); 
							while(pLine.Length == 0)
							{
								pLine = ReadAsciiFileStream.ReadLine(); 
							}
							lNumLinesRead++;
							//Check if "end solid" was found in the line
							if(pLine.Contains("endsolid") || pLine.Contains("end solid"))
							{
								//Yes! We're done  
								ReadAsciiFileStream.Close();
								bDone = true;
							}
						}
						else
						{
							// Binary input stops after exactly the header's facet count.
							// lNumLinesRead2 is incremented for skipped facets too, so dropped
							// facets still count toward it.
							if (lNumLinesRead2 == lNumFacesFound)
							{
								ReadBinaryFileStream.Close();
								bDone = true;
							}
						}
						if(bDone)
						{


							Tree.Dispose();
							// Connectivity type 1 runs cleanup once all faces exist: degenerate
							// faces are removed, then the brep is sewn at the scaled tolerance.
							if (lOptConnectivityType == 1)
							{
								pNewPolyBrep.RemoveDegenerateFaces(0);
								int nCoincVert, nCollapsedEdge;

								pNewPolyBrep.Sew(lTolerance, true, false, true, out nCoincVert,out nCollapsedEdge, false,false, 0.0,true);
							
							}
							break;
						}

						bool bStale = false;

						if (eType == IwFileType.ASCIIFileType)
						{
							while(pLine.Length == 0)
							{
								pLine = ReadAsciiFileStream.ReadLine(); 
							}

							//Read facet normal 
							vN.FromString(pLine);
							// A zero-length normal marks the facet stale. In this pass it is
							// rebuilt from the vertices below, instead of going through
							// IwAssert.Fails as in the first pass.
							if(vN.Length() < 1e-12)
							{
								bStale = true;
							}
							else
							{
								vN.Unitize();
							}
							//Read Outer loop 
							pLine = ReadAsciiFileStream.ReadLine();
							lNumLinesRead++;

							//Read first vertex
							pLine = ReadAsciiFileStream.ReadLine();
							lNumLinesRead++;
							IwAssert.NotNull(pLine);
							IwAssert.IsTrue(P0.FromString(pLine));
							//Read second vertex
							pLine = ReadAsciiFileStream.ReadLine();
							lNumLinesRead++;
							IwAssert.NotNull(pLine);
							IwAssert.IsTrue(P1.FromString(pLine));
							//Read third vertex
							pLine = ReadAsciiFileStream.ReadLine();
							lNumLinesRead++;
							IwAssert.NotNull(pLine);
							IwAssert.IsTrue(P2.FromString(pLine));
							//Read end loop 
							pLine = ReadAsciiFileStream.ReadLine();
							lNumLinesRead++;
							IwAssert.NotNull(pLine);
							//Read end facet  
							pLine = ReadAsciiFileStream.ReadLine();
							lNumLinesRead++;
							while(pLine.Length == 0)
							{
								pLine = ReadAsciiFileStream.ReadLine(); 
							}
							IwAssert.NotNull(pLine);
						}
						else
						{
							for(int i = 0; i < 12; i++) 
							{
								Scratch[i] = ReadBinaryFileStream.ReadSingle();
							}
							ushort sAttr ;
							sAttr = ReadBinaryFileStream.ReadUInt16();
							vN.x = Scratch[0];
							vN.y = Scratch[1];
							vN.z = Scratch[2];
							if(vN.Length() < 1e-12)
							{
								bStale = true;
							}
							P0.x = Scratch[3];
							P0.y = Scratch[4];
							P0.z = Scratch[5];
							P1.x = Scratch[6];
							P1.y = Scratch[7];
							P1.z = Scratch[8];
							P2.x = Scratch[9];
							P2.y = Scratch[10];
							P2.z = Scratch[11];
				
						}
						lNumLinesRead2++;

						// Rebuilds a missing normal as the cross product of the two unitized edges
						// from P0. A facet is skipped when either edge or the cross product has
						// squared length below 1e-24 (length 1e-12), because it has no usable
						// plane.
						if(bStale)
						{
							IwVector3d V0 = P1 - P0;
							IwVector3d V1 = P2 - P0;
							if(V0.LengthSquared() < 1e-24)
							{
								continue;//Should never be here
							}
							if(V1.LengthSquared() < 1e-24)
							{
								continue;//Should never be here
							}

							V0.Unitize();
							V1.Unitize();
							IwVector3d Cross = V0 * V1;
							if(Cross.LengthSquared() < 1e-24)
							{
								continue;//Should never be here
							}
							Cross.Unitize();
							vN = Cross;
						}
				
						// Swapping the first and third corners reverses the winding, so every face
						// is built with the opposite orientation.
						if (bReverseOrientation)
						{
							IwVector3d temp = P0;
							P0 = P2;
							P2 = temp;
						}

						// Checked only while exactly one face has been built. If this facet's
						// winding disagrees with its normal, bOrientationIsConsistent is set,
						// stays set, and negates every later normal.
						if(lNumFaces == 1)
						{
							IwVector3d E0 = P1 - P0;
							IwVector3d E1 = P2 - P0;
							IwVector3d Cross = E0 * E1;

							if(Cross.Dot(vN) < 0.0)
							{
								bOrientationIsConsistent = true;
							}
						}
						if(bOrientationIsConsistent)
						{
							vN = -vN;
						}

						Extent.Init();
						Extent.AddPoint3d(P0);



						Extent.AddPoint3d(P2);
						Extent.AddPoint3d(P1);

						// Candidates are looked up by the triangle's bounding box, so only
						// vertices created by earlier facets near this triangle are compared.
						Tree.GetObjectsInBox(Extent, FndVertices);
						IwPolyVertex pV0 = null;
						IwPolyVertex pV1 = null;
						IwPolyVertex pV2 = null;
						// Connectivity type 3 skips matching, so each facet gets its own three
						// vertices. For the other types each corner merges with the first found
						// vertex within tolerance, and later matches are ignored.
						if(lOptConnectivityType != 3)
						{
							for(int i = 0; i < FndVertices.Size; i++)
							{
								IwPolyVertex pVtx = FndVertices[i];
						
								IwVector3d Pt = pVtx.Point;
								if(pV0 == null)
								{
									if (Pt.DistanceBetweenSquared(P0) < lTolSquared)
									{
										pV0 = pVtx;
									}
								}
								if(pV1 == null)
								{
									if (Pt.DistanceBetweenSquared(P1) < lTolSquared)
									{
										pV1 = pVtx;
									}
								}
								if(pV2 == null)
								{
									if (Pt.DistanceBetweenSquared(P2) < lTolSquared)
									{
										pV2 = pVtx;
									}
								}
							}
						}
						// Two corners snapping to the same existing vertex would give a zero-area
						// face, so the facet is dropped. The raw-point checks below catch the same
						// case for corners that matched nothing.
						if(pV0 != null)
						{
							if(pV0 == pV1)
							{
								continue;	//Triangle cannot be built since it has no area
							}
						}
						if(pV0 != null)
						{
							if(pV0 == pV2)
							{
								continue;	//Triangle cannot be built since it has no area
							}
						}
						if(pV1 != null)
						{
							if(pV1 == pV2)
							{
								continue;	//Triangle cannot be built since it has no area
							}
						}

						if(P0.DistanceBetweenSquared(P1) < lTolSquared)
						{
							continue;	//Triangle cannot be built since it has no area
						}
						if(P1.DistanceBetweenSquared(P2) < lTolSquared)
						{
							continue;	//Triangle cannot be built since it has no area
						}
						if(P2.DistanceBetweenSquared(P0) < lTolSquared)
						{
							continue;	//Triangle cannot be built since it has no area
						}
						IwPolyFace pFace;
						// The first face is created with a null shell, and that face's shell is
						// then captured so every later face joins the same shell.
						pFace = new IwPolyFace(lTolerance, pNewPolyBrep, null, pShell);
						lNumFaces++;
						// Progress is faces built over facets expected, e.g. 250 of 1000 gives
						// 0.25. Skipped facets can keep this value below 1.
						tracker.UpdateCurrentTaskPercentage(lNumFaces / (double)lNumFacesFound, null);
						if(pShell == null)
						{
							pShell = pFace.PolyShell;
						}
			
						IwPolyLoop pNewPolyLoop;
						pFace.StartEdgeLoop(out pNewPolyLoop) ;
						IwVector3d vFaceNormal = new IwVector3d();
						//Add edge between vertex 0 and vertex1
						IwPolyVertex pLastVtx = null;
						IwPolyEdge pNewPolyEdge0, pNewPolyEdge1, pNewPolyEdge2;
						pNewPolyLoop.AddEdge(
							lTolerance, 
							P0, 
							P1, 
							pV0, 
							pV1, 
							pNewPolyBrep, 
							out pNewPolyEdge0, 
							ref vFaceNormal, 
							pLastVtx, 
							out pLastVtx);
						pNewPolyLoop.AddEdge(
							lTolerance, 
							P1, 
							P2, 
							pV1, 
							pV2, 
							pNewPolyBrep, 
							out pNewPolyEdge1, 
							ref vFaceNormal, 
							pLastVtx, 
							out pLastVtx);
						pNewPolyLoop.AddEdge(
							lTolerance, 
							P2, 
							P0, 
							pV2, 
							pV0, 
							pNewPolyBrep, 
							out pNewPolyEdge2, 
							ref vFaceNormal, 
							pLastVtx, 
							out pLastVtx);
						pNewPolyLoop.FinishEdgeLoop(pNewPolyBrep, vFaceNormal);
				
						// A new corner vertex is the StartVertex of the edge that begins at that
						// corner (edge0 at P0, edge1 at P1, edge2 at P2). It is added to the tree
						// as a point extent so later facets can merge with it.
						if(pV0 == null)
						{
							pV0 = pNewPolyEdge0.StartVertex;
							IwExtent3d itemExtent = new IwExtent3d(pV0.Point, pV0.Point);
							Tree.AddToSpatialTree(itemExtent, pV0);
						}
						if(pV1 == null)
						{
							pV1 = pNewPolyEdge1.StartVertex;
							IwExtent3d itemExtent = new IwExtent3d(pV1.Point, pV1.Point);
							Tree.AddToSpatialTree(itemExtent, pV1);
						}
						if(pV2 == null)
						{
							pV2 = pNewPolyEdge2.StartVertex;
							IwExtent3d itemExtent = new IwExtent3d(pV2.Point, pV2.Point);
							Tree.AddToSpatialTree(itemExtent, pV2);
						}
					}	//End while

					rpNewPolyBrep = pNewPolyBrep;
				
				}
				catch
				{
					// Any exception in either pass discards the partial brep, and callers receive
					// null.
					rpNewPolyBrep = null;
				}
			}
			finally
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = ci;
			}
		}

		/// <summary>
		/// Read from pts/xyz file. The text file is to be constructed with the following convention:
		/// Points are seperated by a new line. 
		/// X,Y,Z co-ordinates are seperated by spaces.
		/// num format is the typical 3 num format for vertex coords. ex - 1 2 3
		/// </summary>
		public static IwPolyBrep ReadPointCloud(string cInputFileName)
		{
			StreamReader reader = null;
			try
			{
				// Point clouds always use a fixed 1e-6 tolerance.
				IwPolyBrep output = new IwPolyBrep(1E-6); 
				IwVector3d newVert = new IwVector3d();
				reader = System.IO.File.OpenText(cInputFileName);
				string line;
				// Each line must hold at least three space-separated numbers, and the first
				// shorter line ends reading with the points read so far. Repeated spaces produce
				// empty tokens that double.Parse rejects, and any parse or I/O failure returns
				// null.
				while ((line = reader.ReadLine()) != null)
				{
					//split on space then store in array of values
					string[] vals = line.Split(' ');
					//check for enough num values
					if (vals.Length < 3)
						break;
					//assign and create polyvertex
					newVert.x = double.Parse(vals[0]);
					// double.Parse uses the thread's current culture, which this method does not
					// change. Tokens after the third are ignored.
					newVert.y = double.Parse(vals[1]);
					newVert.z = double.Parse(vals[2]);
					IwPolyVertex pVtx;
					output.MakeStandalonePolyVertex(newVert, output.Tolerance, out pVtx);
				}
				return output;
			}
			catch
			{
				return null;
			}
			finally
			{
				if (reader != null)
					reader.Close();
			}
		}

		/// <summary>
		/// Create a PolyBrep from an already open IwDatabaseIO object.
		/// Basically call this after registering with the Database using RegisterTopology.
		/// </summary>
		public static IwPolyBrep ReadFromDB(IwDatabaseIO db)
		{
			IwPolyBrepData pData;
			IwTArray<IwAttribute> pAttrs = new IwTArray<IwAttribute>();
			// The order here is: read data and attributes at the current format version, build
			// topology from the data, read the attributes from the database, then generate ID
			// mappers from the unique IDs already stored. The brep starts at tolerance 1e-6.
			IwPolyBrepData.ReadFromDB(
				IwPolyBrepData.CurrentVersion, 
				pAttrs, 
				out pData, 
				db);

			IwPolyBrep pBrep = new IwPolyBrep(1e-6);
			pBrep.MakeTopologyFromData(pData, pAttrs);
			IwBrepData.ReadAllAttributesFromDB(pAttrs, db);
			pBrep.IDMappersGenerateUsingExistingUniqueIDs();
			return pBrep;
		}

		public IwStatus ReadPolyBrepFromMemoryStream(MemoryStream stream)
		{
			// Clears this brep but keeps its tolerance, then rebuilds it from the stream. The
			// stream is rewound to 0 afterwards; since Success is the only status returned,
			// failures surface as exceptions.
			double olTolerance = this.Tolerance;
			this.DisposeOfContents();
			this.Initialize(olTolerance);
			IwDatabaseIO pDB = new IwDatabaseIO(
				IwIOType.ReadFromDatabase, 
				stream);
			IwPolyBrepData pData;
			IwTArray<IwAttribute> pAttrs = new IwTArray<IwAttribute>();
			IwPolyBrepData.ReadFromDB(
				IwPolyBrepData.CurrentVersion, 
				pAttrs, 
				out pData, 
				pDB);

			MakeTopologyFromData(pData, pAttrs);
			IwBrepData.ReadAllAttributesFromDB(pAttrs, pDB);
			IDMappersGenerateUsingExistingUniqueIDs();
			stream.Position = 0;
			return IwStatus.Success;
		}

		/// <summary>
		/// Create a PolyBrep from an file.
		/// </summary>
		public static IwPolyBrep ReadFromFile(string cInputFileName, IwFileType eType)
		{
			// This static form always passes readLegacyFiles = false, while the instance method
			// defaults to true.
			IwPolyBrep pNewBrep = new IwPolyBrep(1e-6);
			pNewBrep.ReadFromFile(cInputFileName, eType,false);
			return pNewBrep;
		}


		/// <summary>
		/// Create a PolyBrep from an already open IwDatabaseIO object.
		/// Basically call this after registering with the Database using RegisterTopology.
		/// </summary>
		public void ReadFromDB(int databaseVersion, IwDatabaseIO db)
		{
			// Unlike the static ReadFromDB, this reads at the caller's database version and stops
			// after building topology: attributes are not read from the database and ID mappers
			// are not regenerated.
			IwTArray<IwAttribute> pAttrs = new IwTArray<IwAttribute>();
			IwPolyBrepData pData;
			IwPolyBrepData.ReadFromDB(
				databaseVersion, 
				pAttrs, 
				out pData, 
				db);
			MakeTopologyFromData(pData, pAttrs);
		}

		public void ReadFromFile(string cInputFileName, IwFileType eType, bool readLegacyFiles = true )
		{
			// Writes the file name to the console on every call. An empty attribute array is
			// passed, so this read attaches no attributes to the topology.
			Console.WriteLine("ReadFromFile() is reading file: {0}\n", cInputFileName);
			IwPolyBrepData pData;
			IwPolyBrepData.ReadFromFile(cInputFileName, out pData, eType, readLegacyFiles);

			IwTArray<IwAttribute> ppattrs = new IwTArray<IwAttribute>();
			MakeTopologyFromData(pData, ppattrs);
		}
		#endregion

		#region Removal methods

		/// <summary>
		/// Find standalone faces and remove them from this IwPolyBrep.
		/// </summary>
		/// <param name="numDeleted">Number of standalone faces removed.</param>
		public void RemoveStandaloneFaces(out int numDeleted)
		{
			// A face counts as standalone when every one of its edges is lamina; a face with no
			// edges also qualifies.
			IwTArray<IwPolyShell> aShells = new IwTArray<IwPolyShell>();
			IwTArray<IwPolyFace> FaceArray  = IwPolyFace.Bin.RecycleArray();
			IwTArray<IwPolyEdge> EdgeArray  = IwPolyEdge.Bin.RecycleArray();
			IwTArray<IwPolyEdge> dummyEdgeArray1 = IwPolyEdge.Bin.RecycleArray();
			IwTArray<IwPolyEdge> dummyEdgeArray2 = IwPolyEdge.Bin.RecycleArray();
			IwTArray<IwPolyFace> ShellFaceArray = IwPolyFace.Bin.RecycleArray();
			GetPolyShells(aShells);

			// lSkipShell tracks the shell with the most faces. On a tie the earliest shell wins,
			// because the comparison is strict.
			int lMaxNumFaces = 0;
			int lSkipShell = 0;

			for(int i = 0; i < aShells.Size; i++)
			{
				IwPolyShell pShell;
				pShell = aShells[i];
				pShell.GetPolyFaces(ShellFaceArray);
				int lNumFaces = ShellFaceArray.Size;
				if(lMaxNumFaces < lNumFaces)
				{
					lMaxNumFaces = lNumFaces;
					lSkipShell = i;
				}
				for(int j = 0; j < lNumFaces; j++)
				{
					IwPolyFace pFace;
					pFace = ShellFaceArray[j];
					if(pFace != null)	//Can be null for broken polybreps, be careful
					{
						pFace.GetPolyEdges(EdgeArray);

						bool bExclusice = true;
						for(int k  = 0; k < EdgeArray.Size; k++)
						{
							IwPolyEdge pEdge = EdgeArray[k];
							if(!pEdge.IsLamina())	
							{
								bExclusice = false;
							}
						}

						if(bExclusice) 
						{
							// AddUnique lists a face only once even if it is reached twice, so
							// numDeleted counts distinct faces.
							FaceArray.AddUnique(pFace); 
						}
					}
				}
			}
			numDeleted = 0;
			for(int i = 0; i < FaceArray.Size; i++)
			{
				numDeleted++;
				DeletePolyFace(FaceArray[i], false, true, true) ;
			}

			// Shells left empty by the deletions are disposed, and so is their region once its
			// ListHead is null.
			for(int i = 0; i < aShells.Size; i++) 
			{
				IwPolyShell pShell;
				pShell = aShells[i];
				pShell.GetPolyFaces(ShellFaceArray);
				if(ShellFaceArray.Size == 0)
				{
					IwPolyRegion pRegion;
					pRegion = pShell.PolyRegion;
					pShell.Dispose();
					if(pRegion.ListHead == null) 
					{
						pRegion.Dispose();
					}
				}
			}
			// The swap only reorders the local aShells array, after all deletions are done.
			if(lSkipShell != 0)
			{
				IwPolyShell pTemp = aShells[0];
				aShells[0] = aShells[lSkipShell];
				aShells[lSkipShell] = pTemp;
			}
		}


		//Return any found degenerate faces without deleting them
		public IwTArray<IwPolyFace> FindDegenerateFaces()
		{
			// Collects the faces that IsDegenerate(true) reports and leaves the brep unchanged; an
			// empty brep yields an empty array.
			IwTArray<IwPolyFace> nonstandalone_faces = new IwTArray<IwPolyFace>();
			foreach (IwPolyFace f in this.GetPolyFaces())
			{
				if (f.IsDegenerate(true))
				{
					nonstandalone_faces.Add(f);
				}
			}
			return nonstandalone_faces;
		}

		//Project constrained points/vertices to an IwMesh, i.e. a "target" mesh
		public void ProjectConstrainedVerticesToMesh(IwMesh mesh)
		{
			double averageEdgeLength = GetAverageEdgeLength();
			IwTArray<IwPolyVertex> vertices = GetPolyVertices();
			if (vertices.Size == 0)
				return;
			//Compute new positions
			IwTArray<IwVector3d> newpos = new IwTArray<IwVector3d>();
			newpos.SetSize(vertices.Size);
			int eleCount = vertices.Size;
			
			bool hit;
			IwVector3d dummy;
			double dummyd;
			mesh.PerpendicularProjectVertex(vertices.FirstElement,
					0.01, //Extend projection vector - helps avoid missing vertex on the way in
					1, //Any direction
					out hit, out dummy, out dummyd);

			// Vertices are split into contiguous ranges of about n / cores indices each, with a
			// minimum of 1. For example, 10 vertices on 4 cores gives ranges of 2, so 5 ranges.
			// Each index belongs to one range, so writes to newpos never overlap.
			int tyat = eleCount;
			int corenum = Environment.ProcessorCount;
			Parallel.ForEach(
				Partitioner.Create(0, tyat,
				Math.Max(1, tyat/corenum)),
				(range, loopState) =>
				{
					for (int i = range.Item1; i < range.Item2; ++i)
					{
						try
						{
							// Disposed vertices are skipped, including one that is disposed while
							// it is being projected.
							if (vertices[i].IsDisposed)
								continue;
							bool hitf;
							IwVector3d intersect;
							double currentVertexLength;
							mesh.PerpendicularProjectVertex(vertices[i],
								0.01, //Extend projection vector - helps avoid missing vertex on the way in
								1, //Any direction
								out hitf, out intersect, out currentVertexLength);
							// A vertex the projection misses (no normal, or no hit) keeps its point.
							newpos[i] = currentVertexLength != -1 ? intersect : vertices[i].Point;
						}
						catch (ObjectDisposedException)
						{
							continue;
						}
					}

				});
			// Points are written back only after every projection finishes, so each projection
			// sees the original positions of all other vertices.
			for (int i = 0; i < tyat; ++i)
			{
				vertices[i].Point = newpos[i];
			}
		}


		/// <summary>
		/// Remove degenerate triangles (triangles with two vertices sharing the same exact location).
		/// WARNING: Will silently delete faces that are too small to be split!!
		/// </summary>
		public void RemoveDegenerateFaces(double skipSewAngle)
		{
			IwTArray<IwPolyShell> shells = new IwTArray<IwPolyShell>();
			
			HashSet<IwPolyFace> facesToRemove = new HashSet<IwPolyFace>();

			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> problemEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyFace> faceBuffer = new IwTArray<IwPolyFace>();
			try
			{
				HashSet<IwPolyEdge> foundProblemEdges = new HashSet<IwPolyEdge>();

				// Phase one collects edges shorter than the tolerance. Each radial pair is handled
				// once, because the partner is marked as seen, so a shared edge is not squeezed
				// from both sides.
				GetPolyEdges(edges);
				foreach (var e in edges)
				{
					if (e.IsDisposed)
						continue;
					if (foundProblemEdges.Contains(e))
						continue;
					foundProblemEdges.Add(e);
					if (e.Length() < this.Tolerance)
					{
						problemEdges.Add(e);
						if(e.Radial != null)
							foundProblemEdges.Add(e.Radial);
					}
				}
				foreach (var pPolyEdge in problemEdges)
				{
					// Each short edge collapses onto its start vertex when CanSqueezeEdge allows
					// it. Edges that cannot be squeezed are left for the face checks below.
					if (CanSqueezeEdge(pPolyEdge, pPolyEdge.StartPoint))
					{
						SqueezeEdge(pPolyEdge, pPolyEdge.StartVertex, false, false);
					}
				}
				// The shell with the most faces is moved to index 0, so it is processed first and
				// is exempt from the i > 0 steps: the sliver-fan test and disposal when emptied.
				GetPolyShells(shells);
				int maxNumFaces = 0;
				int skipShell = 0;

				for (int i = 0; i < shells.Size; i++)
				{
					IwPolyShell pShell;
					pShell = shells[i];
					pShell.GetPolyFaces(faceBuffer);
					int lNumFaces = faceBuffer.Size;
					if (maxNumFaces < lNumFaces)
					{
						maxNumFaces = lNumFaces;
						skipShell = i;
					}
				}

				if (skipShell != 0)
				{
					IwPolyShell pTemp = shells[0];
					shells[0] = shells[skipShell];
					shells[skipShell] = pTemp;
				}
				bool facesRemoved = false;

				facesToRemove.Clear();
				//Delete faces and sew polybrep
				for (int i = 0; i < shells.Size; i++)
				{
					facesToRemove.Clear();
					IwPolyShell pShell;
					pShell = shells[i];

					pShell.GetPolyFaces(faceBuffer);
					int countEdges = 0;
					int cnt = faceBuffer.Size;
					for (int j = 0; j < cnt; j++)
					{
						IwPolyFace pPolyFace = faceBuffer[j];

						if (pPolyFace.IsDegenerate(true))
						{
							facesToRemove.Add(pPolyFace);
						}

						// For later shells, lamina and non-manifold edge counts are summed; a
						// total of 0 means the shell has neither kind of edge.
						if (i > 0)
						{
							int laminaCount;
							int nonManifoldCount;
							int others;
							pPolyFace.GetFaceDetail(out laminaCount, out nonManifoldCount, out others);
							countEdges += laminaCount + nonManifoldCount;
						}
						
					}
					//If first shell/surface consists only of VERY small triangles, skip shell to avoid losing entire model.
					if (i > 0 && countEdges == 0)
					{
						for (int j = 0; j < cnt; j++)
						{
							IwPolyFace pPolyFace = faceBuffer[j];
							if (pPolyFace != null)
							{
								pPolyFace.GetPolyEdges(edges);
								for (int k = 0; k < edges.Size; k++)
								{
									IwPolyEdge edge = edges[k];
									IwPolyEdge radial = edge.Radial;
									var binorm1 = edge.ComputeBinormal();
									var binorm2 = radial.ComputeBinormal();
									//If edge normal is within 0.0001 degrees of other edge normal, face is fan from near 0 area triangle.
									if (binorm1.AngleBetweenInRadians(binorm2) < 1e-6) 
									{
										var otherface = radial.PolyFace;
										facesToRemove.Add(pPolyFace);
										facesToRemove.Add(otherface);
										// The partner face is removed from faceBuffer so it is not
										// tested again in this loop.
										REMOVE_ARRAY_ENTRY_FACE(faceBuffer, otherface);
										break;
									}
								}
							}
						}
					}
					// Deletion happens per shell, and facesRemoved records that sewing is needed
					// afterwards.
					if (facesToRemove.Count > 0)
					{
						facesRemoved = true;
						DeletePolyFaces(facesToRemove, false, true, true);
					}

					if (i > 0)
					{
						if (!pShell.IsDisposed)
						{
							pShell.GetPolyFaces(faceBuffer);
							if (faceBuffer.Size == 0)
							{
								IwPolyRegion pRegion = pShell.PolyRegion;
								pShell.Dispose();
								if (pRegion.ListHead == null)
								{
									pRegion.Dispose();
								}
							}
						}
					}

				}
				//Sew if we deleted a face to avoid polybrep invalidity
				if (facesRemoved)
				{
					// skipSewAngle is passed through to Sew; ReadFromSTLFile calls this method
					// with 0.
					Sew(this.Tolerance, true, false, false, true, out int nCoinVert, out int nCollEdge, false, false, skipSewAngle, true);
				}

				////Sew again to ensure validity after mods
				for (int i = 0; i < 5; i++)
				{
					// Up to five rounds: mark faces owning an edge whose CCW neighbour ends at
					// that edge's start vertex, then remove degenerate edges face by face in
					// parallel, then delete the marked faces and re-sew. The first round that
					// marks no face ends the loop.
					this.GetPolyEdges(edges);
					facesToRemove.Clear();
					foreach (var e in edges)
					{
						if (e.IsDisposed)
							continue;
						if (e.IsWire())
							continue;
						if (e.StartVertex == e.CCWPolyEdge.EndVertex)
						{
							if (e.PolyFace != null)
								facesToRemove.Add(e.PolyFace);
						}
					}

					int lNumEdges = edges.Size;
					if (lNumEdges > 0)
					{
						int countnum = Environment.ProcessorCount;
						Parallel.ForEach(
							Partitioner.Create(0, lNumEdges,
							Math.Max(1, lNumEdges / countnum)),
							(range, loopState) =>
							{
								for (int j = range.Item1; j < range.Item2; j++)
								{
									// A face is visited once per edge it owns, so
									// RemoveDegenerateEdgesOptimized can run for the same face
									// more than once.
									var face = edges[j].PolyFace;
									if (face == null)
										continue;
									this.RemoveDegenerateEdgesOptimized(face, 0);

								}
							});
					}
					if (facesToRemove.Count <= 0)
						break;
					DeletePolyFaces(facesToRemove, false, true, true);
					int CoinVert, CollEdge;
					Sew(this.Tolerance, true, false, false, true, out CoinVert, out CollEdge, false, false, skipSewAngle, true);
				}
			}
			finally
			{
				// The working arrays are disposed on every exit path, including exceptions.
				shells.Dispose();
				edges.Dispose();
				problemEdges.Dispose();
				faceBuffer.Dispose();
			}
		}

		public void RemoveVerticesBetweenColinearEdges()
		{
			// Vertices that IsTopologicalVertex reports are removed with DeleteTopologicalVertex.
			// Both arrays are taken from their recycle bins and returned in finally.
			IwTArray<IwPolyVertex> vertices = IwPolyVertex.Bin.RecycleArray();
			IwTArray<IwPolyEdge> dummyEdges = IwPolyEdge.Bin.RecycleArray();
			try {
				GetPolyVertices(vertices);
				for (int i = 0; i < vertices.Size; i++)
				{
					IwPolyVertex pVertex;
					pVertex = vertices[i];
					if (pVertex.IsTopologicalVertex())
					{
						DeleteTopologicalVertex(pVertex, dummyEdges);
					}
				}
			}
			finally
			{
				IwPolyEdge.Bin.RecycleArray(dummyEdges);
				IwPolyVertex.Bin.RecycleArray(vertices);
			}
		}

		#endregion

		#region Surgery methods


		public bool RemoveEdgeBetweenCoplanarFacesAndDeletePolyEdgesFace(
			IwPolyEdge pPolyEdge, 
			bool bForceRemovalEvenIfNotCoplanar,
			IwTArray<IwPolyEdge> optRemovedEdges)
		{
			IwPolyFace pRemovedFace;
			// Uses the normal of the edge's own face as the reference and passes true for the
			// final flag; the removed face is not returned. An edge whose PolyFace is null throws
			// at this line.
			IwVector3d dummy = pPolyEdge.PolyFace.GetNormal();
			return (RemoveEdgeBetweenCoplanarFaces(
				pPolyEdge,
				bForceRemovalEvenIfNotCoplanar,
				dummy,
				optRemovedEdges,
				out pRemovedFace,
				true
				));
		}
		#endregion
	}
}
