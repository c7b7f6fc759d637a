/*
 * Maps top-level graph commands to the command modes that run them, covering aligning,
 * transforming, fitting and conversion between mesh and SubD. The constructor runs
 * CreateCommandModes, which registers nothing here, and then adds a UIComponentTopLevel to
 * UIComponents.
 */
using Teltazo.CommandModes;
using Teltazo.VPGATopLevelObjects;


namespace Teltazo.AvaloniaUI
{
    public class ComponentTopLevel : AbstractComponent
    {
        #region Public methods

        public ComponentTopLevel()
        {
            CreateCommandModes();

            UIComponents.Add(new UIComponentTopLevel());
        }
        //--------------------------------------
        

        public void CreateCommandModes()
        {
        }//##### end CreateCommandModes

       
       //-------------------------
      
        public override AbstractTopLevelCommandMode CreateTLCommandMode(
            SolidsSharp.Core.GraphNode cmd)
        {
            // Type checks run in this order and the first match wins; each mode receives null as
            // its first argument and the command cast to its concrete type.
            if(cmd is AlignObjectsCmd)
            {
                return new AlignObjectsCmdMode(null, cmd as AlignObjectsCmd);
            }
            if(cmd is MoveScaleRotateCmd)
            {
                return new TransformObjectsCmdMode(null, cmd as MoveScaleRotateCmd);
            }
            if(cmd is FitObjectsCmd)
            {
                return new FitObjectsCmdMode(null, cmd as FitObjectsCmd);
            }
            if(cmd is MeshToSubDCmd)
            {
                return new MeshToSubDCmdMode(null, cmd as MeshToSubDCmd);
            }
            if(cmd is SubDToMeshCmd)
            {
                return new SubDToMeshCmdMode(null, cmd as SubDToMeshCmd);
            }

            // Commands of any other type get no mode from this component.
            return null;
        }//##### end CreateTLCommandMode
      
        #endregion Public methods

    }//***** end ComponentTopLevel class

}//***** end namespace Teltazo.AvaloniaUI
