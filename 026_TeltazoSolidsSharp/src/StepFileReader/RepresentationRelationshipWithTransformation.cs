/*
 * Adds a transformation operator reference to a representation relationship. SetReferences fills
 * the two inherited representation ids and the operator id, and ResolveReferences then looks each
 * one up. An entity is kept only if it has the expected type.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    internal class RepresentationRelationshipWithTransformation : RepresentationRelationship
    {        
        internal ItemDefinedTransformation TransformationOperator { get; set; }

        private int _transformationOperatorId;
        /// <summary>
        /// Exposes the inherited id fields read-only, next to the operator id.
        /// </summary>
        internal int Rep1Id => _rep1Id;
        internal int Rep2Id => _rep2Id;        
        internal int TransformationOperatorId => _transformationOperatorId;

        internal RepresentationRelationshipWithTransformation(long id) : base(id, "REPRESENTATION_RELATIONSHIP_WITH_TRANSFORMATION")
        {
        }

        internal void SetReferences(int rep1Id, int rep2Id, int transformationOperatorId)
        {
            _rep1Id = rep1Id;
            _rep2Id = rep2Id;
            _transformationOperatorId = transformationOperatorId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // A match that is not a ShapeRepresentation is ignored, leaving Rep1 unchanged.
            if (entityMap.TryGetValue(_rep1Id, out var ref1))
            {
                if (ref1 is ShapeRepresentation shapeRep)
                {
                    Rep1 = shapeRep;
                }
            }
            if (entityMap.TryGetValue(_rep2Id, out var ref2))
            {
                if (ref2 is ShapeRepresentation shapeRep)
                {
                    Rep2 = shapeRep;
                }
            }
            // The operator is set only when the found entity is an ItemDefinedTransformation.
            if (entityMap.TryGetValue(_transformationOperatorId, out var ref3))
            {
                if (ref3 is ItemDefinedTransformation idt)
                {
                    TransformationOperator = idt;
                }
            }
        }

        internal override string ToDisplayString()
        {
            // Rep1 and Rep2 print through their ToString, and print as empty when unresolved.
            return $"#'{Id}' REPRESENTATION_RELATIONSHIP_WITH_TRANSFORMATION '{Name}' - '{Rep1}' - '{Rep2}'";
        }
    }
}
