/*
 * Models the STEP product chain, where a definition points to a formation and a formation points
 * to a product. SetReferences stores raw ids, and ResolveReferences looks them up in the entity
 * map. The formation and definition lookups also write back-links, Product.PDF and Formation.PD,
 * so the chain can be walked both ways once every entity is resolved. Ids that are not found leave
 * the related property unchanged.
 */
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.StepFileReader
{   
    internal class Product : StepEntity
    {
        internal string DisplayName
        {
            get
            {
                // Whitespace-only names count as empty here.
                if (!string.IsNullOrWhiteSpace(Name))
                    return Name;

                // If Name is empty, use Id_Product (product_id from the Product component)
                return Id_Product;
            }
        }
        
        internal string Id_Product { get; set; }
        internal string Description { get; set; }
        internal List<string> Context { get; set; } = new List<string>();
        internal ProductDefinitionFormation PDF { get; set; }
        internal List<StepEntity> FrameOfReference { get; set; } = new List<StepEntity>();

        /// <summary>
        /// These defaults stay in force unless something overwrites them. ToDisplayString prints
        /// Units and Tolerance.
        /// </summary>
        internal int Dimension { get; set; } = 3;
        internal double Tolerance { get; set; } = 0.00001;
        internal string Units { get; set; } = "CENTI";
        internal string AngleUnits { get; set; } = "RADIANS";
        
        private List<long> _frameOfReferenceIds = new List<long>();

        internal Product(long id) : base(id, "PRODUCT") { }

        internal void SetReferences(List<long> frameOfReferenceIds)
        {
            _frameOfReferenceIds = frameOfReferenceIds;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // The list is rebuilt from the stored ids, and entities of any type are accepted. Ids
            // that are not found are dropped without notice.
            FrameOfReference.Clear();
            foreach (var refId in _frameOfReferenceIds)
            {
                if (entityMap.TryGetValue(refId, out var refEntity))
                {
                    FrameOfReference.Add(refEntity);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' PRODUCT '{Name}' '{Units}' '{Tolerance}' - {Description}";
        }
    }
    
    internal class ProductDefinition : StepEntity
    {
        internal string Id_Definition { get; set; }
        internal string Description { get; set; }
        internal ProductDefinitionFormation Formation { get; set; }
        internal StepEntity Context { get; set; }
        internal ProductDefinitidorviRia PDS { get; set; }
        internal NextAssemblyUsageOccurrence NAUO { get; set; }
    
        private int _formationId;
        private int _contextId;

        internal ProductDefinition(long id) : base(id, "PRODUCT_DEFINITION") { }

        internal void SetReferences(int formationId, int contextId)
        {
            _formationId = formationId;
            _contextId = contextId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Both ids are int, so ids above int.MaxValue cannot be stored here.
            if (entityMap.TryGetValue(_formationId, out var formationEntity) && 
                formationEntity is ProductDefinitionFormation formation)
            {
                Formation = formation;
                // Sets the formation's back-link to this definition; a second definition with the
                // same formation would overwrite it.
                Formation.PD = this;
            }

            if (entityMap.TryGetValue(_contextId, out var contextEntity))
            {
                Context = contextEntity;
            }
        }

        internal override string ToDisplayString()
        {
            // Reaching the product name needs the formation resolved as well, otherwise Unknown
            // Product is printed.
            return $"#'{Id}' PRODUCT_DEFINITION '{Description}' for #'{_formationId}' {Formation?.Product?.Name ?? "Unknown Product"} Context #'{_contextId}'";
        }
    }
    
    internal class ProductDefinitionFormation : StepEntity
    {
        protected int m_productId;

        internal string Id_Formation { get; set; }
        internal string Description { get; set; }
        internal Product Product { get; set; }

        internal ProductDefinitionFormation(long id) : base(id, "PRODUCT_DEFINITION_FORMATION") { }

        internal void SetReferences(int productId)
        {
            m_productId = productId;
        }
        
        internal ProductDefinition PD { get; set; }
        
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(m_productId, out var entity) && entity is Product product)
            {
                Product = product;
                // Sets the product's back-link, so the last formation resolved against a product
                // wins.
                Product.PDF = this;
            }
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' PRODUCT_DEFINITION_FORMATION for #'{m_productId}' {Product?.Name ?? $"Product#{m_productId}"}";
        }
    }
}
