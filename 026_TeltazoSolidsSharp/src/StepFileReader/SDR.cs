/*
 * Models the product, shape and assembly-usage entities read from a STEP file and links them into
 * an object graph in two steps. Each entity first stores the numeric ids of the entities it refers
 * to through SetReferences. ResolveReferences then looks those ids up in the shared id-to-entity
 * map and keeps only targets of the expected type; missing ids or wrong types leave the property
 * null. Several resolvers also write a back-reference onto the target (PDS, SDR, SRR, NAUO), so
 * later navigation such as ShapeRepresentation.GetProduct only works after every entity has been
 * resolved.
 */
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// PRODUCT_DEFINITION_FORMATION_WITH_SPECIFIED_SOURCE entity
    /// Reference to manufacturing source information
    /// </summary>
    internal class ProductDefinitionFormationWithSpecifiedSource : ProductDefinitionFormation
    {
        /// <summary>
        /// Free-text source value shown in brackets by ToDisplayString; this class does not parse
        /// or check it.
        /// </summary>
        internal string MakeOrBuy { get; set; }
        /// <summary>
        /// The base constructor runs first, so the EntityType it sets is replaced here with this
        /// subtype's name.
        /// </summary>
        internal ProductDefinitionFormationWithSpecifiedSource(long id) : base(id)
        {
            EntityType = "PRODUCT_DEFINITION_FORMATION_WITH_SPECIFIED_SOURCE";
        }

        /// <summary>
        /// Falls back to "Product#&lt;id&gt;" built from the stored product id when Product has not
        /// been resolved or is null.
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"#'{Id}' PR_DEF_FORMATION_WITH_SPECIFIED_SOURCE for #'{m_productId}' {Product?.Name ?? $"Product#{m_productId}"} [{MakeOrBuy}]";
        }
    }

    /// <summary>
    /// PRODUCT_DEFINITION_CONTEXT entity
    /// </summary>
    internal class ProductDefinitionContext : StepEntity
    {
        /// <summary>
        /// Id of the APPLICATION_CONTEXT entity; it stays at its default until SetReferences is
        /// called.
        /// </summary>
        private int _frameOfReferenceId;

        /// <summary>
        /// Set only by ResolveReferences, and only when the referenced entity really is an
        /// ApplicationContext.
        /// </summary>
        internal ApplicationContext? FrameOfReference { get; set; }
        internal string? DisciplineType { get; set; }

        internal ProductDefinitionContext(long id) : base(id, "PRODUCT_DEFINITION_CONTEXT")
        {
        }

        /// <summary>
        /// Must be called before ResolveReferences, which reads the stored id.
        /// </summary>
        internal void SetReferences(int frameOfReferenceId)
        {
            _frameOfReferenceId = frameOfReferenceId;
        }

        /// <summary>
        /// The int id widens to the map's long key; a missing id or a non-ApplicationContext target
        /// leaves FrameOfReference unchanged.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_frameOfReferenceId, out var fr) && fr is ApplicationContext app)
                FrameOfReference = app;
        }

        /// <summary>
        /// Name comes from the base entity; a null DisciplineType prints as an empty segment.
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"#'{Id}' PRODUCT_DEFINITION_CONTEXT '{Name}' - {DisciplineType}";
        }
    }

    /// <summary>
    /// PRODUCT_DEFINITION_SHAPE entity - associates geometry with product definition
    /// </summary>
    internal class ProductDefinitidorviRia : StepEntity
    {
        /// <summary>
        /// Id of the entity this shape refers to; ResolveReferences accepts either a
        /// ProductDefinition or a NextAssemblyUsageOccurrence.
        /// </summary>
        private int _definitionId;

        internal string? Description { get; set; }

        /// <summary>
        /// Filled when the referenced entity is a ProductDefinition; the formation and product
        /// reached from it are used by ShapeRepresentation.GetProduct and ToDisplayString.
        /// </summary>
        internal ProductDefinition? Definition { get; set; }

        /// <summary>
        /// Filled by ResolveReferences when the referenced entity is an assembly occurrence rather
        /// than a product definition.
        /// </summary>
        internal NextAssemblyUsageOccurrence? Nauo { get; set; }

        /// <summary>
        /// Exposes the raw id so callers can match this shape to a definition before or without
        /// resolution.
        /// </summary>
        internal int DefinitionId => _definitionId;

        internal NextAssemblyUsageOccurrence? NAUO { get; set; }
        /// <summary>
        /// Back-reference written by ShapeDefinitionRepresentation.ResolveReferences; it is the
        /// next link in the chain GetProduct follows.
        /// </summary>
        internal ShapeDefinitionRepresentation? SDR { get; set; }

        internal ProductDefinitidorviRia(long id)
            : base(id, "PRODUCT_DEFINITION_SHAPE")
        {
        }

        /// <summary>
        /// Must be called before ResolveReferences, which reads the stored id.
        /// </summary>
        internal void SetReferences(int definitionId)
        {
            _definitionId = definitionId;
        }

        /// <summary>
        /// Links this shape to its target and writes the PDS back-reference onto that target, so
        /// the target can find its shape.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_definitionId, out var definition))
            {
                // A ProductDefinition target gets PDS pointed back at this shape; if several
                // shapes name the same definition, the last one resolved wins.
                if (definition is ProductDefinition pd)                
                {
                    Definition = pd;
                    Definition.PDS = this;
                }
                // Checked separately from the ProductDefinition case; an entity matches at most
                // one of the two types, so at most one link is made.
                if (definition is NextAssemblyUsageOccurrence nauo)
                {
                    Nauo = nauo;
                    Nauo.PDS = this;
                }
            }
        }

        internal override string ToDisplayString()
        {
            // Prints the product name reached through Definition, Formation and Product, or
            // "Definition#<id>" when any link in that chain is null.
            return $"#'{Id}' PRODUCT_DEFINITION_SHAPE for ProdDef '{DefinitionId}' - {Definition?.Formation?.Product?.Name ?? $"Definition#{_definitionId}"}";
        }
    }

    /// <summary>
    /// SHAPE_DEFINITION_REPRESENTATION entity - links product definition shape to geometry
    /// </summary>
    internal class ShapeDefinitionRepresentation : StepEntity
    {
        /// <summary>
        /// Id of the ProductDefinitidorviRia this representation belongs to.
        /// </summary>
        private int _definitionId;
        /// <summary>
        /// Id of the ShapeRepresentation that holds the geometry.
        /// </summary>
        private int _usedRepresentationId;

        /// <summary>
        /// Resolved shape entity; ResolveReferences also sets its SDR back to this object.
        /// </summary>
        internal ProductDefinitidorviRia? Definition { get; set; }

        /// <summary>
        /// Resolved geometry container; ResolveReferences also sets its SDR back to this object,
        /// which ShapeRepresentation.GetProduct relies on.
        /// </summary>
        internal ShapeRepresentation? UsedRepresentation { get; set; }

        internal ShapeDefinitionRepresentation(long id)
            : base(id, "SHAPE_DEFINITION_REPRESENTATION")
        {
        }

        /// <summary>
        /// Must be called before ResolveReferences; both ids are read there.
        /// </summary>
        internal void SetReferences(int definitionId, int usedRepresentationId)
        {
            _definitionId = definitionId;
            _usedRepresentationId = usedRepresentationId;
        }

        /// <summary>
        /// Resolves both ends on their own, so one missing or mistyped id does not stop the other
        /// link. Each match writes SDR onto the target, so a target named by several
        /// representations keeps the last one resolved.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_definitionId, out var definition))
            {
                if (definition is ProductDefinitidorviRia pds)
                {
                    Definition = pds;
                    Definition.SDR = this;
                }
            }

            // Any ShapeRepresentation subtype, such as AdvancedBrepShapeRepresentation, passes
            // this type test.
            if (entityMap.TryGetValue(_usedRepresentationId, out var representation))
            {
                if (representation is ShapeRepresentation sr)
                {
                    UsedRepresentation = sr;
                    UsedRepresentation.SDR = this;
                }
            }
        }

        /// <summary>
        /// Prints the stored ids rather than resolved objects, so it works before resolution too.
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"#'{Id}' SHAPE_DEFINITION_REPRESENTATION ProdDefShape #'{_definitionId}'  ShapeRep #'{_usedRepresentationId}'";
        }
    }

    /// <summary>
    /// SHAPE_REPRESENTATION entity - The actual geometry (B-rep) container
    /// This is where the actual triangulated geometry lives
    /// </summary>
    internal class ShapeRepresentation : StepEntity
    {
        /// <summary>
        /// Id of the representation context, which may be a plain GeometricRepresentationContext or
        /// a ComplexEntity.
        /// </summary>
        private long _contextId;        

        /// <summary>
        /// Set only when the context id names a plain GeometricRepresentationContext.
        /// </summary>
        internal GeometricRepresentationContext? ContextOfItems { get; set; }
        /// <summary>
        /// Set when the context id names a ComplexEntity; the dimension, tolerance and unit
        /// settings below are read from its parts.
        /// </summary>
        internal ComplexEntity? ComplexContext { get; set; }

        /// <summary>
        /// Rebuilt from the stored item ids on each ResolveReferences call; ids with no entity in
        /// the map are left out.
        /// </summary>
        internal List<StepEntity> Items { get; set; } = new List<StepEntity>();

        /// <summary>
        /// Back-reference written by ShapeDefinitionRepresentation.ResolveReferences.
        /// </summary>
        internal ShapeDefinitionRepresentation? SDR { get; set; }

        /// <summary>
        /// Back-reference written by ShapeRepresentationRelationship.ResolveReferences; when this
        /// shape appears in several relationships, the last one resolved is kept.
        /// </summary>
        internal ShapeRepresentationRelationship? SRR { get; set; }

        internal IwAxis2Placement? Placement { get; set; }
        /// <summary>
        /// Stays 3 unless a four-part complex context starting with a
        /// GeometricRepresentationContext supplies CoordinateSpaceDimension.
        /// </summary>
        internal int Dimension { get; set; } = 3;
        /// <summary>
        /// Default kept when the complex context has no UncertaintyMeasureWithUnit.
        /// </summary>
        internal double Tolerance { get; set; } = 0.00001;
        /// <summary>
        /// Length unit name; stays "CENTI" unless the complex context's unit assignment names a
        /// recognised conversion unit or SI length prefix.
        /// </summary>
        internal string Units { set; get; } = "CENTI";
        /// <summary>
        /// Becomes "DEGREE" only when a conversion-based unit with that name is found; otherwise
        /// stays "RADIANS".
        /// </summary>
        internal string AngleUnits { set; get; } = "RADIANS";

        /// <summary>
        /// Raw item ids kept from SetReferences; ToDisplayString prints these even when they did
        /// not resolve.
        /// </summary>
        private List<long> _itemIds = new List<long>();

        /// <summary>
        /// Alias for ContextOfItems; it is null when the context resolved as a ComplexEntity.
        /// </summary>
        internal GeometricRepresentationContext? RepresentationContext => this.ContextOfItems;

        internal ShapeRepresentation? RelatedShape { get; set; }

        /// <summary>
        /// Retrieves the Product associated with this shape representation's product definition via the SDR
        /// </summary>
        internal Product? GetProduct()
        {
            // First try the first representation of the relationship, then its partner
            var myRep = SRR?.Rep1;

            // Tries the first representation of this shape's relationship, then steps through its
            // SDR, its shape, the product definition and the formation to the Product. Any null
            // link makes the whole expression null.
            Product? fnd = myRep?.SDR?.Definition?.Definition?.Formation?.Product;

            // Fallbacks run in order and stop at the first product found: the relationship's first
            // representation, then its second one, then this shape's own SDR.
            if (fnd == null)
            {
                // Reads the relationship held by Rep1, which is the same SRR when Rep1 was last
                // linked by this shape's relationship.
                var myRep2 = myRep?.SRR?.Rep2;
                fnd = myRep2?.SDR?.Definition?.Definition?.Formation?.Product;

                if (fnd == null)
                {
                    // Last resort: a shape that has its own SDR but no relationship still finds
                    // its product this way.
                    fnd = this.SDR?.Definition?.Definition?.Formation?.Product;
                }
            }

            return fnd;
        }

        /// <summary>
        /// Returns the resolved plain context's id, and otherwise the stored raw id, which also
        /// covers the ComplexEntity case.
        /// </summary>
        internal long RepresentationContextId => ContextOfItems?.Id ?? _contextId;

        internal ShapeRepresentation(long id) : base(id, "SHAPE_REPRESENTATION")
        {
        }

        /// <summary>
        /// Stores the list reference itself; ResolveReferences reads these ids, so this call must
        /// come first.
        /// </summary>
        internal void SetReferences(List<long> itemIds, int contextId)
        {
            _itemIds = itemIds;
            _contextId = contextId;
        }

        /// <summary>
        /// Appends one "#&lt;id&gt;" reference for the context to the caller's parameter list,
        /// preferring the complex context over the plain one. For example, a complex context with
        /// Id 42 adds "#42".
        /// </summary>
        internal void AddContextParameters(List<string> parameters)
        {
            // Checked first because resolution fills ComplexContext and ContextOfItems for
            // different entity types.
            if (ComplexContext != null)
            {
                parameters.Add($"#{ComplexContext.Id}");
                return;
            }

            if (ContextOfItems != null)
            {
                parameters.Add($"#{ContextOfItems.Id}");
                return;
            }

            // Reached only when neither context was resolved; nothing is added to the list in that
            // case.
            IwAssert.Fails();
        }

        /// <summary>
        /// Resolves items and context, then, for a four-part complex context, reads dimension,
        /// tolerance and units from that context's parts into this object's settings.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Clearing first lets this method run again without duplicating items.
            Items.Clear();
            foreach (var itemId in _itemIds)
            {
                if (entityMap.TryGetValue(itemId, out var item))
                    Items.Add(item);
            }

            // Resolve context reference
            if (entityMap.TryGetValue(_contextId, out var context))
            {
                // A plain context only sets ContextOfItems; Dimension, Tolerance and units keep
                // their defaults on this path.
                if (context is GeometricRepresentationContext contextGRC)
                {
                    ContextOfItems = contextGRC;
                }

                // Covers complex contexts that combine several context types in one entity.
                if (context is ComplexEntity)
                {
                    ComplexContext = context as ComplexEntity;

                    // The parts are read by fixed position: 0 is the geometric context, 1 the
                    // uncertainty context, 2 the unit context. Any other part count goes to the
                    // else branch.
                    if(ComplexContext.SubEntities.Count == 4)
                    {
                        // When part 0 is not a GeometricRepresentationContext, nothing further is
                        // read, including tolerance and units.
                        var grep = ComplexContext.SubEntities[0].Entity as GeometricRepresentationContext;
                        if(grep is not null)
                        {
                            // Copies the context's dimension over the default of 3.
                            Dimension = grep.CoordinateSpaceDimension;

                            // The unit lookup below is nested in this check, so units are read
                            // only when part 1 is an uncertainty context.
                            if (ComplexContext.SubEntities[1].Entity is GlobalUncertaintyAssignedContext guac)
                            {
                                // Resolves the part's own references on demand when its list is
                                // still empty, so this works whatever order entities are resolved
                                // in.
                                if (guac.Uncertainties.Count == 0)
                                    guac.ResolveReferences(entityMap);

                                // Every matching measure overwrites Tolerance, so the last one
                                // wins: measures 0.001 then 0.01 leave Tolerance at 0.01.
                                foreach (var item in guac.Uncertainties)
                                {
                                    if(item is UncertaintyMeasureWithUnit)
                                    {
                                        var uncertaintyM = item as UncertaintyMeasureWithUnit;             
                                        Tolerance = uncertaintyM.ValueComponent;
                                    }
                                }

                                // Part 2 is expected to hold the unit assignment; any other type
                                // leaves Units and AngleUnits at their defaults.
                                var unitCtx = ComplexContext.SubEntities[2].Entity as GlobalUnitAssignedContext;

                                if(unitCtx is not null)
                                {
                                    // Same on-demand resolution as for the uncertainty context
                                    // above.
                                    if (unitCtx.Units.Count == 0)
                                        unitCtx.ResolveReferences(entityMap);

                                    // Units are read only when more than two are assigned; with
                                    // two or fewer, the defaults stay.
                                    if (unitCtx.Units.Count > 2)
                                    {
                                        foreach (var unit in unitCtx.Units)
                                        {
                                            // Only complex units are examined; plain unit entities
                                            // in the list are skipped.
                                            if (unit is ComplexEntity)
                                            {
                                                var cmplx = unit as ComplexEntity;

                                                // Step through the conversion and the SI to figure out the desired units
                                                foreach (var ss in cmplx.SubEntities)
                                                {
                                                    // Each part of a complex unit is tested on its own;
                                                    // several matches across units overwrite one
                                                    // another, so the last one wins.
                                                    var dd = ss.Entity;
                                                    if (dd is ConversionBasedUnit)
                                                    {
                                                        var cbu = dd as ConversionBasedUnit;
                                                        // "DEGREE" sets the angle unit only; other
                                                        // conversion names not listed below change nothing.
                                                        if (cbu.Name == "DEGREE")
                                                        {
                                                            AngleUnits = "DEGREE";
                                                        }
                                                        else if (cbu.Name == "INCH" ||
                                                                 cbu.Name == "FOOT" ||
                                                                 cbu.Name == "YARD" ||
                                                                 cbu.Name == "THOU")
                                                        {
                                                            // Stores the conversion name as is, so an inch-based
                                                            // file ends with Units "INCH".
                                                            Units = cbu.Name;
                                                        }
                                                    }
                                                    else if (dd is SiUnit)
                                                    {
                                                        // Prefixes are read only when the same complex unit
                                                        // also contains a LengthUnit part, so angle or other
                                                        // SI units do not change Units.
                                                        var sib = dd as SiUnit;
                                                        if (cmplx.SubEntities.Any(part => part.Entity is LengthUnit) == true)
                                                        {
                                                            // A recognised prefix is copied as is; for example a
                                                            // length unit with prefix "MILLI" sets Units to
                                                            // "MILLI".
                                                            if (sib.Prefix == "CENTI" ||
                                                                    sib.Prefix == "MILLI" ||
                                                                    sib.Prefix == "PETA" ||
                                                                    sib.Prefix == "METER" ||
                                                                    sib.Prefix == "MICRO" ||
                                                                    sib.Prefix == "NANO" ||
                                                                    sib.Prefix == "PICO" ||
                                                                    sib.Prefix == "DECA" ||
                                                                    sib.Prefix == "GIGA" ||
                                                                    sib.Prefix == "MEGA" ||
                                                                    sib.Prefix == "KILO" ||
                                                                    sib.Prefix == "DECI")
                                                            {
                                                                Units = sib.Prefix;
                                                            }
                                                            else if (sib.Prefix == "$")
                                                            {
                                                                // A "$" prefix, meaning no prefix in STEP syntax, is
                                                                // stored as "METER".
                                                                Units = "METER";
                                                            }
                                                        }                            
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached for any complex context without exactly four parts; none of the
                        // settings above are read then.
                        IwAssert.Fails();
                    }
                }
            }
        }

        /// <summary>
        /// Shows the resolved item count followed by every raw id; for example, ids 5 and 7 with
        /// only 5 resolved print "with 1 items #'5' #'7'".
        /// </summary>
        internal override string ToDisplayString()
        {
            string result = $"#'{Id}' SHAPE_REPRESENTATION Context '{_contextId}' '{Name}' with {Items.Count} items";

            foreach (var itemId in _itemIds)
            {
                result += $" #'{itemId}'";
            }

            return result;
        }
    }

    /// <summary>
    /// GEOMETRIC_REPRESENTATION_CONTEXT entity
    /// </summary>
    internal class GeometricRepresentationContext : StepEntity
    {
        internal string? ContextIdentifier { get; set; }
        internal string? ContextType { get; set; }
        /// <summary>
        /// Read by ShapeRepresentation when this context is the first part of a complex context.
        /// </summary>
        internal int CoordinateSpaceDimension { get; set; }

        internal GeometricRepresentationContext(long id) : base(id, "GEOMETRIC_REPRESENTATION_CONTEXT")
        {
        }

        /// <summary>
        /// Has no outgoing references, so resolution does nothing.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
        }

        internal override string ToDisplayString()
        {
            return $"GEOMETRIC_REPRESENTATION_CONTEXT '{ContextIdentifier}' ({CoordinateSpaceDimension}D)";
        }
    }

    /// <summary>
    /// AdvancedBrepShapeRepresentation entity
    /// </summary>
    internal class AdvancedBrepShapeRepresentation : ShapeRepresentation
    {
        /// <summary>
        /// Shares all resolution and unit reading with ShapeRepresentation; only the entity type
        /// name and display text differ.
        /// </summary>
        internal AdvancedBrepShapeRepresentation(long id) : base(id)
        {
            // Replaces the type name set by the base constructor.
            EntityType = "ADVANCED_BREP_SHAPE_REPRESENTATION";
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' ADVANCED_BREP_SHAPE_REPRESENTATION '{Name}' with {Items.Count} items";
        }

        /// <summary>
        /// Defers entirely to ShapeRepresentation's item, context and unit handling.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            base.ResolveReferences(entityMap);
        }
    }
    /// <summary>
    /// APPLICATION_CONTEXT entity
    /// </summary>
    internal class ApplicationContext : StepEntity
    {
        internal string? Application { get; set; }

        internal ApplicationContext(long id) : base(id, "APPLICATION_CONTEXT")
        {

        }
        /// <summary>
        /// Has no outgoing references, so resolution does nothing.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
        }

        internal override string ToDisplayString()
        {
            return "APPLICATION_CONTEXT '" + Application + "'";
        }
    }

    /// <summary>
    /// NEXT_ASSEMBLY_USAGE_OCCURRENCE entity - stores component assembly relationship
    /// </summary>
    internal class NextAssemblyUsageOccurrence : StepEntity
    {
        /// <summary>
        /// Id of the parent product definition that contains the component.
        /// </summary>
        private int _relatingProductDefinitionId;
        /// <summary>
        /// Id of the component product definition.
        /// </summary>
        private int _relatedProductDefinitionId;

        internal string? Id_Nauo { get; set; }
        internal string? Description { get; set; }
        /// <summary>
        /// Parent definition; ResolveReferences points its NAUO back at this occurrence.
        /// </summary>
        internal ProductDefinition? RelatingProductDefinition { get; set; }
        internal ProductDefinition? RelatedProductDefinition { get; set; }
        /// <summary>
        /// Back-reference written by ProductDefinitidorviRia.ResolveReferences when a shape names
        /// this occurrence.
        /// </summary>
        internal ProductDefinitidorviRia? PDS { get; set; }
        internal string? ReferenceDesignator { get; set; }

        internal NextAssemblyUsageOccurrence(long id)
            : base(id, "NEXT_ASSEMBLY_USAGE_OCCURRENCE")
        {
        }

        /// <summary>
        /// Must be called before ResolveReferences; both ids are read there.
        /// </summary>
        internal void SetReferences(int relatingProductDefinitionId, int relatedProductDefinitionId)
        {
            _relatingProductDefinitionId = relatingProductDefinitionId;
            _relatedProductDefinitionId = relatedProductDefinitionId;
        }

        /// <summary>
        /// Links both ends on their own and writes NAUO onto each, so a definition that appears as
        /// both parent and component keeps whichever occurrence was resolved last.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_relatingProductDefinitionId, out var relating))
            {
                if (relating is ProductDefinition pd)
                {
                    RelatingProductDefinition = pd;
                    RelatingProductDefinition.NAUO = this;
                }
            }

            if (entityMap.TryGetValue(_relatedProductDefinitionId, out var related))
            {
                if (related is ProductDefinition pd)
                {
                    RelatedProductDefinition = pd;
                    // Set after the relating side, so when both ids name the same definition, its
                    // NAUO still ends up as this occurrence.
                    RelatedProductDefinition.NAUO = this;
                }
            }
        }

        /// <summary>
        /// Falls back to "Unknown" when either definition, its formation or its product is missing.
        /// </summary>
        internal override string ToDisplayString()
        {
            var relatingName = RelatingProductDefinition?.Formation?.Product?.Name ?? "Unknown";
            var relatedName = RelatedProductDefinition?.Formation?.Product?.Name ?? "Unknown";
            return $"#'{Id}' NEXT_ASSEMBLY_USAGE_OCCURRENCE '{Name}' - #'{_relatingProductDefinitionId}' {relatingName} contains #'{_relatedProductDefinitionId}' {relatedName}";
        }
    }

    /// <summary>
    /// PRODUCT_DEFINITION_USAGE entity - stores product definition usage relationship
    /// </summary>
    internal class ProductDefinitionUsage : StepEntity
    {
        /// <summary>
        /// Unlike NextAssemblyUsageOccurrence, this class writes no back-reference onto the
        /// definitions it links.
        /// </summary>
        private int _relatingProductDefinitionId;
        private int _relatedProductDefinitionId;

        internal string? Id_Pdu { get; set; }
        internal string? Description { get; set; }
        internal ProductDefinition? RelatingProductDefinition { get; set; }
        internal ProductDefinition? RelatedProductDefinition { get; set; }

        internal ProductDefinitionUsage(long id)
            : base(id, "PRODUCT_DEFINITION_USAGE")
        {
        }

        internal void SetReferences(int relatingProductDefinitionId, int relatedProductDefinitionId)
        {
            _relatingProductDefinitionId = relatingProductDefinitionId;
            _relatedProductDefinitionId = relatedProductDefinitionId;
        }

        /// <summary>
        /// Each end is linked only when its id names a ProductDefinition; otherwise it stays null.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_relatingProductDefinitionId, out var relating))
            {
                if (relating is ProductDefinition pd)
                {
                    RelatingProductDefinition = pd;
                }
            }

            if (entityMap.TryGetValue(_relatedProductDefinitionId, out var related))
            {
                if (related is ProductDefinition pd)
                {
                    RelatedProductDefinition = pd;
                }
            }
        }

        /// <summary>
        /// Only Id and Name are shown; the linked definitions are not printed.
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"#'{Id}' PRODUCT_DEFINITION_USAGE '{Name}' - Usage relationship";
        }
    }

    /// <summary>
    /// ASSEMBLY_COMPONENT_USAGE entity - stores component in assembly with reference designator
    /// </summary>
    internal class AssemblyComponentUsage : StepEntity
    {
        /// <summary>
        /// Links two product definitions like NextAssemblyUsageOccurrence, but without the NAUO
        /// back-reference.
        /// </summary>
        private int _relatingProductDefinitionId;
        private int _relatedProductDefinitionId;

        internal string? Id_Acu { get; set; }
        internal string? Description { get; set; }
        internal ProductDefinition? RelatingProductDefinition { get; set; }
        internal ProductDefinition? RelatedProductDefinition { get; set; }
        internal string? ReferenceDesignator { get; set; }

        internal AssemblyComponentUsage(long id)
            : base(id, "ASSEMBLY_COMPONENT_USAGE")
        {
        }

        internal void SetReferences(int relatingProductDefinitionId, int relatedProductDefinitionId)
        {
            _relatingProductDefinitionId = relatingProductDefinitionId;
            _relatedProductDefinitionId = relatedProductDefinitionId;
        }

        /// <summary>
        /// Each end is linked only when its id names a ProductDefinition; otherwise it stays null.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_relatingProductDefinitionId, out var relating))
            {
                if (relating is ProductDefinition pd)
                {
                    RelatingProductDefinition = pd;
                }
            }

            if (entityMap.TryGetValue(_relatedProductDefinitionId, out var related))
            {
                if (related is ProductDefinition pd)
                {
                    RelatedProductDefinition = pd;
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' ASSEMBLY_COMPONENT_USAGE '{Name}' - Component usage in assembly";
        }
    }

    /// <summary>
    /// PROMISSORY_USAGE_OCCURRENCE entity - stores promissory usage relationship
    /// </summary>
    internal class PromissoryUsageOccurrence : StepEntity
    {
        /// <summary>
        /// Same two-definition link as AssemblyComponentUsage, with no back-references.
        /// </summary>
        private int _relatingProductDefinitionId;
        private int _relatedProductDefinitionId;

        internal string? Id_Puo { get; set; }
        internal string? Description { get; set; }
        internal ProductDefinition? RelatingProductDefinition { get; set; }
        internal ProductDefinition? RelatedProductDefinition { get; set; }
        internal string? ReferenceDesignator { get; set; }

        internal PromissoryUsageOccurrence(long id)
            : base(id, "PROMISSORY_USAGE_OCCURRENCE")
        {
        }

        internal void SetReferences(int relatingProductDefinitionId, int relatedProductDefinitionId)
        {
            _relatingProductDefinitionId = relatingProductDefinitionId;
            _relatedProductDefinitionId = relatedProductDefinitionId;
        }

        /// <summary>
        /// Each end is linked only when its id names a ProductDefinition; otherwise it stays null.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_relatingProductDefinitionId, out var relating))
            {
                if (relating is ProductDefinition pd)
                {
                    RelatingProductDefinition = pd;
                }
            }

            if (entityMap.TryGetValue(_relatedProductDefinitionId, out var related))
            {
                if (related is ProductDefinition pd)
                {
                    RelatedProductDefinition = pd;
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' PROMISSORY_USAGE_OCCURRENCE '{Name}' - Promissory usage in assembly";
        }
    }

    /// <summary>
    /// QUANTIFIED_ASSEMBLY_COMPONENT_USAGE entity - stores quantified component usage
    /// </summary>
    internal class QuantifiedAssemblyComponentUsage : StepEntity
    {
        /// <summary>
        /// Besides the two definitions, also keeps the id of a quantity entity.
        /// </summary>
        private int _relatingProductDefinitionId;
        private int _relatedProductDefinitionId;
        private int _quantityId;

        internal string? Id_Qacu { get; set; }
        internal string? Description { get; set; }
        internal ProductDefinition? RelatingProductDefinition { get; set; }
        internal ProductDefinition? RelatedProductDefinition { get; set; }
        internal string? ReferenceDesignator { get; set; }
        /// <summary>
        /// Kept untyped; any entity found under the quantity id is accepted.
        /// </summary>
        internal StepEntity? Quantity { get; set; }

        internal QuantifiedAssemblyComponentUsage(long id)
            : base(id, "QUANTIFIED_ASSEMBLY_COMPONENT_USAGE")
        {
        }

        internal void SetReferences(int relatingProductDefinitionId, int relatedProductDefinitionId, int quantityId)
        {
            _relatingProductDefinitionId = relatingProductDefinitionId;
            _relatedProductDefinitionId = relatedProductDefinitionId;
            _quantityId = quantityId;
        }

        /// <summary>
        /// The definitions are type-checked, but the quantity is taken as whatever entity the id
        /// names.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_relatingProductDefinitionId, out var relating))
            {
                if (relating is ProductDefinition pd)
                {
                    RelatingProductDefinition = pd;
                }
            }

            if (entityMap.TryGetValue(_relatedProductDefinitionId, out var related))
            {
                if (related is ProductDefinition pd)
                {
                    RelatedProductDefinition = pd;
                }
            }

            if (entityMap.TryGetValue(_quantityId, out var qty))
            {
                Quantity = qty;
            }
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' QUANTIFIED_ASSEMBLY_COMPONENT_USAGE '{Name}' - Quantified component usage";
        }
    }

    /// <summary>
    /// SPECIFIED_HIGHER_USAGE_OCCURRENCE entity - stores higher level usage occurrence
    /// </summary>
    internal class SpecifiedHigherUsageOccurrence : StepEntity
    {
        /// <summary>
        /// Holds four ids: two product definitions and two usage occurrences.
        /// </summary>
        private int _relatingProductDefinitionId;
        private int _relatedProductDefinitionId;
        private int _upperUsageId;
        private int _nextUsageId;

        internal string? Id_Shuo { get; set; }
        internal string? Description { get; set; }
        internal ProductDefinition? RelatingProductDefinition { get; set; }
        internal ProductDefinition? RelatedProductDefinition { get; set; }
        internal string? ReferenceDesignator { get; set; }
        /// <summary>
        /// Both usage links are kept untyped; any entity found under their ids is accepted.
        /// </summary>
        internal StepEntity? UpperUsage { get; set; }
        internal StepEntity? NextUsage { get; set; }

        internal SpecifiedHigherUsageOccurrence(long id)
            : base(id, "SPECIFIED_HIGHER_USAGE_OCCURRENCE")
        {
        }

        internal void SetReferences(int relatingProductDefinitionId, int relatedProductDefinitionId,
            int upperUsageId, int nextUsageId)
        {
            _relatingProductDefinitionId = relatingProductDefinitionId;
            _relatedProductDefinitionId = relatedProductDefinitionId;
            _upperUsageId = upperUsageId;
            _nextUsageId = nextUsageId;
        }

        /// <summary>
        /// Definition links need a ProductDefinition target, while the upper and next usage links
        /// accept any entity found.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_relatingProductDefinitionId, out var relating))
            {
                if (relating is ProductDefinition pd)
                {
                    RelatingProductDefinition = pd;
                }
            }

            if (entityMap.TryGetValue(_relatedProductDefinitionId, out var relatedProd))
            {
                if (relatedProd is ProductDefinition rpd)
                {
                    RelatedProductDefinition = rpd;
                }
            }

            if (entityMap.TryGetValue(_upperUsageId, out var upper))
            {
                UpperUsage = upper;
            }

            if (entityMap.TryGetValue(_nextUsageId, out var next))
            {
                NextUsage = next;
            }
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' SPECIFIED_HIGHER_USAGE_OCCURRENCE '{Name}' - Higher level usage occurrence";
        }
    }

    /// <summary>
    /// ASSEMBLY_COMPONENT_USAGE_SUBSTITUTE entity - stores component usage substitute
    /// </summary>
    internal class AssemblyComponentUsageSubstitute : StepEntity
    {
        /// <summary>
        /// Ids of the base usage and its substitute; neither is type-checked when resolved.
        /// </summary>
        private int _baseId;
        private int _substituteId;

        internal string? Description { get; set; }
        internal StepEntity? Base { get; set; }
        internal StepEntity? Substitute { get; set; }

        internal AssemblyComponentUsageSubstitute(long id)
            : base(id, "ASSEMBLY_COMPONENT_USAGE_SUBSTITUTE")
        {
        }

        internal void SetReferences(int baseId, int substituteId)
        {
            _baseId = baseId;
            _substituteId = substituteId;
        }

        /// <summary>
        /// Each side is linked to whatever entity its id names, or left null when the id is missing
        /// from the map.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_baseId, out var baseEntity))
            {
                Base = baseEntity;
            }

            if (entityMap.TryGetValue(_substituteId, out var substEntity))
            {
                Substitute = substEntity;
            }
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' ASSEMBLY_COMPONENT_USAGE_SUBSTITUTE '{Name}' - Component substitute";
        }
    }

    /// <summary>
    /// MAKE_FROM_USAGE_OPTION entity - stores make-from usage option
    /// </summary>
    internal class MakeFromUsageOption : StepEntity
    {
        /// <summary>
        /// Two product-definition ids plus a quantity id, as in QuantifiedAssemblyComponentUsage.
        /// </summary>
        private int _relatingProductDefinitionId;
        private int _relatedProductDefinitionId;
        private int _quantityId;

        internal string? Id_Mfuo { get; set; }
        internal string? Description { get; set; }
        internal ProductDefinition? RelatingProductDefinition { get; set; }
        internal ProductDefinition? RelatedProductDefinition { get; set; }
        /// <summary>
        /// Only stored and shown by ToDisplayString; this class sets no rule on its range.
        /// </summary>
        internal int Ranking { get; set; }
        internal string? RankingRationale { get; set; }
        internal StepEntity? Quantity { get; set; }

        internal MakeFromUsageOption(long id)
            : base(id, "MAKE_FROM_USAGE_OPTION")
        {
        }

        internal void SetReferences(int relatingProductDefinitionId, int relatedProductDefinitionId, int quantityId)
        {
            _relatingProductDefinitionId = relatingProductDefinitionId;
            _relatedProductDefinitionId = relatedProductDefinitionId;
            _quantityId = quantityId;
        }

        /// <summary>
        /// Definitions must be ProductDefinition instances; the quantity accepts any entity.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_relatingProductDefinitionId, out var relating))
            {
                if (relating is ProductDefinition pd)
                {
                    RelatingProductDefinition = pd;
                }
            }

            if (entityMap.TryGetValue(_relatedProductDefinitionId, out var related))
            {
                if (related is ProductDefinition rpd)
                {
                    RelatedProductDefinition = rpd;
                }
            }

            if (entityMap.TryGetValue(_quantityId, out var qty))
            {
                Quantity = qty;
            }
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' MAKE_FROM_USAGE_OPTION '{Name}' - Make-from option (Ranking: {Ranking})";
        }
    }

    /// <summary>
    /// PRODUCT_DEFINITION_RELATIONSHIP entity - stores product definition relationship
    /// </summary>
    internal class ProductDefinitionRelationship : StepEntity
    {
        /// <summary>
        /// Plain relationship between two product definitions with no back-references.
        /// </summary>
        private int _relatingProductDefinitionId;
        private int _relatedProductDefinitionId;

        internal string? Id_Pdr { get; set; }
        internal string? Description { get; set; }
        internal ProductDefinition? RelatingProductDefinition { get; set; }
        internal ProductDefinition? RelatedProductDefinition { get; set; }

        internal ProductDefinitionRelationship(long id)
            : base(id, "PRODUCT_DEFINITION_RELATIONSHIP")
        {
        }

        internal void SetReferences(int relatingProductDefinitionId, int relatedProductDefinitionId)
        {
            _relatingProductDefinitionId = relatingProductDefinitionId;
            _relatedProductDefinitionId = relatedProductDefinitionId;
        }

        /// <summary>
        /// Each end is linked only when its id names a ProductDefinition; otherwise it stays null.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_relatingProductDefinitionId, out var relating))
            {
                if (relating is ProductDefinition pd)
                {
                    RelatingProductDefinition = pd;
                }
            }

            if (entityMap.TryGetValue(_relatedProductDefinitionId, out var related))
            {
                if (related is ProductDefinition rpd)
                {
                    RelatedProductDefinition = rpd;
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' PRODUCT_DEFINITION_RELATIONSHIP '{Name}' - {Description}";
        }
    }

    /// <summary>
    /// CONTEXT_DEPENDENT_SHAPE_REPRESENTATION entity - stores context-dependent shape representation
    /// </summary>
    internal class ContextDependentShapeRepresentation : StepEntity
    {
        /// <summary>
        /// Id of the representation relationship, kept and resolved untyped.
        /// </summary>
        private int _representationRelationId;
        /// <summary>
        /// Id of the product shape entity this context-dependent shape belongs to.
        /// </summary>
        private int _representedProductRelationId;

        internal StepEntity? RepresentationRelation { get; set; }
        internal ProductDefinitidorviRia? RepresentedProductRelation { get; set; }

        /// <summary>
        /// Raw ids stay readable even when resolution found nothing for them.
        /// </summary>
        internal int RepresentationRelationId => _representationRelationId;
        internal int RepresentedProductRelationId => _representedProductRelationId;

        internal ContextDependentShapeRepresentation(long id)
            : base(id, "CONTEXT_DEPENDENT_SHAPE_REPRESENTATION")
        {
        }

        internal void SetReferences(int representationRelationId, int representedProductRelationId)
        {
            _representationRelationId = representationRelationId;
            _representedProductRelationId = representedProductRelationId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // The relation is kept untyped. The product relation is linked only when it is a
            // ProductDefinitidorviRia and otherwise stays null.
            if (entityMap.TryGetValue(_representationRelationId, out var repRel))
            {
                RepresentationRelation = repRel;
            }

            if (entityMap.TryGetValue(_representedProductRelationId, out var prodRel))
            {
                if (prodRel is ProductDefinitidorviRia pds)
                {
                    RepresentedProductRelation = pds;
                }
            }
        }

        /// <summary>
        /// Prints raw ids, so the output does not depend on resolution.
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"#'{Id}' CONTEXT_DEPENDENT_SHAPE_REPRESENTATION - Rel ID '{RepresentationRelationId}' Product ID '{RepresentedProductRelationId}'";
        }

    }

    /// <summary>
    /// Represents a SHAPE_REPRESENTATION_RELATIONSHIP entity in a STEP file.
    /// </summary>
    internal class ShapeRepresentationRelationship : RepresentationRelationship
    {
        /// <summary>
        /// Rep1, Rep2 and their ids come from RepresentationRelationship; this class adds type
        /// checks and SRR back-references.
        /// </summary>
        internal ShapeRepresentationRelationship(long id) : base(id, "SHAPE_REPRESENTATION_RELATIONSHIP")
        {
        }

        /// <summary>
        /// Links both representations and sets each one's SRR to this relationship, which
        /// ShapeRepresentation.GetProduct follows to find a product.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Non-shape targets are ignored, leaving Rep1 as it was.
            if (entityMap.TryGetValue(_rep1Id, out var rep1Entity))
            {
                if (rep1Entity is ShapeRepresentation sr1)
                {
                    Rep1 = sr1;
                    Rep1.SRR = this;

                }
            }

            // Resolved on its own, so a missing first representation does not block this one.
            if (entityMap.TryGetValue(_rep2Id, out var rep2Entity))
            {
                if (rep2Entity is ShapeRepresentation sr2)
                {
                    Rep2 = sr2;
                    Rep2.SRR = this;
                }

            }
        }

        /// <summary>
        /// Prints the stored ids and the inherited Description.
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"#'{Id}' SHAPE_REPRESENTATION_RELATIONSHIP '{Name}' - Shape Reps - '{_rep1Id}' '{_rep2Id}' {Description}";
        }
    }
}
