using System;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwGlobalSolver<TYPE> where TYPE : class, IDisposable, Core.ITreeObject
    {
        // Constructor sets private data to relevant defaults. 
        public
        IwGlobalSolver()
        {
            // With this constructor m_lNumTrees stays 0 and no trees are set until SetNumTrees is
            // called and m_apTrees is filled.
            m_eOperationCategory = Core.IwOperationCategory.OperationOther;
            m_eSolutionRequested = Core.IwSolutionRequestedType.All;
        }

        // Alternate constructor allows the caller to specify the two trees
        // and the number of variables of each solution. 
        public
        IwGlobalSolver(Core.IwTree<TYPE> pTree1, Core.IwTree<TYPE> pTree2, int lNumVariables)
        {
            m_apTrees[0] = pTree1;
            m_apTrees[1] = pTree2;

            m_lNumTrees = 2;

            m_lNumVariables = lNumVariables;
        }

        // Alternate constructor allows the caller to specify a single tree
        // and the number of variables of each solution. 
        public
        IwGlobalSolver(Core.IwTree<TYPE> pTree, int lNumVariables)
        {
            m_lNumVariables = lNumVariables;
            m_lNumTrees = 1;
            m_apTrees[0] = pTree;
        }

        ~IwGlobalSolver()
        {

        }

        // This is our only global constant; we expect to solve problems that 
        // involve two trees at a time, but might need to solve some that 
        // involve more than that. 
        public static int IW_GS_MAX_TREES = 3;

        // This is the main function that will initiate solver activity
        // on the trees, specifying global constraints that
        // are constant across the traversal. 
        public void
        SolveIt(Core.IwSolverOperationType eSolverOperation,
                        Core.IwSolutionRequestedType eSolutionRequested,
                        double d3dTolerance,
                        double dBestAnswerSoFarSq,
                        Core.IwVector3d[] cpOptVectors,
                        Core.IwSolutionArray rSolutions)
        {
            // The counters are static, so they accumulate across all solver instances of the same
            // TYPE and are never reset here.
            m_slNumGlobalSolves++;

            m_eSolverOperation = eSolverOperation;

            // This maps the operation to the category that AddSortedSolution reads.
            switch (m_eSolverOperation)
            {
                // Indicate whether the operation calls for a projection
                // to be applied to the underlying subdivision sphere. 
                case Core.IwSolverOperationType.DirectedMinimize:
                case Core.IwSolverOperationType.ProjectedMinimize:
                    {
                        m_bProjectedOperation = true;
                        m_eOperationCategory = Core.IwOperationCategory.OperationMinimize;
                    }
                    break;

                case Core.IwSolverOperationType.Minimize:
                case Core.IwSolverOperationType.RayFire:
                case Core.IwSolverOperationType.AngleMinimize:
                    {
                        m_eOperationCategory = Core.IwOperationCategory.OperationMinimize;
                    }
                    break;

                case Core.IwSolverOperationType.DirectedMaximize:
                case Core.IwSolverOperationType.ProjectedMaximize:
                    {
                        m_bProjectedOperation = true;
                        m_eOperationCategory = Core.IwOperationCategory.OperationMaximize;
                    }
                    break;

                case Core.IwSolverOperationType.Maximize:
                    {
                        m_eOperationCategory = Core.IwOperationCategory.OperationMaximize;
                    }
                    break;

                case Core.IwSolverOperationType.SignedDirectedMinimize:
                case Core.IwSolverOperationType.SignedAngleMinimize:
                case Core.IwSolverOperationType.SignedPivotMinimize:
                    {
                        m_bProjectedOperation = true;
                        m_eOperationCategory = Core.IwOperationCategory.OperationSigned;
                    }
                    break;

                case Core.IwSolverOperationType.SignedDirectedMinimize3D:
                    {
                        m_eOperationCategory = Core.IwOperationCategory.OperationSigned;
                    }
                    break;

                default:
                    {
                        m_eOperationCategory = Core.IwOperationCategory.OperationOther;
                        m_bProjectedOperation = false;
                    }
                    break;
            }

            m_eSolutionRequested = eSolutionRequested;

            // The bound is a squared distance, held as a signed square for signed operations.
            m_dBestAnswerSoFarSq = dBestAnswerSoFarSq;

            m_cpOptVectors = cpOptVectors;

            // Special code to take care of a couple of the Maximize cases
            // where the calling code failed to initialize m_dBestAnswerSoFarSq. 
            if (m_dBestAnswerSoFarSq == 1.7976931348623158e+307)
            {
                if (eSolverOperation == Core.IwSolverOperationType.Maximize || eSolverOperation == Core.IwSolverOperationType.DirectedMaximize)
                {
                    m_dBestAnswerSoFarSq = 0.0;
                }
            }

            m_d3dTolerance = d3dTolerance;


            // The array is kept by reference and not cleared, so entries already in it take part
            // in sorting, gluing and trimming.
            m_pSolutions = rSolutions;

            // Assemble the top-level branch in a temporary array. 
            Core.IwTreeNode<TYPE>[] apTopLevelBranch = new Core.IwTreeNode<TYPE>[m_lNumTrees];
            // Only the first m_lNumTrees roots are taken, so each of those trees must be set
            // before this call.
            for (int i = 0; i < m_lNumTrees; i++)
            {
                apTopLevelBranch[i] = m_apTrees[i].TopNode;
            }

            SolveBranch(apTopLevelBranch);

        }

        // Function to indicate which distance is of interest. This function
        // is only relevant for the AtGivenDistance operation type.
        public void
        SetAtDistance(double dAtDistance)
        {
            m_dAtDistance = dAtDistance;
            // Pruning compares squared distances, so the squared value is kept alongside the plain
            // one.
            m_dAtDistanceSq = dAtDistance * dAtDistance;
        }


        // Function that can be used to streamline memory allocation when
        // performing multiple sub-calculations. 
        public void
        SetSolutions(Core.IwSolutionArray pSolutions)
        {
            // This replaces the target array without clearing it.
            m_pSolutions = pSolutions;
        }

        // This is a function that handles the details of adding a new solution
        // tuple into the existing solution tuple list. One or more of the
        // parameters will almost certainly change the value of the incoming
        // tuple, as appropriate for the operation being performed. 
        public void
        AddSortedSolution(Core.IwSolution crSolution,
                                        Core.IwSortKeyType eSortKey)
        {
            // Important short circuit - check to see how this stacks up
            // against other solutions. 

            // check for the case of trimmed surface sheets generating really bad results and not being good enough. 
            if (m_eOperationCategory == Core.IwOperationCategory.OperationSigned)
            {
                // Signed operations keep the bound as a signed square, so a negative best can only
                // be beaten by a more negative value.
                double dVal = crSolution.m_vStart.m_dSolutionValue;
                // Multiplying by the absolute value squares the value but keeps its sign, so it
                // stays comparable with the signed square held in m_dBestAnswerSoFarSq. A value of
                // -2 becomes -4 and 3 becomes 9.
                dVal = Math.Abs(dVal) * dVal;
                if (dVal < m_dBestAnswerSoFarSq)
                {
                    // This best answer so far is worse than ours. 
                    m_dBestAnswerSoFarSq = dVal;
                }
                else
                {
                    // The signed root of the bound is recovered before it is compared with the
                    // unsquared candidate. With a bound of -4 and a tolerance of 0.01 the limit is
                    // -1.99, so a candidate of -1.5 is dropped and -1.995 is kept.
                    double dSign = 1.0;
                    if (m_dBestAnswerSoFarSq < 0)
                    {
                        dSign = -1.0;
                    }
                    if ((Core.IwMath.Sqrt(System.Math.Abs(m_dBestAnswerSoFarSq)) * dSign + m_d3dTolerance) < (crSolution.m_vStart.m_dSolutionValue))
                    {
                        return;
                    }
                }
            }

            if (m_eSolverOperation == Core.IwSolverOperationType.Minimize ||
                    m_eSolverOperation == Core.IwSolverOperationType.DirectedMinimize ||
                    m_eSolverOperation == Core.IwSolverOperationType.ProjectedMinimize ||
                     m_eSolverOperation == Core.IwSolverOperationType.RayFire)
            {
                // The bound is tightened whenever the candidate is better. Otherwise the candidate
                // is kept only if it is within tolerance of the bound. With a bound of 4 (distance
                // 2) and a tolerance of 0.01, 2.005 is kept and 2.02 is dropped.
                double dVal = (crSolution.m_vStart.m_dSolutionValue * crSolution.m_vStart.m_dSolutionValue);
                if (dVal < m_dBestAnswerSoFarSq)
                {
                    // This best answer so far is worse than ours. 
                    m_dBestAnswerSoFarSq = dVal;
                }
                else
                {
                    if ((Core.IwMath.Sqrt(m_dBestAnswerSoFarSq) + m_d3dTolerance) < (crSolution.m_vStart.m_dSolutionValue))
                    {
                        return;
                    }
                }
            }
            if (m_eSolverOperation == Core.IwSolverOperationType.Maximize ||
                    m_eSolverOperation == Core.IwSolverOperationType.DirectedMaximize ||
                    m_eSolverOperation == Core.IwSolverOperationType.ProjectedMaximize)
            {
                // This mirrors the minimise test. The bound only grows, and a candidate more than
                // the tolerance below the current best is dropped.
                double dVal = (crSolution.m_vStart.m_dSolutionValue * crSolution.m_vStart.m_dSolutionValue);
                if (dVal > m_dBestAnswerSoFarSq)
                {
                    // This best answer so far is worse than ours. 
                    m_dBestAnswerSoFarSq = dVal;
                }
                else
                {
                    if ((Core.IwMath.Sqrt(m_dBestAnswerSoFarSq) - m_d3dTolerance) > (crSolution.m_vStart.m_dSolutionValue))
                    {
                        return;
                    }
                }
            }

            bool bInsertedItem = false;
            // The slot defaults to the end, so a solution with no earlier slot is appended.
            int lInsertionIndex = m_pSolutions.Size;
            int ii = 0;
            while (ii < m_pSolutions.Size)
            {
                Core.IwSolution existingSolution = m_pSolutions[ii];

                // A duplicate is dropped before any sorting, gluing or trimming. The bound may
                // already have been tightened above.
                if (IdenticalSolutions(crSolution, existingSolution))
                {
                    return;
                }

                switch (eSortKey)
                {
                    // Values ascend for minimising and descend for maximising. The strict
                    // comparisons put a new solution after existing equal ones.
                    case Core.IwSortKeyType.BySolutionValue:
                        {
                            if (m_eSolverOperation == Core.IwSolverOperationType.Maximize ||
                                    m_eSolverOperation == Core.IwSolverOperationType.DirectedMaximize ||
                                    m_eSolverOperation == Core.IwSolverOperationType.ProjectedMaximize)
                            {
                                if (existingSolution.m_vStart.m_dSolutionValue < crSolution.m_vStart.m_dSolutionValue)
                                {
                                    lInsertionIndex = ii;
                                    bInsertedItem = true;
                                }
                            }
                            else
                            {
                                if (existingSolution.m_vStart.m_dSolutionValue > crSolution.m_vStart.m_dSolutionValue)
                                {
                                    lInsertionIndex = ii;
                                    bInsertedItem = true;
                                }
                            }
                        }
                        break;

                    case Core.IwSortKeyType.ByFirstTwoParameters:
                        {
                            // The new solution goes only before an entry that is larger in both
                            // parameters. An entry larger in just one parameter does not stop the
                            // scan.
                            if (existingSolution.m_vStart[0] > crSolution.m_vStart[0])
                            {
                                if (existingSolution.m_vStart[1] > crSolution.m_vStart[1])
                                {
                                    lInsertionIndex = ii;
                                    bInsertedItem = true;
                                }
                            }
                        }
                        break;

                    case Core.IwSortKeyType.ByFirstParameter:
                        {
                            if (existingSolution.m_vStart[0] > crSolution.m_vStart[0])
                            {
                                lInsertionIndex = ii;
                                bInsertedItem = true;
                            }

                            // A first parameter that matches to a relative 1e-12 also places the
                            // new solution before an existing range at that parameter. For a
                            // parameter of 1000 the tolerance is about 1.0e-9.
                            double dEpsilon1 = (1.0 + existingSolution.m_vStart[0]) * 1.0e-12;
                            if (Math.Abs(existingSolution.m_vStart[0] - crSolution.m_vStart[0]) < dEpsilon1)
                            {
                                if (existingSolution.m_eSolutionType == Core.IwSolutionType.RangeOfValues)
                                {
                                    lInsertionIndex = ii;
                                    bInsertedItem = true;
                                }
                            }
                        }
                        break;

                    case Core.IwSortKeyType.ByValueWithParameter:
                        {
                            if (Core.IwMath.IsZero(existingSolution.m_vStart.m_dSolutionValue - crSolution.m_vStart.m_dSolutionValue))
                            {
                                // Equal solution values: order by all parameters. 
                                bool bMoreRemains = false;
                                // This is a lexicographic order in which components within a
                                // relative 1e-6 count as equal, and the decision passes to the
                                // next component. For existing (1.0, 5.0) and new (1.0000001,
                                // 3.0), the first component alone would place the new one later.
                                // The gap of 1e-7 is under 2e-6, though, so the second component
                                // decides and the new solution goes first.
                                for (int jj = 0; jj < existingSolution.m_lNumVariables; jj++)
                                {
                                    if (!bMoreRemains)
                                    {
                                        if (existingSolution.m_vStart[jj] > crSolution.m_vStart[jj])
                                        {
                                            bMoreRemains = true;
                                            lInsertionIndex = ii;
                                            bInsertedItem = true;
                                        }
                                        else if (existingSolution.m_vStart[jj] < crSolution.m_vStart[jj])
                                        {
                                            bMoreRemains = true;
                                            bInsertedItem = false;
                                        }
                                    }

                                    double dEpsilon = (1.0 + existingSolution.m_vStart[jj]) * 1.0E-06;

                                    if (Math.Abs(existingSolution.m_vStart[jj] - crSolution.m_vStart[jj]) > dEpsilon)
                                    {
                                        break;
                                    }

                                    if (jj + 1 < existingSolution.m_lNumVariables)
                                    {
                                        double dEpsilon2 = (1.0 + existingSolution.m_vStart[jj + 1]) * 1.0E-06;
                                        if (Math.Abs(existingSolution.m_vStart[jj + 1] - crSolution.m_vStart[jj + 1]) > dEpsilon2)
                                        {
                                            if (existingSolution.m_vStart[jj + 1] > crSolution.m_vStart[jj + 1])
                                            {
                                                lInsertionIndex = ii;
                                                bInsertedItem = true;
                                            }
                                            else
                                            {
                                                bInsertedItem = false;
                                            }
                                            break;
                                        }
                                    }
                                }
                                // This break leaves the switch, so equal solution values never
                                // reach the value ordering below.
                                break;
                            }
                            if (m_eSolverOperation == Core.IwSolverOperationType.Maximize ||
                                    m_eSolverOperation == Core.IwSolverOperationType.DirectedMaximize ||
                                    m_eSolverOperation == Core.IwSolverOperationType.ProjectedMaximize)
                            {
                                if (existingSolution.m_vStart.m_dSolutionValue < crSolution.m_vStart.m_dSolutionValue)
                                {
                                    lInsertionIndex = ii;
                                    bInsertedItem = true;
                                }
                            }
                            else
                            {
                                if (existingSolution.m_vStart.m_dSolutionValue > crSolution.m_vStart.m_dSolutionValue)
                                {
                                    lInsertionIndex = ii;
                                    bInsertedItem = true;
                                }
                            }
                        }
                        break;

                    case Core.IwSortKeyType.ByAllParameters:
                        {
                            bool bMoreRemains = false;
                            // This is the same parameter ordering as the tie case of
                            // ByValueWithParameter, without the solution value.
                            for (int jj = 0; jj < existingSolution.m_lNumVariables; jj++)
                            {
                                if (!bMoreRemains)
                                {
                                    if (existingSolution.m_vStart[jj] > crSolution.m_vStart[jj])
                                    {
                                        bMoreRemains = true;
                                        lInsertionIndex = ii;
                                        bInsertedItem = true;
                                    }
                                    else if (existingSolution.m_vStart[jj] < crSolution.m_vStart[jj])
                                    {
                                        bMoreRemains = true;
                                        bInsertedItem = false;
                                    }
                                }
                                double dEpsilon = (1.0 + existingSolution.m_vStart[jj]) * 1.0e-06;

                                if (Math.Abs(existingSolution.m_vStart[jj] - crSolution.m_vStart[jj]) > dEpsilon)
                                {
                                    break;
                                }

                                if (jj + 1 < existingSolution.m_lNumVariables)
                                {
                                    double dEpsilon2 = (1.0 + existingSolution.m_vStart[jj + 1]) * 1.0e-06;
                                    if (Math.Abs(existingSolution.m_vStart[jj + 1] - crSolution.m_vStart[jj + 1]) > dEpsilon2)
                                    {
                                        if (existingSolution.m_vStart[jj + 1] > crSolution.m_vStart[jj + 1])
                                        {
                                            lInsertionIndex = ii;
                                            bInsertedItem = true;
                                        }
                                        else
                                        {
                                            bInsertedItem = false;
                                        }
                                        break;
                                    }
                                }
                            }
                            break;
                        }

                    // An unknown sort key asserts and sets no slot, so the solution is appended.
                    default:
                        {
                            Core.IwAssert.Fails();
                        }
                        break;
                }
                // The first qualifying slot wins, and later entries are not examined.
                if (bInsertedItem)
                {
                    break;
                }

                ii++;
            } // end of loop over existing items in the list to find the correct slot. 

            if (bInsertedItem)
            {
                m_pSolutions.InsertAt(lInsertionIndex, crSolution, 1);
            }
            else
            {
                m_pSolutions.Add(crSolution);
            }



            // now glue solutions where possible. 
            int bLoopAgain = 0;
            // Each glue puts the merged solution in the earlier slot, removes the later one and
            // restarts the scan, because the removal shifts indices. The loop ends after a full
            // pass with no glue. It never starts once the list holds 100 or more entries. Each
            // glue shrinks the list by one, so the loop terminates.
            while (bLoopAgain == 0 && m_pSolutions.Size < 100)
            {
                bLoopAgain = 1;
                for (int iter = 0; iter < m_pSolutions.Size - 1; iter++)
                {
                    Core.IwSolution firstSolution = m_pSolutions.GetAt(iter);
                    for (int iter2 = iter + 1; iter2 < m_pSolutions.Size; iter2++)
                    {
                        Core.IwSolution secondSolution = m_pSolutions.GetAt(iter2);
                        Core.IwSolution solutionCombined = new Core.IwSolution();

                        if (gluableSolutions(m_eSolverOperation, firstSolution, secondSolution, ref solutionCombined))
                        {
                            m_pSolutions.SetAt(iter, solutionCombined);
                            m_pSolutions.RemoveAt(iter2, 1);

                            bLoopAgain = 0;
                            break;
                        }
                    }
                    if (bLoopAgain == 0)
                        break;
                }
            }


            // Special case to discard all but one solution when only one
            // solution was requested. 
            if (m_eSolutionRequested == Core.IwSolutionRequestedType.OnlyOne)
            {
                // This runs after sorting and gluing, so the entry kept is the first one under the
                // sort key in use.
                m_pSolutions.SetSize(1);
            }




            // Special case to discard all solutions that are not within tolerance
            // of the best one for minimum or maximum operations. 
            if (m_eSolverOperation == Core.IwSolverOperationType.Minimize ||
                    m_eSolverOperation == Core.IwSolverOperationType.Maximize ||
                    m_eSolverOperation == Core.IwSolverOperationType.RayFire ||
                    m_eSolverOperation == Core.IwSolverOperationType.SignedDirectedMinimize3D ||
                    m_eSolverOperation == Core.IwSolverOperationType.DirectedMinimize ||
                    m_eSolverOperation == Core.IwSolverOperationType.DirectedMaximize ||
                    m_eSolverOperation == Core.IwSolverOperationType.ProjectedMinimize ||
                    m_eSolverOperation == Core.IwSolverOperationType.ProjectedMaximize ||
                    m_eSolverOperation == Core.IwSolverOperationType.SignedDirectedMinimize ||
                    m_eSolverOperation == Core.IwSolverOperationType.SignedPivotMinimize)
            {
                // Entries are trimmed from the tail against the first entry, so the first entry is
                // the reference value. With values 1.0, 1.0005 and 1.2 and a tolerance of 0.001,
                // only 1.2 is removed. The reference is the best value when the list is ordered by
                // solution value.
                Core.IwSolution firstItem = m_pSolutions.GetAt(0);
                Core.IwSolution lastItem = m_pSolutions.LastElement;
                while ((m_pSolutions.Size > 1) &&
                        (Math.Abs(firstItem.m_vStart.m_dSolutionValue - lastItem.m_vStart.m_dSolutionValue) > m_d3dTolerance))
                {
                    m_pSolutions.SetSize(m_pSolutions.Size - 1);
                    lastItem = m_pSolutions.LastElement;
                }
            }

        } // end of function AddSortedSolution

        // Utility function to set the solver operation
        public void
        SetSolverOperation(Core.IwSolverOperationType eSolverOp)
        {
            m_eSolverOperation = eSolverOp;
        }


        // Utility function to set the solution requested
        public void
        SetSolutionRequested(Core.IwSolutionRequestedType eSolReq)
        {
            m_eSolutionRequested = eSolReq;
        }


        // Utility function to set the "3D" tolerance
        public void
        Set3DTolerance(double d3DTolerance)
        {
            m_d3dTolerance = d3DTolerance;
        }


        // Utility function to set the best solution so far
        public void
        SetBestAnswerSoFarSq(double dBestAnswerSoFarSq)
        {
            m_dBestAnswerSoFarSq = dBestAnswerSoFarSq;
        }

        // Utility function to set the number of trees
        public void
        SetNumTrees(int lNumTrees)
        {
            m_lNumTrees = lNumTrees;
        }

        // Utility function to set the number of variable parameters in solutions
        public void
        SetNumVariables(int lNumVariables)
        {
            m_lNumVariables = lNumVariables;
        }

        // Utility function to set the operation category
        public void
        SetOperationCategory(Core.IwOperationCategory eOperationCategory)
        {
            m_eOperationCategory = eOperationCategory;
        }

        // These are our key functions for scheduling the conduct of a binary bounds search. 

        // This function represents the main recursive loop.
        public virtual void
        SolveBranch(Core.IwTreeNode<TYPE>[] apBranch)
        {
            m_slNumNodesVisited++;

            // Attempt to short circuit all computations of this branch. 
            if (!BranchMayContainAnswers(apBranch))
            {
                return;
            }

            // See if we're ready to give up on the subdivision and do a proper numerical computation. 
            if (AreReadyForLocalSolve(apBranch))
            {
                m_slNumLocalSolves++;

                // Perform the local solution. May give a return value indicating that the 
                // subdivision wasn't deep enough to really get a good answer. 
                bool bNeedsMoreSubdivision;
                // A local solve that asks for more subdivision falls through to Subdivide.
                // Subdivide needs at least one node that LargestSubtreeFirstHeuristic can split.
                LocalSolve(apBranch, out bNeedsMoreSubdivision);
                if (!bNeedsMoreSubdivision)
                {
                    return;
                }
            }


            // Perform a branch subdivision to generate two child branches and then
            // call the function itself recursively twice to complete the traversal
            // on those child branches. 
            Core.IwTreeNode<TYPE>[] apChild1 = new Core.IwTreeNode<TYPE>[IW_GS_MAX_TREES];
            Core.IwTreeNode<TYPE>[] apChild2 = new Core.IwTreeNode<TYPE>[IW_GS_MAX_TREES];

            Subdivide(apBranch, ref apChild1, ref apChild2);

            // The first child is visited first. ChooseSubdivisionTree puts the more promising
            // child there, so the bound tightens early and the second child is pruned more often.
            SolveBranch(apChild1);
            SolveBranch(apChild2);
        }

        // Function to test whether a branch may still contain answers so far
        // as our searched-for operation is concerned. 
        public virtual bool
        BranchMayContainAnswers(Core.IwTreeNode<TYPE>[] apBranch)
        {
            // In the case of a single tree, the branch always contains answers in relation
            // to a Minimize, Maximize, etc. operation. 
            if (m_lNumTrees == 1)
            {
                // With one tree there is no second box to compare against, so nothing is pruned
                // and the traversal reaches every leaf.
                return true;
            }

            switch (m_eSolverOperation)
            {
                case Core.IwSolverOperationType.Intersect:
                case Core.IwSolverOperationType.IntersectionTest:
                    {
                        // If any of the branches are disjoint, the function should indicate that
                        // that particular branch is not to be processed. 
                        for (int ii = 0; ii < m_lNumTrees - 1; ii++)
                        {
                            // Only the first box of each pair is grown by the tolerance. Any
                            // disjoint pair prunes the whole branch.
                            Core.IwExtent3d sBBox1 = apBranch[ii].m_sBBox;
                            sBBox1.ExpandAbsolute(m_d3dTolerance);

                            for (int jj = ii + 1; jj < m_lNumTrees; jj++)
                            {
                                Core.IwExtent3d sBBox2 = apBranch[jj].m_sBBox;

                                if (sBBox1.AreDisjoint(sBBox2))
                                {
                                    return false;
                                }
                            }
                        }
                        return true;
                    }

                case Core.IwSolverOperationType.Minimize:
                    {
                        Core.IwAssert.IsTrue(m_lNumTrees == 2);

                        double minDistSquared = apBranch[0].m_sBBox.MinimumDistanceSquared(apBranch[1].m_sBBox);
                        // A branch is pruned only when the box gap exceeds the best distance by
                        // more than the tolerance. With a best of 2 and a tolerance of 0.1, a gap
                        // of 2.1 is kept and a gap of 2.2 is pruned.
                        if (minDistSquared > m_dBestAnswerSoFarSq)
                        {
                            if (Core.IwMath.Sqrt(minDistSquared) - m_d3dTolerance > Core.IwMath.Sqrt(m_dBestAnswerSoFarSq))
                            {
                                return false;
                            }
                        }
                        return true;
                    }

                case Core.IwSolverOperationType.Maximize:
                    {
                        Core.IwAssert.IsTrue(m_lNumTrees == 2);

                        double maxDistSquared = apBranch[0].m_sBBox.MaximumDistanceSquared(apBranch[1].m_sBBox);
                        // This mirrors Minimize. The farthest possible pair must fall short of the
                        // best by more than the tolerance.
                        if (maxDistSquared < m_dBestAnswerSoFarSq)
                        {
                            if (Core.IwMath.Sqrt(maxDistSquared) + m_d3dTolerance < Core.IwMath.Sqrt(m_dBestAnswerSoFarSq))
                            {
                                return false;
                            }
                        }
                        return true;
                    }

                case Core.IwSolverOperationType.AtGivenDistance:
                    {
                        Core.IwAssert.IsTrue(m_lNumTrees == 2);

                        double maxDistSquared = apBranch[0].m_sBBox.MaximumDistanceSquared(apBranch[1].m_sBBox);
                        if (maxDistSquared < m_dAtDistanceSq)
                        {
                            if (Core.IwMath.Sqrt(maxDistSquared) + m_d3dTolerance < Core.IwMath.Sqrt(m_dAtDistanceSq))
                            {
                                return false;
                            }
                        }

                        double minDistSquared = apBranch[0].m_sBBox.MinimumDistanceSquared(apBranch[1].m_sBBox);
                        if (minDistSquared > m_dAtDistanceSq)
                        {
                            if (Core.IwMath.Sqrt(minDistSquared) - m_d3dTolerance > Core.IwMath.Sqrt(m_dAtDistanceSq))
                            {
                                return false;
                            }
                        }
                        return true;
                    }

                case Core.IwSolverOperationType.ProjectedMinimize:
                case Core.IwSolverOperationType.ProjectedMaximize:
                case Core.IwSolverOperationType.ProjectedIntersect:
                    {
                        Core.IwVector3d vCtr1 = new Core.IwVector3d();
                        Core.IwVector3d vCtr2 = new Core.IwVector3d();
                        double dCtrRad1, dCtrRad2;
                        apBranch[0].m_sBBox.ComputeSphereBound(out vCtr1, out dCtrRad1);
                        // Compute the 2nd bounding sphere. 
                        apBranch[1].m_sBBox.ComputeSphereBound(out vCtr2, out dCtrRad2);



                        // Compute where the second bounding sphere's center point 
                        // would appear on the first bounding sphere's construction plane ...
                        // note sensitivity to (order of unit-vector list). 
                        // Epsilon value added to radial : safety factor
                        Core.IwVector3d vProj2 = new Core.IwVector3d();
                        // Padding the first radius once covers the tolerance for all three
                        // projected tests below.
                        dCtrRad1 += m_d3dTolerance;
                        Core.IwGeometryUtilities.PointProjectToPlane(vCtr2, vCtr1, m_cpOptVectors[0], out vProj2);

                        // Calculate projected center distance and see whether the spheres
                        // might still intersect on the projection ...  
                        if (m_eSolverOperation == Core.IwSolverOperationType.ProjectedIntersect)
                        {
                            if (vProj2.DistanceBetween(vCtr1) - dCtrRad1 - dCtrRad2 > 0.0)
                            {
                                return false;
                            }
                        }

                        // Calculate projected center distance and see whether they are within
                        // the projected minimum distance
                        if (m_eSolverOperation == Core.IwSolverOperationType.ProjectedMinimize)
                        {
                            double dDist = vProj2.DistanceBetween(vCtr1) - dCtrRad1 - dCtrRad2;

                            // A negative gap means the projected spheres overlap, so such branches
                            // are never pruned.
                            if (dDist > 0.0 && dDist * dDist > m_dBestAnswerSoFarSq)
                            {
                                return false;
                            }
                        }

                        // See whether the maximum projected distance between the two spheres
                        // can still beat the best answer so far ...
                        if (m_eSolverOperation == Core.IwSolverOperationType.ProjectedMaximize)
                        {
                            // This is an upper bound on the projected separation. The branch is
                            // pruned when even this bound cannot reach the best.
                            double dDist = vProj2.DistanceBetween(vCtr1) + dCtrRad1 + dCtrRad2;
                            if (dDist * dDist < m_dBestAnswerSoFarSq)
                            {
                                return false;
                            }
                        }
                    }
                    break;

                case Core.IwSolverOperationType.SignedDirectedMinimize:
                case Core.IwSolverOperationType.DirectedMinimize:
                case Core.IwSolverOperationType.DirectedMaximize:
                    {
                        // The product of the two option vectors is the plane normal for the first
                        // projection, so both option vectors must be set for these operations.
                        Core.IwVector3d vDirPerp = m_cpOptVectors[1] * m_cpOptVectors[0];

                        // Compute the first bounding sphere
                        Core.IwVector3d vCtr1 = new Core.IwVector3d();
                        Core.IwVector3d vCtr2 = new Core.IwVector3d();
                        double dCtrRad1, dCtrRad2;
                        apBranch[0].m_sBBox.ComputeSphereBound(out vCtr1, out dCtrRad1);

                        // Compute the second bounding sphere. 
                        apBranch[1].m_sBBox.ComputeSphereBound(out vCtr2, out dCtrRad2);

                        // Project the centers of the bounding spheres onto the same plane
                        //   note sensitivity to (order of unit-vector list). 
                        Core.IwVector3d vProj1 = new Core.IwVector3d();
                        Core.IwGeometryUtilities.PointProjectToPlane(vCtr2, vCtr1, vDirPerp, out vProj1);

                        // Test 1. Test whether the unprojected centers are so far apart that they
                        // can't be close for this operation. 
                        double dRadii = dCtrRad1 + dCtrRad2;
                        // The slack here is a fixed 1e-6 in squared units and does not depend on
                        // m_d3dTolerance.
                        if (vProj1.DistanceBetweenSquared(vCtr2) > (dRadii * dRadii) + 0.000001)
                        {
                            return false;
                        }

                        // project us onto the correct vector again ...
                        //   note sensitivity to (order of unit-vector list). 
                        Core.IwGeometryUtilities.PointProjectToPlane(vProj1, vCtr1, m_cpOptVectors[0], out vProj1);

                        if (m_eSolverOperation == Core.IwSolverOperationType.SignedDirectedMinimize)
                        {
                            Core.IwVector3d vDiff = vProj1 - vCtr1;
                            double dDist = vDiff.Length();
                            // The sign comes from m_cpOptVectors[1], while the second projection
                            // uses m_cpOptVectors[0].
                            if (vDiff.Dot(m_cpOptVectors[1]) < 0.0)
                            {
                                dDist = -dDist;
                            }

                            // This is the smallest signed separation the spheres allow. It is
                            // compared as a signed square, the same form as the bound.
                            double dVal = dDist - dCtrRad1 - dCtrRad2;

                            // Test 2. If the minimal signed value is larger than the 
                            // best distance found so far, skip this combination. 
                            if (dVal * Math.Abs(dVal) > m_dBestAnswerSoFarSq)
                            {
                                return false;
                            }
                        }

                        if (m_eSolverOperation == Core.IwSolverOperationType.DirectedMinimize)
                        {
                            double dVal = vProj1.DistanceBetween(vCtr1) - dCtrRad1 - dCtrRad2;

                            // As in ProjectedMinimize, overlapping spheres give a negative value
                            // and are never pruned.
                            if (dVal > 0.0 && dVal * dVal > m_dBestAnswerSoFarSq)
                            {
                                return false;
                            }
                        }

                        if (m_eSolverOperation == Core.IwSolverOperationType.DirectedMaximize)
                        {
                            double dVal = vProj1.DistanceBetween(vCtr1) + dCtrRad1 + dCtrRad2;
                            if (dVal * dVal < m_dBestAnswerSoFarSq)
                            {
                                return false;
                            }
                        }
                    }
                    break;

                case Core.IwSolverOperationType.SignedPivotMinimize:
                    {
                        // Compute the 1st bounding sphere
                        Core.IwVector3d vCtr1 = new Core.IwVector3d();
                        Core.IwVector3d vCtr2 = new Core.IwVector3d();
                        double dCtrRad1, dCtrRad2;
                        apBranch[0].m_sBBox.ComputeSphereBound(out vCtr1, out dCtrRad1);
                        apBranch[1].m_sBBox.ComputeSphereBound(out vCtr2, out dCtrRad2);

                        Core.IwVector3d vDir1, vDir2;
                        // Both directions are built the same way from the two option vectors, and
                        // only their lengths are compared. A difference larger than the combined
                        // radii plus the tolerance prunes the branch.
                        vDir1 = m_cpOptVectors[0] * (vCtr1 - m_cpOptVectors[1]) * m_cpOptVectors[0];
                        vDir2 = m_cpOptVectors[0] * (vCtr2 - m_cpOptVectors[1]) * m_cpOptVectors[0];

                        double dRadii = (dCtrRad1) + (dCtrRad2);
                        if (Math.Abs(vDir1.Length() - vDir2.Length()) - m_d3dTolerance > dRadii)
                        {
                            return false;
                        }
                    }
                    break;

                case Core.IwSolverOperationType.RayFire:
                    {
                        // The ray starts at the minimum corner of the first branch box and runs
                        // along m_cpOptVectors[0].
                        Core.IwVector3d sPt = apBranch[0].m_sBBox.Min;
                        Core.IwVector3d sDir = m_cpOptVectors[0];

                        // Compute the bounding sphere of the target
                        Core.IwVector3d vCtr = new Core.IwVector3d();
                        double dRad;
                        apBranch[1].m_sBBox.ComputeSphereBound(out vCtr, out dRad);

                        // Project the sphere onto the ray
                        double dParam;
                        // The tests below read dParam as a distance along the ray, which holds
                        // when the direction has unit length.
                        Core.IwGeometryUtilities.LineClosestPoint(sPt, sDir, vCtr, out dParam);
                        Core.IwVector3d vProjPt = sPt + dParam * sDir;

                        if (vProjPt.DistanceBetween(vCtr) > dRad + m_d3dTolerance)
                        {
                            // The sphere is too far away from the ray
                            return false;
                        }

                        // The sphere lies wholly behind the start only when even its far side has
                        // a negative parameter.
                        if (dParam + dRad < 0.0)
                        {
                            // Firing ray is behind the body ... 
                            return false;
                        }

                        // This is the nearest possible hit along the ray, pulled back by the
                        // tolerance before the squared comparison.
                        double dDist = dParam - dRad - m_d3dTolerance;

                        if (dDist > 0.0 && dDist * dDist > m_dBestAnswerSoFarSq)
                        {
                            // The sphere is too far down the ray ...
                            return false;
                        }

                        // make the trajectory rectangle symmetric about the start point of the ray. 
                        double dDist5 = 2.0 * (Math.Abs(dParam) + dRad);
                        // The segment reaches twice the sphere's farthest extent in both
                        // directions from the start. For a dParam of 3 and a radius of 1 it spans
                        // 8 units either way. It is then tested against the target box itself
                        // rather than its sphere.
                        Core.IwVector3d vPt1 = sPt + (dDist5 * sDir);
                        Core.IwVector3d vPt2 = sPt - (dDist5 * sDir);

                        Core.IwExtent3d sBBox = new Core.IwExtent3d(vPt2);
                        sBBox.AddPoint3d(vPt1);

                        // we have a fat direction ray. add in the tolerance and see if the boxes are disjoint. 
                        sBBox.ExpandAbsolute(m_d3dTolerance);

                        if (sBBox.AreDisjoint(apBranch[1].m_sBBox))
                        {
                            return false;
                        }
                    }
                    break;

                case Core.IwSolverOperationType.SignedDirectedMinimize3D:
                    {
                        // Compute the 1st bounding sphere
                        Core.IwVector3d vCtr1 = new Core.IwVector3d();
                        Core.IwVector3d vCtr2 = new Core.IwVector3d();
                        double dCtrRad1, dCtrRad2;
                        apBranch[0].m_sBBox.ComputeSphereBound(out vCtr1, out dCtrRad1);

                        // Compute the 2nd bounding sphere. 
                        apBranch[1].m_sBBox.ComputeSphereBound(out vCtr2, out dCtrRad2);

                        Core.IwVector3d sPt1 = vCtr1;
                        Core.IwVector3d sDir = m_cpOptVectors[0];

                        // project the center of the other box onto the direction line
                        double dParam2;
                        Core.IwGeometryUtilities.LineClosestPoint(sPt1, sDir, vCtr2, out dParam2);
                        Core.IwVector3d vProjPt2 = sPt1 + dParam2 * sDir;

                        double dDistance = vProjPt2.DistanceBetween(vCtr2);

                        //check to see if they are disjoint.
                        double dTotalRad = dCtrRad1 + dCtrRad2;
                        // This is the perpendicular distance from the second centre to the line
                        // through the first centre along m_cpOptVectors[0].
                        if (dDistance > dTotalRad + m_d3dTolerance)
                        {
                            // The sphere is too far away from the ray
                            return false;
                        }

                        // now compute the signed distance. 
                        Core.IwVector3d vVec = vProjPt2 - sPt1;
                        double dDist = vVec.Length();
                        if (vVec.Dot(m_cpOptVectors[0]) < 0.0)
                        {
                            dDist = -dDist;
                        }

                        // The tolerance is subtracted here, so the signed value leans toward
                        // keeping the branch.
                        double dVal = dDist - dCtrRad1 - dCtrRad2 - m_d3dTolerance;

                        if (dVal * Math.Abs(dVal) > m_dBestAnswerSoFarSq)
                        {
                            // The sphere is too far down the ray ...
                            return false;
                        }
                    }

                    break;


                case Core.IwSolverOperationType.Normalize:
                // No bound applies to these operations, so their branches are always explored.
                case Core.IwSolverOperationType.FindSomething:
                    {
                        // If we get here, we can't really short circuit, so all we
                        // can do is keep going.
                    }
                    break;

                default:
                    {
                        // An unknown operation asserts and then keeps the branch.
                        Core.IwAssert.Fails();
                    }
                    break;
            }

            return true;
        }

        // Stopping criterion for the subdivision: a branch is ready for a local
        // solve once none of its nodes can be split any further. 
        public virtual bool
        AreReadyForLocalSolve(Core.IwTreeNode<TYPE>[] apBranch)
        {
            // A node with children counts as splittable unless it is a BezierSurface node whose
            // first child is not one. Subdivision therefore stops at the BezierSurface level.
            // LargestSubtreeFirstHeuristic applies the same rule, and the two must stay in step.
            for (int ii = 0; ii < m_lNumTrees; ii++)
            {
                if (apBranch[ii].m_pChild1 != null)
                {
                    if (apBranch[ii].m_eAuxDataType == Core.IwAuxDataType.BezierSurface)
                    {
                        if (apBranch[ii].m_pChild1.m_eAuxDataType == Core.IwAuxDataType.BezierSurface)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        internal virtual void
         ChooseSubdivisionTree(Core.IwTreeNode<TYPE>[] apOriginal, out int rlTreeToSplit, out bool rbChildrenInverted)
        {
            rbChildrenInverted = false;


            // Figure out which one of the trees should be split. The default heuristic
            // is to go through the trees and find the node with the largest box diagonal. 

            rlTreeToSplit = LargestSubtreeFirstHeuristic(m_lNumTrees, apOriginal);
            // 99999 is the heuristic's marker for no splittable node.
            if (rlTreeToSplit == 99999)
            {
                Core.IwAssert.Fails();
            }

            // For ray firing, visit the child nearer along the ray first. 
            if (m_eSolverOperation == Core.IwSolverOperationType.RayFire)
            {
                Core.IwExtent3d sBBox1, sBBox2;
                // Children of the second tree are ranked by where their centres fall along the
                // ray. The child with the smaller parameter is visited first.
                sBBox1 = apOriginal[1].m_pChild1.m_sBBox;
                sBBox2 = apOriginal[1].m_pChild2.m_sBBox;

                Core.IwVector3d vCenter1 = sBBox1.Center();
                Core.IwVector3d vCenter2 = sBBox2.Center();

                double dParam1, dParam2;

                Core.IwVector3d sPt = apOriginal[0].m_sBBox.Min;
                Core.IwVector3d sDir = m_cpOptVectors[0];

                Core.IwGeometryUtilities.LineClosestPoint(sPt, sDir, vCenter1, out dParam1);
                Core.IwGeometryUtilities.LineClosestPoint(sPt, sDir, vCenter2, out dParam2);

                if (dParam2 < dParam1)
                {
                    rbChildrenInverted = true;
                }
            }
            else
            {
                if (m_eSolverOperation == Core.IwSolverOperationType.SignedDirectedMinimize3D)
                {
                    // This assumes two trees, so 1 - rlTreeToSplit is the other index. The split
                    // children are ordered by parameter along m_cpOptVectors[0], measured from the
                    // other box centre, with the lower parameter first.
                    Core.IwAssert.IsTrue(m_lNumTrees == 2);

                    // the tree that is not split
                    int m_lSmallerTree = (1 - rlTreeToSplit);

                    // my box
                    Core.IwExtent3d sBBox = apOriginal[m_lSmallerTree].m_sBBox;

                    // their box
                    Core.IwExtent3d sTheirBBox1 = apOriginal[rlTreeToSplit].m_pChild1.m_sBBox;
                    Core.IwExtent3d sTheirBBox2 = apOriginal[rlTreeToSplit].m_pChild2.m_sBBox;

                    // their box centers
                    Core.IwVector3d vTheirCenter1 = sTheirBBox1.Center();
                    Core.IwVector3d vTheirCenter2 = sTheirBBox2.Center();

                    double dParam1, dParam2;

                    Core.IwVector3d sPt = sBBox.Center();
                    Core.IwVector3d sDir = m_cpOptVectors[0];

                    // parametrize my center line
                    Core.IwGeometryUtilities.LineClosestPoint(sPt, sDir, vTheirCenter1, out dParam1);
                    Core.IwGeometryUtilities.LineClosestPoint(sPt, sDir, vTheirCenter2, out dParam2);

                    // invert if appropriate
                    if (dParam2 < dParam1)
                    {
                        rbChildrenInverted = true;
                    }
                }
                else
                {
                    // A single tree has no other branch to measure against, and 1 - rlTreeToSplit
                    // would name an empty slot.
                    if (m_lNumTrees != 1) // Special case for Locate/SearchFor operations on a single tree
                    {
                        switch (m_eSolverOperation)
                        {
                            case Core.IwSolverOperationType.Minimize:
                            case Core.IwSolverOperationType.SignedDirectedMinimize:
                            case Core.IwSolverOperationType.DirectedMinimize:
                            case Core.IwSolverOperationType.ProjectedMinimize:
                                {
                                    // Order the children of the tree being split with respect
                                    // to their distance from the other branch. 
                                    Core.IwAssert.IsTrue(m_lNumTrees == 2);

                                    // The nearer child goes first, so a small distance is found
                                    // early. A tie keeps the original order.
                                    int iOther = (1 - rlTreeToSplit);
                                    Core.IwExtent3d sOtherBBox = apOriginal[iOther].m_sBBox;
                                    Core.IwExtent3d sChildBBox1 = apOriginal[rlTreeToSplit].m_pChild1.m_sBBox;
                                    Core.IwExtent3d sChildBBox2 = apOriginal[rlTreeToSplit].m_pChild2.m_sBBox;

                                    Core.IwVector3d vChild1 = sChildBBox1.Center();
                                    Core.IwVector3d vChild2 = sChildBBox2.Center();
                                    Core.IwVector3d vOther = sOtherBBox.Center();

                                    Core.IwVector3d vDiff1 = vChild1 - vOther;
                                    Core.IwVector3d vDiff2 = vChild2 - vOther;

                                    // Place the box nearest to the "other" box first. 
                                    if (vDiff2.LengthSquared() < vDiff1.LengthSquared())
                                    {
                                        rbChildrenInverted = true;
                                    }
                                }
                                break;

                            case Core.IwSolverOperationType.Maximize:
                            case Core.IwSolverOperationType.DirectedMaximize:
                            case Core.IwSolverOperationType.ProjectedMaximize:
                                {
                                    // Handle the Maximize case similarly ....
                                    Core.IwAssert.IsTrue(m_lNumTrees == 2);

                                    // The farther child goes first, so the growing bound is raised
                                    // early.
                                    int other = (1 - rlTreeToSplit);
                                    Core.IwExtent3d sOtherBBox = apOriginal[other].m_sBBox;
                                    Core.IwExtent3d sChildBBox1 = apOriginal[rlTreeToSplit].m_pChild1.m_sBBox;
                                    Core.IwExtent3d sChildBBox2 = apOriginal[rlTreeToSplit].m_pChild2.m_sBBox;

                                    Core.IwVector3d vChild1 = sChildBBox1.Center();
                                    Core.IwVector3d vChild2 = sChildBBox2.Center();
                                    Core.IwVector3d vOther = sOtherBBox.Center();

                                    Core.IwVector3d vDiff1 = vChild1 - vOther;
                                    Core.IwVector3d vDiff2 = vChild2 - vOther;

                                    // Place the box furthest from the "other" box first. 
                                    if (vDiff2.LengthSquared() > vDiff1.LengthSquared())
                                    {
                                        rbChildrenInverted = true;
                                    }
                                }
                                break;


                            default:
                                break;
                        }
                    }
                }
            }

        }

        // Subdivide into two branches along the optimal subdivision axis. 
        public virtual void
        Subdivide(Core.IwTreeNode<TYPE>[] apOriginal, ref Core.IwTreeNode<TYPE>[] apChildBranch1, ref Core.IwTreeNode<TYPE>[] apChildBranch2)
        {
            // Figure out which one of the trees to split.
            int lTreeToSplit;
            bool bInvert;
            ChooseSubdivisionTree(apOriginal, out lTreeToSplit, out bInvert);

            // Initially assume that both child branches are the same in all
            // respects with the exception of the one at lTreeToSplit.  
            for (int ii = 0; ii < m_lNumTrees; ii++)
            {
                // The slots hold shared node references. Only the chosen slot differs between the
                // two children, so the other trees are not split in this step.
                apChildBranch1[ii] = apOriginal[ii];
                apChildBranch2[ii] = apOriginal[ii];
            }
            apChildBranch1[lTreeToSplit] = apOriginal[lTreeToSplit].m_pChild1;
            apChildBranch2[lTreeToSplit] = apOriginal[lTreeToSplit].m_pChild2;

            // Swap the children so that the preferred one is visited first. 
            if (bInvert)
            {
                // Only the split slot is swapped, because the other slots are the same in both
                // children.
                Core.IwTreeNode<TYPE> pTemp = apChildBranch1[lTreeToSplit];
                apChildBranch1[lTreeToSplit] = apChildBranch2[lTreeToSplit];
                apChildBranch2[lTreeToSplit] = pTemp;
            }
        }

        // Perform our local solution scheduled on general features. 
        public virtual void
        LocalSolve(Core.IwTreeNode<TYPE>[] apBranch, out bool rbNeedsMoreSubdivision)
        {
            // The default records the node tuple without a value and calls Add directly, so
            // nothing is sorted, glued or bounded here. It never asks for more subdivision.
            Core.IwSolution sSolution = new Core.IwSolution();
            sSolution.m_eSolutionType = Core.IwSolutionType.NodesOnly;
            for (int ii = 0; ii < m_lNumTrees; ii++)
            {
                sSolution.m_apNodes[ii] = apBranch[ii];
            }

            m_pSolutions.Add(sSolution);
            rbNeedsMoreSubdivision = false;
        }

        public virtual bool
        IdenticalSolutions(Core.IwSolution crSolution,
                        Core.IwSolution crOtherSolution)
        {
            // test that we have the same object pointers in the same order. 
            if (crSolution.m_lNumObjects != crOtherSolution.m_lNumObjects)
            {
                return false;
            }

            // Objects must match position by position. The same objects in a different order count
            // as different solutions.
            for (int ii = 0; ii < crSolution.m_lNumObjects; ii++)
            {
                if (crSolution.m_apObjects[ii] != crOtherSolution.m_apObjects[ii])
                {
                    return false;
                }
            }

            // Test whether the solution parameters matched well enough. 
            if (Math.Abs(crSolution.m_vStart.m_dSolutionValue - crOtherSolution.m_vStart.m_dSolutionValue) > 1e-06)
            {
                return false;
            }

            // start doing end / start vector tests. 
            if (crSolution.m_lNumVariables != crOtherSolution.m_lNumVariables)
            {
                return false;
            }

            if (crSolution.m_eSolutionType != crOtherSolution.m_eSolutionType)
            {
                return false;
            }

            for (int ii = 0; ii < crSolution.m_lNumVariables; ii++)
            {
                // Solution values are compared against an absolute 1e-6 above, but parameters
                // against a relative 1e-12. For a parameter of 100 the limit is 1.01e-10. End
                // parameters are compared only for ranges, using the start tolerance.
                double dEpsilon = Math.Abs(1 + Math.Abs(crSolution.m_vStart[ii])) * 1.0e-12;

                if (Math.Abs(crSolution.m_vStart[ii] - crOtherSolution.m_vStart[ii]) > dEpsilon)
                {
                    return false;
                }

                if (crSolution.m_eSolutionType == Core.IwSolutionType.RangeOfValues)
                {
                    if (Math.Abs(crSolution.m_vEnd[ii] - crOtherSolution.m_vEnd[ii]) > dEpsilon)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public static int m_slNumGlobalSolves = 0;
        public static int m_slNumNodesVisited = 0;
        public static int m_slNumLocalSolves = 0;
        public static int m_slNumNewtonSolves = 0;

        // Indicates which main mathematical operation is to be performed.
        // This affects the main loop logic, the determination of whether
        // or not a branch is "good enough", and the local geometric 
        // computation algorithms. 
        public Core.IwSolverOperationType m_eSolverOperation;

        // Indicates whether the relevant operation is performed with an
        // additional projection function applied to the relevant subdivision
        // space. 
        public bool m_bProjectedOperation;

        /// <summary>
        /// Only the signed check in AddSortedSolution reads this.
        /// </summary>
        public Core.IwOperationCategory m_eOperationCategory = Core.IwOperationCategory.OperationOther;

        // The value of this variable indicates how many trees are
        // traversed together by the solver. 

        public int m_lNumTrees;

        // The value of this variable is handed in by the application calling
        // this program, and indicates to the program
        // how many parameters each solution tuple should have. This information
        // is made available to the local solving routine as well. 

        public int m_lNumVariables;

        // Indicates what kind of solution requested.  There are only 2 types:
        // - All - returns all solutions found.
        // - OnlyOne - returns 1 solution from the best found.
        public Core.IwSolutionRequestedType m_eSolutionRequested = Core.IwSolutionRequestedType.All;

        // The value of the three-dimensional tolerance is placed here, 
        // so that it can be dragged into whatever routines need it. 

        public double m_d3dTolerance;

        // A commonly used data member that indicates that the calling
        // code wants the solver to find places where two objects are at
        // the specified distance. 

        public double m_dAtDistance;
        public double m_dAtDistanceSq;

        // Vector that indicates the relevant vectors that define the object.
        // interpretation depends on the relevant operation being performed. 
        public Core.IwVector3d[] m_cpOptVectors;

        // The value of the best answer found so far is placed here, 
        // so that comparisons in other routines can be performed against
        // a consistent value. 
        public double m_dBestAnswerSoFarSq;


        /// <summary>
        /// The array is sized once, at construction, from IW_GS_MAX_TREES, and m_lNumTrees must not
        /// exceed that size.
        /// </summary>
        public Core.IwTree<TYPE>[] m_apTrees = new Core.IwTree<TYPE>[IW_GS_MAX_TREES];

        // The location where the solutions found are placed. 
        public Core.IwSolutionArray m_pSolutions;

        private static int LargestSubtreeFirstHeuristic(int a, Core.IwTreeNode<TYPE>[] b)
        {

            // This marker is returned when no node can be split, and callers check for it.
            int lTreeToSplit = 99999;

            double dLargestSpace = 0.0;
            for (int jj = 0; jj < a; jj++)
            {
                if (b[jj].m_pChild1 != null)
                {
                    if (b[jj].m_eAuxDataType == Core.IwAuxDataType.BezierSurface)
                    {
                        if (b[jj].m_pChild1.m_eAuxDataType != Core.IwAuxDataType.BezierSurface)
                        {
                            continue;
                        }
                    }

                    Core.IwVector3d vSpd = b[jj].m_sBBox.Max - b[jj].m_sBBox.Min;
                    double dSpace = vSpd.LengthSquared();

                    // The squared diagonal gives the same order as the diagonal, so diagonals of 3
                    // and 4 compare as 9 and 16. Using >= sends ties to the later tree and lets a
                    // zero-size box be chosen.
                    if (dSpace >= dLargestSpace)
                    {
                        dLargestSpace = dSpace;
                        lTreeToSplit = jj;
                    }
                }
            }

            Core.IwAssert.IsTrue(!(lTreeToSplit == 99999));
            return lTreeToSplit;
        }

        // Function that extends the interval of a range solution so that
        // it also covers the start of another solution.
        private static void
        combinelocations(Core.IwSolution a, ref Core.IwSolution b, long c)
        {
            // This extends b in place so that it reaches a's start in each variable. A c of 1
            // moves the end outward, any other value moves the start outward, and the direction of
            // b's interval decides which way is outward. For b from 2 to 5 with a at 6 and c of 1,
            // the end becomes 6. For b from 5 to 2 with a at 1, the end becomes 1. A point already
            // inside the interval leaves it unchanged.
            for (int ii = 0; ii < b.m_lNumVariables; ii++)
            {
                if (c == 1)
                {
                    if (b.m_vStart[ii] < b.m_vEnd[ii])
                    {
                        if (a.m_vStart[ii] > b.m_vEnd[ii])
                        {
                            b.m_vEnd[ii] = a.m_vStart[ii];
                        }
                    }
                    else
                    {
                        if (a.m_vStart[ii] < b.m_vEnd[ii])
                        {
                            b.m_vEnd[ii] = a.m_vStart[ii];
                        }
                    }
                }
                else
                {
                    if (b.m_vStart[ii] < b.m_vEnd[ii])
                    {
                        if (a.m_vStart[ii] < b.m_vStart[ii])
                        {
                            b.m_vStart[ii] = a.m_vStart[ii];
                        }
                    }
                    else
                    {
                        if (a.m_vStart[ii] > b.m_vStart[ii])
                        {
                            b.m_vStart[ii] = a.m_vStart[ii];
                        }
                    }
                }
            }
        }

        // This function places the result into solutionCombined, if 
        // possible, reporting whether the two solutions could be glued.
        private static bool
        gluableSolutions(Core.IwSolverOperationType iwsOType,
                        Core.IwSolution firstSolution, Core.IwSolution secondSolution,
                        ref Core.IwSolution solutionCombined)
        {
            // Important special case regarding start-end vector classes. 
            if (firstSolution.m_eSolutionType == Core.IwSolutionType.RangeOfValues)
            {
                if (secondSolution.m_eSolutionType == Core.IwSolutionType.SingleValue)
                {
                    // Compare the interval : solution detector 

                    int lClass1 = firstSolution.ClassifySolutionEnd(secondSolution, true);

                    // The single value is absorbed only when the classification is within ±1. A
                    // classification of 0 needs no change to the range.
                    if (Math.Abs(lClass1) <= 1)
                    {
                        solutionCombined.CopyDataFrom(firstSolution);

                        if (lClass1 != 0)
                        {
                            combinelocations(secondSolution, ref solutionCombined, lClass1);
                        }

                        return true;
                    }
                }
                else
                {
                    // Compare substantially overlapping solution intervals. 

                    int lClass1 = firstSolution.ClassifySolutionEnd(secondSolution, true);
                    int lClass2 = firstSolution.ClassifySolutionEnd(secondSolution, false);

                    // The glue is rejected when the start classification is above 1 or the end
                    // classification is below -1. When both classifications are zero, the first
                    // range is kept as it is.
                    if (lClass1 > 1)
                    {
                        return false;
                    }
                    if (lClass2 < -1)
                    {
                        return false;
                    }

                    // trim to the most constrained of the solution sets. 
                    if ((lClass1 == 0) && (lClass2 == 0))
                    {
                        solutionCombined.CopyDataFrom(firstSolution);
                        return true;
                    }
                    else
                    {
                        if ((iwsOType == Core.IwSolverOperationType.Intersect) && (lClass2 > 1))
                        {
                            double dSV1 = firstSolution.m_vStart.m_dSolutionValue;
                            double dEV1 = firstSolution.m_vEnd.m_dSolutionValue;

                            // For Intersect, the glue is refused when the first range's start
                            // value, or the second range's end value, is above 1e-12 and more than
                            // 100 times the value at its other end. A start of 1e-3 against an end
                            // of 1e-6 is refused.
                            if ((dSV1 > 1e-12) && (dSV1 > (dEV1 * 100.0)))
                            {
                                return false;
                            }

                            double dSV2 = secondSolution.m_vStart.m_dSolutionValue;
                            double dEV2 = secondSolution.m_vEnd.m_dSolutionValue;

                            if ((dEV2 > 1e-12) && (dEV2 > (dSV2 * 100.0)))
                            {
                                return false;
                            }
                        }

                        solutionCombined = firstSolution;
                        // The start is taken from the second solution when lClass1 is below -1,
                        // and the end when lClass2 is above 1.
                        if (lClass1 < -1)
                        {
                            Core.IwSolutionEnd pNewStart = secondSolution.m_vStart;
                            solutionCombined.m_vStart = pNewStart;
                        }
                        if (lClass2 > 1)
                        {
                            Core.IwSolutionEnd pNewEnd = secondSolution.m_vEnd;
                            solutionCombined.m_vEnd = pNewEnd;
                        }

                        return true;
                    }
                }
            }
            else
            {
                // A single value placed before a range is handled with the roles swapped, so the
                // range is always the base. Two solutions that are not ranges never glue.
                if (secondSolution.m_eSolutionType == Core.IwSolutionType.RangeOfValues)
                {
                    int lClass1 = secondSolution.ClassifySolutionEnd(firstSolution, true);
                    if (Math.Abs(lClass1) <= 1)
                    {
                        solutionCombined.CopyDataFrom(secondSolution);

                        if (lClass1 != 0)
                        {
                            combinelocations(firstSolution, ref solutionCombined, lClass1);
                        }

                        return true;
                    }
                }
            }
            return false;
        }
    } // end of class IwGlobalSolver
}
