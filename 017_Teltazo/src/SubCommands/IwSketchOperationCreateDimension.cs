/*
 * Abstract base for sketch operations that create a dimension, holding a constraint ID, a
 * placement position and a numeric value behind read/write properties. It adds no behaviour of its
 * own.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SubCommands;

public abstract class IwSketchOperationCreateDimension : IwSketchingOperation
{
    #region Fields
    private int m_constraintID;
    private IwVector3d m_positionOfDimension;
    private double m_valueOfDimension;
    #endregion

    #region Properties
    public int ConstraintID
    {
        get { return m_constraintID; }
        set { m_constraintID = value; }
    }

    public IwVector3d Position
    {
        get { return m_positionOfDimension; }
        set { m_positionOfDimension = value; }
    }

    public double Value
    {
        get { return m_valueOfDimension; }
        set { m_valueOfDimension = value; }
    }

    #endregion

    #region Constructor
    /// <summary>
    /// Protected, so only derived operations can be constructed; the fields keep their default
    /// values until the properties are set.
    /// </summary>
    protected IwSketchOperationCreateDimension()
    {
    }
    #endregion
}
