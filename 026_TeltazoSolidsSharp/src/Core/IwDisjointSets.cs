using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Union-find over vertex indexes. Each root also holds a DSRelation with the merged vertex
    /// list, averaged point and weight for its whole set; only the entry at a root is kept current.
    /// </summary>
    public class IwDisjointSets
    {
        private IwTArray<IwVector3d> m_pVertPoints;  // Pointers to grid points in the grid data object
        private IwTArray<double> m_vertexStrength;
        private int[] setIDs;      //this is 'p'
        private int[] ranks;       //this is 'r'
        //we need a vertices relation to a set, so that we know what set the vertex is a part of
        private DSRelation[] m_vertexSetCenterRelations;
        /// <summary>
        /// size should not exceed vertPoints.Size, because every index below size reads its point.
        /// Without strengths every vertex starts with weight 1.0.
        /// </summary>
        public IwDisjointSets(int size, IwTArray<IwVector3d> vertPoints, IwTArray<double> optVertexStrength = null)
        {
            if (optVertexStrength != null)
            {
                if (vertPoints.Size != optVertexStrength.Size)
                {
                    // Only an assert; construction carries on, so a shorter strength array would
                    // still fail at the indexer inside the loop.
                    IwAssert.Fails("Size of VertPoints and VertexStrength must be the same");
                }
            }
            m_pVertPoints = vertPoints;
            m_vertexStrength = optVertexStrength;
            setIDs = new int[size];
            ranks = new int[size];
            m_vertexSetCenterRelations = new DSRelation[size];
            for (int i = 0; i < size; i++)
            {
                // Each vertex begins as its own root with rank 0, so a fresh set of n vertices
                // gives n sets.
                setIDs[i] = i;
                ranks[i] = 0;
                if (optVertexStrength != null)
                {
                    m_vertexSetCenterRelations[i] = new DSRelation(i, m_pVertPoints[i], m_vertexStrength[i]);
                }
                else
                {
                    m_vertexSetCenterRelations[i] = new DSRelation(i, m_pVertPoints[i], 1.0);
                }
            }
        }
        /// <summary>
        /// Read-only lookup with no path compression, so it leaves setIDs untouched; the walk is as
        /// long as the tree is deep.
        /// </summary>
        public int Find(int i)
        {
            //do not update, is called many times!
            while (i != setIDs[i])
            {
                i = setIDs[i];
            }
            return i;
        }

        /// <summary>
        /// Same root as Find, but points every node on the path straight at the root. It recurses
        /// once per level, so depth is bounded by rank-based union.
        /// </summary>
        public int FindPath(int i)
        {
            if (i != setIDs[i])  //this is recursive.
            {
                setIDs[i] = FindPath(setIDs[i]);
            }
            return setIDs[i];
        }
        public bool Same(int i1, int i2)
        {
            // Compresses both paths as a side effect of the comparison.
            i1 = FindPath(i1);
            i2 = FindPath(i2);

            if (i1 == i2)
            {
                return true;
            }
            return false;
        }
        public HashSet<int> FindAllSets()
        {
            //Note: every set that was union'd (united) will have the same value it always
            //will have now, because its not technically part of a tree, but as a set, it
            //is the least member in that set.  it points to itself, I have no choice but to
            //loop all and call it.
            HashSet<int> allSets = new HashSet<int>();
            // Visits every vertex once; the result holds one root per distinct set, so its count
            // is the number of sets.
            for (int i = 0; i < setIDs.Length; i++)
            {
                int set = FindPath(i);
                bool isUnique = allSets.Add(set);
            }
            return allSets;
        }
        public void FindAllInSet(int set, IwTArray<int> vertsInSet)
        {
            // set must be a root; other indexes hold stale single-vertex relations from before
            // their merge.
            vertsInSet.ReSet();
            int[] pIndexes = m_vertexSetCenterRelations[set].VertIndexes;
            for (int i = 0; i < pIndexes.Length; i++)
            {
                vertsInSet.Add(pIndexes[i]);
            }
        }
        public int FindNumInSet(int set)
        {
            // Only meaningful for a root, for the same reason as FindAllInSet.
            int[] pIndexes = m_vertexSetCenterRelations[set].VertIndexes;
            return pIndexes.Length;
        }
        public IwVector3d GetAveragePoint(int set)
        {
            return m_vertexSetCenterRelations[set].AveragePoint;
        }
        /// <summary>
        /// Returns the summed or merged weight held at the root of set.
        /// </summary>
        public double GetPointWeigtht(int set)
        {
            return m_vertexSetCenterRelations[set].Weight;
        }
        public void Union(int i, int j)
        {
            // Uses Find, not FindPath, so joining does not rewrite paths.
            int s1 = Find(i);
            int s2 = Find(j);
            //got to test after we find new sets, or find will always show false
            if (s1 == s2)  //in the same set, and this will screw up stuff
            {
                // Merging a set with itself would average it twice and duplicate its vertex
                // indexes.
                return;
            }
            // The merged relation is built before the roots change and is then stored only at the
            // surviving root.
            DSRelation averageDSSet= m_vertexSetCenterRelations[s1].GetAverage(m_vertexSetCenterRelations[s2]);

            // Union by rank keeps trees shallow: the lower-ranked root hangs under the higher one,
            // and rank grows only when both are equal, e.g. 0 and 0 give 1.
            if (ranks[s1] > ranks[s2])
            {
                setIDs[s2] = s1;
                m_vertexSetCenterRelations[s1] = averageDSSet;
            }
            else
            {
                setIDs[s1] = s2;
                m_vertexSetCenterRelations[s2] = averageDSSet;
                if (ranks[s1] == ranks[s2])
                {
                    ranks[s2]++;
                }
            }
        }
    }
}
