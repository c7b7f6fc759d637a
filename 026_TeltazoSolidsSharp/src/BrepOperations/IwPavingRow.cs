using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations
{
    // defines a row of IwPavingNodes formed from some given IwPolyEdges
    public class IwPavingRow : IwTArray<IwPavingNode>
    {
        #region Members

        private RowClassification rowClass; // type of row
        private bool isPaved; // whether we are finished with this row

        private IwPavingRow previousRow;
        private IwPavingRow nextRow;

        #endregion

        #region Constructors

        public IwPavingRow() { }

        #endregion

        #region Properties

        public RowClassification RowClass
        {
            get { return rowClass; }
            set { rowClass = value; }
        }
        public bool IsPaved
        {
            get { return isPaved; }
            set { isPaved = value; }
        }
        public IwPavingRow PreviousRow
        {
            get { return previousRow; }
            set { previousRow = value; }
        }
        public IwPavingRow NextRow
        {
            get { return nextRow; }
            set { nextRow = value; }
        }

        #endregion

        #region Public Methods

        //  depending on the individual node's type set the classification accordingly
        public void Classify()
        {
            // Rule: any node classed above RowSideOrCorner (a corner or reversal) makes the row Complex at once.
            // Otherwise exactly one RowEndOrSide node makes it Split, and all other cases stay
            // Simple.
            RowClass = RowClassification.Simple; // initialized
            int numLevelExits = 0;
            foreach (IwPavingNode node in this)
            {
                if (node.NodeClass == NodeClassification.RowEndOrSide)
                {
                    numLevelExits = numLevelExits + 1; // could be start node ofr other criteria
                }

                if (node.NodeClass > NodeClassification.RowSideOrCorner)
                {
                    RowClass = RowClassification.Complex;// complex automatically become a complex row
                    return;
                }
            }
            if (numLevelExits == 1)
                RowClass = RowClassification.Split;
        }

        // add a node to a Level(overloading function)
        public void AddToRow(IwPavingNode node)
        {
            // The node is flagged as belonging to a row at the moment it is added, so the flag and
            // membership stay in step.
            node.IsInRow = true;
            this.Add(node);
        }

        // returns whether the row is not paved yet and has a node on the permanent boundary
        public bool HasNodesOnPermanentBoundary()
        {
            foreach (IwPavingNode node in this)
            {
                // A paved row always returns false here, whatever its nodes are. Age 0 marks a
                // start vertex on the permanent boundary.
                if (MyExtensionsQuadTess.GetAge(node.PolyEdge.StartVertex) == 0 && !this.IsPaved)
                {
                    return true;
                }
            }

            return false;
        }

        // basic toString format
        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            str.AppendFormat(Q.j(47073), RowClass);
            foreach (IwPavingNode node in this)
            {
                str.Append(Q.j(47120));
                str.Append(node.ToString());
            }

            return str.ToString();
        }

        // draw the row, along with the nodes in it with their angles so that we can visualize them
        public void Draw()
        {
            foreach (IwPavingNode node in this)
            {
                node.Draw();
            }
        }
        public void DrawAndShow()
        {
            // This is a debug helper: it draws the row in cyan and shows it right away.
            Gfx.Cyan();
            Draw();
            Gfx.Show(false);
        }

        // draw in the 3d space
        public void Draw3D(IwSurface surface)
        {
            foreach (IwPavingNode node in this)
            {
                node.Draw3D(surface);
            }
        }
        #endregion
    }
}
